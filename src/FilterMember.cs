/*
 * Holds a field name, an expression and a value with value equality and tuple conversions, and
 * builds every combination of values from several sequences. Combine keeps one enumerator per
 * sequence and advances them like an odometer, last position first.
 */
using System.Collections;

namespace Valsadex;

public struct FilterMember : IEquatable<FilterMember>
{
    public Str field;
    public Str expression;
    public object? value;

    public FilterMember(Str field, Str expression, object? value)
    {
        this.field = field;
        this.expression = expression;
        this.value = value;
    }

    public override string ToString()
    {
        return $"{field}:'{expression}'={value}";
    }

    public void Deconstruct(out Str field, out Str expression, out object? value)
    {
        field = this.field;
        expression = this.expression;
        value = this.value;
    }

    public override bool Equals(object? obj)
    {
        return obj is FilterMember other && Equals(other);
    }

    public bool Equals(FilterMember other)
    {
        // The default comparer uses the value's own Equals and treats two nulls as equal.
        return field.Equals(other.field) && expression.Equals(other.expression) && EqualityComparer<object?>.Default.Equals(value, other.value);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(field, expression, value);
    }

    public static bool operator ==(FilterMember left, FilterMember right) => left.Equals(right);

    public static bool operator !=(FilterMember left, FilterMember right) => !(left == right);

    public static implicit operator (Str, Str, object?)(FilterMember value) => (value.field, value.expression, value.value);

    public static implicit operator FilterMember((Str, Str, object?) value) => new FilterMember(value.Item1, value.Item2, value.Item3);

    /// <summary>
    /// Nothing runs until enumeration starts. Each yield hands back the same array, overwritten in
    /// place, so callers must copy a row before moving on; fieldNames needs at least as many
    /// entries as enumerables.
    /// </summary>
    public static IEnumerable<FilterMember[]> Combine(IEnumerable[] enumerables, Str[] fieldNames)
    {
        var enumerators = new IEnumerator?[enumerables.Length];
        var combination = new FilterMember[enumerables.Length];
        for (int i = 0; i < enumerables.Length; i++)
        {
            enumerators[i] = enumerables[i].GetEnumerator();
            // An empty sequence gets a null enumerator, so its slot keeps a default field and
            // always yields a null value.
            if (!enumerators[i]!.MoveNext())
            {
                enumerators[i] = null;
                continue;
            }
            combination[i].field = fieldNames[i];
        }

        // Check to see if at least one item is not null
        if (enumerators.Any(e => e != null))
        {
            var k = 0;
            while (k < enumerables.Length)
            {
                for (var i = 0; i < enumerables.Length; i++)
                {
                    combination[i].value = enumerators[i]?.Current;
                }

                yield return combination; // Return the current combination

                // Iterate to the next combination
                k = 0;
                // For [a,b] and [x,y] this yields (a,x), (a,y), (b,x), (b,y); each wrapped
                // position adds to k and is rewound with Reset, and once all wrap in one pass k
                // equals the length and the loop ends.
                for (var i = enumerables.Length - 1; i >= 0; i--)
                {
                    if (enumerators[i]?.MoveNext() ?? false)
                    {
                        break;
                    }
                    k++;
                    enumerators[i]?.Reset();
                    enumerators[i]?.MoveNext();
                }
            }
        }
    }
}
