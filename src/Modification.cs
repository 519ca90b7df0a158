/*
 * A modification inside a patch names a target model element by reference and describes edits to
 * it: deletion, renaming, moving to another parent, replacing a child with one of its own child
 * items, a list of keyword changes, and adding its remaining child items as clones. ApplyAsync
 * resolves the target and runs these steps in a fixed order, persisting the target after each
 * in-place edit and reporting each step to the instance data handler. Each Change holds the value
 * it expects to find (Before) and the value to write (After), and it refuses to apply when the
 * current value differs. AppendProperties writes the same information back out as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Valsadex.Modeling;
using System.Collections;

namespace Valsadex
{
   /// <summary>
   /// A modification to the <see cref="Model">model</see> of an <see cref="Application"/>.
   /// </summary>
   public sealed class Modification : ModelItem
   {
      #region Definition

      /// <summary>
      /// AppendProperties reads d and c directly instead of using IsDeletion and Changes, so
      /// writing a modification out never creates an empty change list.
      /// </summary>
      private string tr { get; set; }
      private string r { get; set; }
      private bool? d { get; set; }
      private string e { get; set; }
      private string mtr { get; set; }
      private IList<Change> c { get; set; }

      /// <summary>
      /// Resolved on every access as the nearest Patch ancestor; both the Target and MoveTo lookups
      /// are made relative to it.
      /// </summary>
      public Patch Patch => GetAncestor<Patch>();

      /// <summary>
      /// A reference to a <see cref="Model.Element">model element</see>.
      /// </summary>
      public string TargetReference
      {
         get => tr;
         set => tr = value;
      }

      /// <summary>
      /// The <see cref="Model.Element">model element</see> being modified.
      /// </summary>
      public IModelElement Target
      {
         get
         {
            // Default to model being patched, if there is only one.
            if (tr == null)
            {
               // When no reference is set, the target falls back to the models the patch
               // references, and exactly one must exist; if the patch references models A and B,
               // the exception lists both.
               var models = Patch.FindReferencedModelsAsync().Await();
               var enumerator = models.GetEnumerator();
               if (enumerator.MoveNext() is false)
                  throw new ArgumentException($"Cannot default {this}.target, because no models are referenced.");
               IModelElement m = enumerator.Current;
               if (enumerator.MoveNext())
                  throw new ArgumentException($"Cannot default {this}.target, because multiple models are referenced: {string.Join(", ", models)}.");
               return m;
            }

            // The lookups are tried in order ComplexModel, StepModel, then ModelItem, and the
            // first non-null result wins, so a reference matching a complex model is never
            // resolved as a plain model item.
            IModelElement mel = (IModelElement)TryGetTarget<ComplexModel>()
               ?? TryGetTarget<StepModel>()
               ?? TryGetTarget<ModelItem>();
            return mel ?? throw new ArgumentException($"Cannot resolve {this}.target: '{tr}'.");
         }
         // Only the element's full name is stored, so Target is looked up again on every read.
         set => tr = value.FullName;
      }

      private T TryGetTarget<T>() where T : Item, IModelElement
      {
         // A blank reference returns null without a lookup; since the Target getter treats only
         // null specially, a whitespace-only reference makes all three lookups return null and the
         // getter throws "Cannot resolve".
         return string.IsNullOrWhiteSpace(tr) is false
            ? new ShallowLink<T> { Identity = tr }.TryLookupAsync(Patch).Await()
            : null;
      }

      /// <summary>
      /// If non-null, replaces the <see cref="Target"/>
      /// <see cref="Entity.Name">name</see> with this.
      /// </summary>
      public string RenameTo
      {
         get => r;
         set => r = value;
      }

      public bool IsDeletion
      {
         get => d ?? false;
         // False is stored as null, so a cleared flag and a flag that was never set look the same
         // in d, which AppendProperties writes.
         set => d = value ? true : null;
      }

      /// <summary>
      /// Names the identity of one of this modification's child items; ApplyAsync deletes the
      /// target's child with that name and clones the matching item in its place.
      /// </summary>
      public string Replace
      {
         get => e;
         set => e = value;
      }

      public string MoveToReference
      {
         get => mtr;
         set => mtr = value;
      }

      public Item MoveTo
      {
         // Tries Model, then ComplexModel, then ModelItem; yields null when MoveToReference is
         // blank or nothing matches.
         get => TryGetMoveTo<Model>() as Item ?? TryGetMoveTo<ComplexModel>() as Item ?? TryGetMoveTo<ModelItem>() as Item;
      }

      private M TryGetMoveTo<M>() where M : Item, IModelElement
      {
         return string.IsNullOrWhiteSpace(mtr) is false
            ? new ShallowLink<M> { Identity = mtr }.TryLookupAsync(Patch).Await()
            : null;
      }

      protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
      {
         await base.OnCollectIssuesAsync(issues).NoSync();

         IModelElement target;
         // Resolution errors become null, so a missing, ambiguous or unresolvable target reports
         // "not specified"; a target whose model (the target itself if it is a Model, otherwise
         // its Model ancestor) is this patch is rejected.
         try { target = Target; } catch (ArgumentException) { target = null; }
         if (target is null)
            issues.Err("not specified.", this, "target");
         else if ((target as Model ?? (target as Item).GetAncestor<Model>()) == Patch)
            issues.Err($"must not target own patch.", this, "target");
      }

      /// <summary>
      /// The keyword is boxed to object so that modifiers and properties share one lookup over
      /// Changes by Change.Target; each overload returns false when no change matches, otherwise it
      /// checks Before and overwrites value with After.
      /// </summary>
      public bool Apply<T>(Keywords.modifiers modifier, ref T value) where T : class => Apply<T>((object)modifier, ref value);
      public bool Apply<T>(Keywords.properties property, ref T value) where T : class => Apply<T>((object)property, ref value);

      private bool Apply<T>(object target, ref T value) where T : class
      {
         if (Changes.TryGetElement(target, c => c.Target, out var c) is false)
            return false;
         c.Apply(ref value);
         return true;
      }

      /// <summary>
      /// Serves a property that may be held in one of several typed fields; the matching Change
      /// picks the field by the runtime type of its After, or of its Before when After is null.
      /// </summary>
      public bool Apply<T1, T2, T3>(Keywords.properties property, ref T1? v1, ref T2 v2, ref T3 v3)
         where T1 : struct where T2 : class where T3 : class
      {
         if (Changes.TryGetElement(property, c => c.Target, out var c) is false)
            return false;
         c.Apply(ref v1, ref v2, ref v3);
         return true;
      }

      public bool Apply<T1, T2, T3, T4>(Keywords.properties property, ref T1 v1, ref T2 v2, ref T3 v3, ref T4 v4)
         where T1 : class where T2 : class where T3 : class where T4 : class
      {
         if (Changes.TryGetElement(property, c => c.Target, out var c) is false)
            return false;
         c.Apply(ref v1, ref v2, ref v3, ref v4);
         return true;
      }

      public bool Apply(Keywords.modifiers modifier, ref bool? value) => Apply<bool>((object)modifier, ref value);
      public bool Apply<V>(Keywords.properties property, ref V? value) where V : struct => Apply<V>((object)property, ref value);

      private bool Apply<V>(object target, ref V? value) where V : struct
      {
         if (Changes.TryGetElement(target, c => c.Target, out var c) is false)
            return false;
         c.Apply(ref value);
         return true;
      }

      /// <summary>
      /// For a non-nullable struct, Before must equal the current value exactly.
      /// </summary>
      public bool ApplyValue<V>(Keywords.properties property, ref V value) where V : struct
      {
         if (Changes.TryGetElement(property, c => c.Target, out var c) is false)
            return false;
         c.ApplyValue(ref value);
         return true;
      }

      public static Change CreateModifierChange(Keywords.modifiers modifier, bool? before, bool? after) =>
         new Change(modifier, before, after);
      public static Change CreateValuePropertyChange<V>(Keywords.properties property, V before, V after) where V : struct =>
         new Change(property, before, after);
      /// <summary>
      /// Boxing a nullable without a value gives null, so an absent Before or After is stored as
      /// null, which Change.Apply&lt;V&gt; reads as "expected absent".
      /// </summary>
      public static Change CreatePropertyChange<V>(Keywords.properties property, V? before, V? after) where V : struct =>
         new Change(property, before ?? (V?)null, after ?? (V?)null);
      public static Change CreatePropertyChange<T>(Keywords.properties property, T before, T after) where T : class =>
         new Change(property, before, after);

      public IList<Change> Changes
      {
         // Created lazily on first read; IsVoid and AppendProperties test c instead so they do not
         // allocate.
         get => c ??= new List<Change>();
         internal set => c = value;
      }

      /// <summary>
      /// True only when no step would do anything; MoveTo resolves the reference, so an
      /// unresolvable MoveToReference counts as no move, and child items are queried only when
      /// Transaction is non-null.
      /// </summary>
      public bool IsVoid => IsDeletion == false
         && RenameTo == null
         && MoveTo == null
         && (c is null || c.Any() is false)
         && (Transaction is null || FindItemsAsync(".*", 1U).Await().Any() is false);

      public async Task ApplyAsync(Patch.IInstanceDataHandler handler)
      {
         if (IsVoid)
            throw new InvalidOperationException($"Nothing to apply in {this}.");

         var target = Target;
         // Deleting, moving and cloning all need an Item, so a resolved element that is not an
         // Item is rejected here.
         if (target is not Item tgt)
            throw new InvalidOperationException($"No valid target on {this}.");

         if (IsDeletion)
         {
            await handler.OnDeletedAsync(this, target).NoSync(); // the data first: it is found and identified by its model
            await tgt.DeleteAsync().NoSync();
         }
         else
         {
            // The children are taken once before any step and copied into a list, so the
            // replacement can be removed and is not added again by the loop at the end.
            var children = await FindItemsAsync(".*", 1U).NoSync();
            var childrenToAdd = children.ToList();
            var oldName = target.Name;
            if (RenameTo is string newName && target.Name != newName)
            {
               target.Name = newName;
               // The target is persisted through UpdateAsync only when IsAsRead is set; the move
               // and change steps below use the same check.
               if (tgt.IsAsRead)
                  await tgt.UpdateAsync().NoSync();
               await handler.OnRenamedAsync(this, target, oldName).NoSync();
            }
            // The move is skipped when the destination is already the parent; a destination whose
            // model is this patch throws before anything moves.
            if (MoveTo is Item moveToParent && !ReferenceEquals(tgt.Parent, moveToParent))
            {
               if ((moveToParent as Model ?? moveToParent.GetAncestor<Model>()) == Patch)
                  throw new ArgumentException($"{this}.{Keywords.properties.moveto} (={mtr}) must not move into own patch.");
               var oldParent = (IModelElement)tgt.Parent;
               await tgt.MoveToAsync(moveToParent).NoSync();
               if (tgt.IsAsRead)
                  await tgt.UpdateAsync().NoSync();
               await handler.OnMovedAsync(this, target, oldParent).NoSync();
            }
            if (Replace is string replacementName)
            {
               // The replacement is the child whose Identity equals Replace; the old child is
               // deleted before the clone is made, and the replacement is then dropped from
               // childrenToAdd so it is not cloned twice.
               var replacement = childrenToAdd.GetSingle(i => i.Identity == replacementName);
               var oldItem = await tgt.GetAsync<Item>(replacementName).NoSync();
               await oldItem.DeleteAsync().NoSync();
               await replacement.CloneTreeAsync(tgt).NoSync();
               childrenToAdd.Remove(replacement);
               await handler.OnReplacedAsync(this, target, (IModelElement)oldItem).NoSync();
            }
            // ApplyChanges receives this modification; only a true result leads to persisting and
            // OnChangedAsync.
            if (target.ApplyChanges(this))
            {
               if (tgt.IsAsRead)
                  await tgt.UpdateAsync().NoSync();
               await handler.OnChangedAsync(this, target).NoSync();
            }

            foreach (var mel in childrenToAdd)
               await handler.OnAddedAsync(this, target, (IModelElement)await mel.CloneTreeAsync(tgt).NoSync()).NoSync();
            // Runs once, after every edit and addition, before the final handler notification.
            await target.OnEndParsingAsync().NoSync();
            await handler.OnModificationAppliedAsync(this, target).NoSync();
         }
      }

      public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
      {
         sb.AppendProperty(indentation, Keywords.properties.target, Target?.FullName);
         sb.AppendModifier(indentation, Keywords.modifiers.delete, d);
         sb.AppendProperty(indentation, Keywords.properties.renameto, RenameTo);
         sb.AppendProperty(indentation, Keywords.properties.replace, Replace);
         sb.AppendProperty(indentation, Keywords.properties.moveto, MoveToReference);
         if (c is not null && c.Any())
         {
            sb.Append(indentation).AppendLine($"{Keywords.properties.changes}:");
            var common = Indentation.Indent(indentation);
            var deeper = Indentation.Indent(common);
            foreach (var ch in Changes)
            {
               // Strings and Str are enumerable but print as one value; any other enumerable is
               // written as a block. For example, tags going from [a, b] to [c] prints "tags:",
               // then a, b, the arrow and c on deeper lines.
               var beforeEnum = ch.Before is not (string or Str) ? ch.Before as IEnumerable : null;
               var afterEnum = ch.After is not (string or Str) ? ch.After as IEnumerable : null;
               if (beforeEnum is null && afterEnum is null)
               {
                  sb.Append(common).AppendLine(ch.ToString());
               }
               else
               {
                  sb.Append(common).AppendLine($"{ch.Target}:");
                  if (beforeEnum != null)
                  {
                     foreach (var v in beforeEnum)
                        sb.Append(deeper).AppendLine(v.ToString());
                  }
                  sb.Append(deeper).AppendLine(Change.Arrow);
                  if (afterEnum != null)
                  {
                     foreach (var v in afterEnum)
                        sb.Append(deeper).AppendLine(v.ToString());
                  }
               }
            }
         }
         return sb;
      }

      #endregion

      /// <summary>
      /// Holds a keyword (modifier or property) in Target with boxed Before and After values; each
      /// Apply first checks that the current value equals Before and throws ArgumentException on a
      /// mismatch, then writes After.
      /// </summary>
      public struct Change
      {
         public const string Arrow = "->";
         public const string on = "on";
         public const string off = "off";

         private object apl { readonly get; set; }
         public object Target
         {
            readonly get => apl;
            private set => apl = value;
         }

         public object Before;
         public object After;

         /// <summary>
         /// Write-only, and both store into the shared Target, so whichever is set last decides the
         /// change's kind.
         /// </summary>
         public Keywords.modifiers Modifier { set => Target = value; }
         public Keywords.properties Property { set => Target = value; }

         /// <summary>
         /// Properties print as "name: before -&gt; after", with before omitted when null;
         /// modifiers print as on/off, e.g. "delete: off -&gt; on".
         /// </summary>
         public override string ToString() => Target is Keywords.properties
            ? $"{Target}: {(Before != null ? $"{Before} " : string.Empty)}{Arrow} {After}"
            : $"{Target}: {FormatAsOnOff(Before)} {Arrow} {FormatAsOnOff(After)}";

         /// <summary>
         /// Null and false both print as off.
         /// </summary>
         public static string FormatAsOnOff(object o) => (bool?)o ?? false ? on : off;

         public Change(Keywords.modifiers modifier, bool? before, bool? after)
         {
            Target = modifier;
            Before = before;
            After = after;
         }

         public Change(Keywords.properties property, object before, object after)
         {
            Target = property;
            Before = before;
            After = after;
         }

         public readonly void ApplyValue<V>(ref V value) where V : struct
         {
            // Equals boxes value and compares it with the boxed Before, so the types must match
            // too: an int 3 does not equal a boxed long 3.
            if (value.Equals(Before) is false)
               throw new ArgumentException($"Cannot apply change to {Target}, because the value, '{value}', is not '{Before}' as expected.");
            value = (V)After;
         }

         public readonly void Apply<V>(ref V? value) where V : struct
         {
            // Passes when value holds something equal to Before, or when both value and Before are
            // null; value 5 with Before 5 writes After, while null with Before 5 throws.
            if (value as V? is not V v || v.Equals(Before) is false)
               if (value as V? is not null || Before is not null)
                  throw new ArgumentException($"Cannot apply change to {Target}, because the value, '{value?.ToString() ?? "<null>"}', " +
                     $"is not '{Before?.ToString() ?? "<null>"}' as expected.");
            value = (V?)After;
         }

         public readonly void Apply<T>(ref T value) where T : class
         {
            // No check is made when both are null; strings and non-enumerables compare with
            // object.Equals, and other enumerables compare element by element, so a new list with
            // the same items still matches.
            if (value != null || Before != null)
            {
               var equal = value is string || value is not IEnumerable ven
                  ? object.Equals(value, Before)
                  : SequenceEqual(ven, (IEnumerable)Before);
               if (equal is false)
                  throw new ArgumentException($"Cannot apply change to {Target}, because the value, '{value?.ToString() ?? "<null>"}', " +
                     $"is not '{Before?.ToString() ?? "<null>"}' as expected.");
            }
            value = (T)After;
         }

         /// <summary>
         /// Copy of <see cref="System.Linq.Enumerable.SequenceEqual{TSource}(IEnumerable{TSource}, IEnumerable{TSource})"/>
         /// to handle <see cref="IEnumerable"/>.
         /// </summary>
         private static bool SequenceEqual(IEnumerable first, IEnumerable second)
         {
            if (first == null)
               return second == null;
            if (second == null)
               return false;

            var f = first.GetEnumerator();
            var s = second.GetEnumerator();
            bool firstMoved, secondMoved;
            // The non-short-circuit & advances both enumerators every round, so the final test
            // catches different lengths: [a, b] against [a] ends with firstMoved true and returns
            // false.
            while ((firstMoved = f.MoveNext()) & (secondMoved = s.MoveNext()))
               if (f.Current.Equals(s.Current) is false)
                  return false;
            return (firstMoved || secondMoved) is false;
         }

         public readonly void Apply<T1, T2, T3, T4>(ref T1 v1, ref T2 v2, ref T3 v3, ref T4 v4)
            where T1 : class where T2 : class where T3 : class where T4 : class
         {
            // The first matching case wins, so overlapping types go to the earlier field; when
            // both values are null or of no listed type, nothing is applied.
            switch (After ?? Before)
            {
               case T1 o1: Apply(ref v1); break;
               case T2 o2: Apply(ref v2); break;
               case T3 o3: Apply(ref v3); break;
               case T4 o4: Apply(ref v4); break;
            };
         }

         public readonly void Apply<T1, T2, T3>(ref T1? v1, ref T2 v2, ref T3 v3)
            where T1 : struct where T2 : class where T3 : class
         {
            switch (After ?? Before)
            {
               // A boxed T1 matches this case, which then goes through the nullable-struct Apply.
               case T1 o1: Apply(ref v1); break;
               case T2 o2: Apply(ref v2); break;
               case T3 o3: Apply(ref v3); break;
            };
         }
      }
   }
}
