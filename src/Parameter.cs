/*
 * Models a parameter of a callable, holding optional constraint and default expressions. Unlike
 * the callables, it has no fallback, so unset values read as Str.Null. Its diff, patch and print
 * steps chain onto the ModelItem base in the same way as the callable types.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Text;

namespace Valsadex;

public sealed class Parameter: ModelItem
{
   #region Contstraint
   ExprI? cx;
   public ExprI Constraint
   { get => cx ?? Str.Null; set => cx = value; }
   #endregion
   #region Default
   Expr? dx;
   public Expr Default
   { get => dx ?? Str.Null; set => dx = value; }
   #endregion

   /// <summary>
   /// Constraint and default count as declared only when set on this parameter; any other property,
   /// or any modifier, is left to the base.
   /// </summary>
   public override bool Declares(Enum propertyOrModifier) => propertyOrModifier is Keywords.properties property
   ? property switch
   { Keywords.properties.constraint => cx != null,
      Keywords.properties.@default => dx != null,
      _ => base.Declares(propertyOrModifier),
   }
   : base.Declares(propertyOrModifier);

   protected internal override async Task OnAddedAsync(Item clonedFrom)
   {
      // The parent must be a callable, or a Modification targeting one, or an ArgumentException is
      // thrown before base processing.
      if (Parent is not ICallable
         and not Modification { Target: ICallable })
         throw new ArgumentException($"{this} cannot have {Parent} as parent.");
      await base.OnAddedAsync(clonedFrom).NoSync();
   }
   #region ComputeChanges
   public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
   {
      foreach (var change in base.ComputeChanges(newMel)) yield return change;
      var newParameter = (Parameter)newMel;

      // Reference comparison of the stored expressions decides whether a change is emitted.
      if (cx != newParameter.cx)
         yield return Modification.CreatePropertyChange(Keywords.properties.constraint, cx, newParameter.cx);
      if (dx != newParameter.dx)
         yield return Modification.CreatePropertyChange(Keywords.properties.@default, dx, newParameter.dx);
   }
   #endregion
   #region ApplyChanges
   public override bool ApplyChanges(Modification modification)
   {
      // The non-short-circuiting | applies both properties and reports true if either one, or the
      // base, applied.
      return base.ApplyChanges(modification)
         | modification.Apply(Keywords.properties.constraint, ref cx)
         | modification.Apply(Keywords.properties.@default, ref dx);
   }
   #endregion
   #region AppendProperties
   public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
   {
      return base.AppendProperties(sb, indentation)
         .AppendProperty(indentation, Keywords.properties.constraint, cx)
         .AppendProperty(indentation, Keywords.properties.@default, dx);
   }
   #endregion
}
