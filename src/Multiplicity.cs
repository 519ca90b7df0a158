using System;
using System.Collections.Generic;

namespace Valsadex
{
   /// <summary>
   /// A multiplicity of a relation between <see cref="Entity">entities</see>.
   /// </summary>
   public struct Multiplicity : ICustomSerializable
   {
      /// <summary>
      /// Nominally infinite quantity.
      /// </summary>
      public const string Unlimited = "*";
      /// <summary>
      /// The boundary of nominal infinitiy inherited from runtime platform.
      /// </summary>
      public const int Max = int.MaxValue;

      /// <summary>
      /// The minimal multiplicity (e.g. as the cardinality of a mandatory relation endpoint).
      /// </summary>
      public int Lower { get; private set; }
      /// <summary>
      /// The maximal multiplicity (e.g. as the cardinality of a list relation endpoint).
      /// </summary>
      public int Upper { get; private set; }

      /// <summary>
      /// Creates the multiplicity in which both <see cref="Lower"/> and <see cref="Upper"/>
      /// are <paramref name="single"/>.
      /// </summary>
      public Multiplicity(int single) : this(single, single) { }
      /// <summary>
      /// Creates the multiplicity.
      /// </summary>
      /// <param name="lower">Must be non-negative.</param>
      /// <param name="upper">Must be non-negative.</param>
      public Multiplicity(int lower, int upper)
      {
         Lower = lower;
         Upper = upper;

         AssertBounds();
      }

      private void AssertBounds()
      {
         if (0 > Lower || Lower > Upper || Lower >= Max || 0 > Upper)
            throw new InvalidException(Lower, Upper);
      }

      public void Deconstruct(out int lower, out int upper)
      {
         lower = Lower;
         upper = Upper;
      }

      /// <summary>
      /// A "to many" - i.e. more than one - multiplicity.
      /// </summary>
      public bool IsMultiple => Upper > 1;

      private static string FormatBound(int bound) => bound == Max ? Unlimited : bound.ToString();
      private static int ParseBound(Str bound)
      {
         bound = bound.Trim();
         return bound == Unlimited ? Max : int.Parse((string)bound);
      }

      public override string ToString() => Lower != Upper
         ? Lower == 0 && Upper == Max ? Unlimited : $"{Lower}..{FormatBound(Upper)}"
         : FormatBound(Lower);

      public string FormatRequirement() => this == One ? "one is required"
         : this == OneUp ? "at least one is required"
         : $"{this} are required";

      string ICustomSerializable.OnSerialize() => ToString();

      void ICustomSerializable.OnDeserialize(string serialization)
      {
         (Lower, Upper) = DoParse(serialization);
         AssertBounds();
      }

      private static (int lower, int upper) DoParse(Str text)
      {
         var dot = text.IndexOf('.');
         try
         {
            if (dot < 0)
            {
               if (text.Trim() == Unlimited)
                  return (0, Max);
               else
               {
                  var b = ParseBound(text);
                  return (b, b);
               }
            }
            else if (text[dot + 1] == '.')
               return (ParseBound(new Str(text, 0, dot)), ParseBound(new Str(text, dot + 2)));
         }
         catch { }

         throw new InvalidException(text);
      }

      public static Multiplicity Parse(Str text) => DoParse(text);

      public static implicit operator Multiplicity((int, int) tuple) => new Multiplicity(tuple.Item1, tuple.Item2);
      public static implicit operator Multiplicity(int cardinality) => new Multiplicity(cardinality);

      public override bool Equals(object obj) => obj is Multiplicity mul && mul.Lower == Lower && mul.Upper == Upper;
      public override int GetHashCode() => (Lower << 1) ^ Upper;
      public static bool operator ==(Multiplicity a, Multiplicity b) => a.Lower == b.Lower && a.Upper == b.Upper;
      public static bool operator !=(Multiplicity a, Multiplicity b) => a.Lower != b.Lower || a.Upper != b.Upper;

      /// <summary>
      /// Whether a quantity is included in this multiplicity of the relationship.
      /// </summary>
      public bool Contains(int cardinality) => (Lower <= cardinality) && (cardinality <= Upper);

      /// <remarks>
      /// <see href="https://stackoverflow.com/questions/342464/strong-associations-3-times-zero-star/342495#342495"/>
      /// </remarks>
      public Multiplicity Combine(Multiplicity other)
         => new Multiplicity(InBound((long)Lower * other.Lower), InBound((long)Upper * other.Upper));
      private static int InBound(long bound) => bound switch
      {
         < 0 => 0,
         > Max => Max,
         _ => (int)bound
      };

      public static readonly Multiplicity None = new Multiplicity(0, 1) { Upper = 0 };
      public static readonly Multiplicity Any = new Multiplicity(0, Max);
      public static readonly Multiplicity OneUp = new Multiplicity(1, Max);
      public static readonly Multiplicity One = new Multiplicity(1);
      public static readonly Multiplicity ZeroOrOne = new Multiplicity(0, 1);


      public class InvalidException : ValsadexException
      {
         public InvalidException(Str text) : base($"'{text}' is not a valid {nameof(Multiplicity)}") { }
         public InvalidException(int lower, int upper) : this($"{lower}..{upper}") { }
      }
   }

   public static class MultiplicityExtensions
   {
      /// <remarks>
      /// <see href="https://stackoverflow.com/questions/342464/strong-associations-3-times-zero-star/342495#342495"/>
      /// </remarks>
      public static Multiplicity Combine(this IEnumerable<Multiplicity> multiplicities)
      {
         if (multiplicities is null)
            return Multiplicity.One;
         var enumerator = multiplicities.GetEnumerator();
         if (enumerator.MoveNext() is false)
            return Multiplicity.One;
         var current = enumerator.Current;
         while (enumerator.MoveNext())
            current = current.Combine(enumerator.Current);
         return current;
      }
   }
}
