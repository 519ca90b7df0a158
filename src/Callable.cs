/*
 * Abstract base for callable model members, holding a base link, an override name, abstract,
 * sealed and private flags, and a guard expression. OnReadAsync resolves the fallback callable
 * once and caches it. Guard, DiagramHint and Parameters read through that cached fallback, so they
 * include inherited values only after reading has run. Each subclass supplies Expr, which decides
 * Abstract when it is not set explicitly. ComputeChanges, ApplyChanges and AppendProperties handle
 * only the local fields, and subclasses chain onto them in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Valsadex.Modeling;

namespace Valsadex;

public abstract class Callable: ModelItem, ICallable
{
   /// <summary>
   /// Kept out of serialization because OnReadAsync computes it again from the model.
   /// </summary>
   [Serializer.Exclude]
   private Callable? fallback;

   #region Base
   ShallowLink<Callable>? bp;
   public ModelLink? Base
   { get => bp; set => bp=(ShallowLink<Callable>?)value; }
   #endregion
   #region Override
   string? or;
   public string? Override
   { get => or; set => or = value; }
   #endregion
   #region Abstract
   bool? a;
   /// <summary>
   /// When unset, a callable is abstract exactly when the subclass's Expr has no body.
   /// </summary>
   public bool Abstract
   { get => a ?? !Expr.HasBody; set => a = value; }
   #endregion
   #region Sealed
   bool? sld;
   /// <summary>
   /// The setter stores null for false, so an explicit false cannot be told apart from unset when
   /// diffing or printing.
   /// </summary>
   public bool Sealed
   { get => sld == true; set => sld = value ? true : null; }
   #endregion
   #region Private
   bool? prv;
   public bool Private
   { get => prv == true; set => prv = value ? true : null; }
   #endregion
   #region Guard
   ExprI? gx;
   public ExprI Guard
   { get => gx ?? Fallback?.Guard ?? Str.Null; set => gx = value; }
   #endregion

   /// <summary>
   /// Combines the fallback's hints with this member's own dhx and yields null when the chain does.
   /// </summary>
   public override string[]? DiagramHint => (Fallback?.DiagramHint).Chain(dhx)?.ToArray();

   protected abstract Expr Expr { get; }

   public override Callable? Fallback => fallback;
   /// <summary>
   /// Combines inherited parameters with Parameter children and builds a new array on each access.
   /// </summary>
   public Parameter[] Parameters => (Fallback?.Parameters).Chain(Children.OfType<Parameter>()).ToArray();

   /// <summary>
   /// The guard counts as declared only when set locally, not when inherited.
   /// </summary>
   public override bool Declares(Enum propertyOrModifier)
      => propertyOrModifier is Keywords.properties.guard ? gx != null : base.Declares(propertyOrModifier);

   protected internal override async Task OnAddedAsync(Item clonedFrom)
   {
      // The parent may be a complex model or a Modification targeting one; anything else throws
      // before the base handler runs.
      if (Parent is not IComplexModel
         and not Modification { Target: IComplexModel })
         throw new ArgumentException($"{this} cannot have {Parent} as parent.");
      await base.OnAddedAsync(clonedFrom).NoSync();
   }
   protected internal override Task OnReadAsync()
   {
      // Blocks on the asynchronous lookup; the cached result feeds every Fallback-based getter
      // here and in subclasses.
      fallback = this.GetFallbackMemberAsync().Await();
      return base.OnReadAsync();
   }
   protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
   {
      await base.OnCollectIssuesAsync(issues).NoSync();
      // Issues from the base are collected first, then the callable-specific checks.
      await this.CollectIssuesAsync(issues).NoSync();
   }

   #region ComputeChanges
   public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
   {
      foreach (var change in base.ComputeChanges(newMel)) yield return change;
      var newCallable = (Callable)newMel;

      if (a != newCallable.a)
         yield return Modification.CreateModifierChange(Keywords.modifiers.@abstract, a, newCallable.a);
      if (sld != newCallable.sld)
         yield return Modification.CreateModifierChange(Keywords.modifiers.@sealed, sld, newCallable.sld);
      if (prv != newCallable.prv)
         yield return Modification.CreateModifierChange(Keywords.modifiers.@private, prv, newCallable.prv);
      if (bp != newCallable.bp)
         yield return Modification.CreatePropertyChange(Keywords.properties.@base, bp, newCallable.bp);
      if (or != newCallable.or)
         yield return Modification.CreatePropertyChange(Keywords.properties.@override, or, newCallable.or);
      if (gx != newCallable.gx)
         yield return Modification.CreatePropertyChange(Keywords.properties.guard, gx, newCallable.gx);
   }
   #endregion
   #region ApplyChanges
   public override bool ApplyChanges(Modification modification)
   {
      // The non-short-circuiting | runs every Apply and returns true if any of them applied.
      return base.ApplyChanges(modification)
         | modification.Apply(Keywords.modifiers.@abstract, ref a)
         | modification.Apply(Keywords.modifiers.@sealed, ref sld)
         | modification.Apply(Keywords.modifiers.@private, ref prv)
         | modification.Apply(Keywords.properties.@base, ref bp)
         | modification.Apply(Keywords.properties.@override, ref or)
         | modification.Apply(Keywords.properties.guard, ref gx);
   }
   #endregion
   #region AppendProperties
   public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
   {
      return base.AppendProperties(sb, indentation)
         .AppendModifier(indentation, Keywords.modifiers.@abstract, a)
         .AppendModifier(indentation, Keywords.modifiers.@sealed, sld)
         .AppendModifier(indentation, Keywords.modifiers.@private, prv)
         .AppendProperty(indentation, Keywords.properties.@base, bp)
         .AppendProperty(indentation, Keywords.properties.@override, or)
         .AppendProperty(indentation, Keywords.properties.guard, gx);
   }
   #endregion
}
