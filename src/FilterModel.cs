/*
 * Models a filter declared under an entity: three modifiers and four expressions, with any value
 * left unset resolved through a fallback filter. When IsCaching is set, the fallback and ultimate
 * fallback are read from cached fields. OnReadAsync fills that cache after loading, and setting
 * Base or Override refills it. ComputeChanges, ApplyChanges and AppendProperties all handle the
 * same nine raw fields, so a diff, its application and the written text stay in step. IMemberModel
 * is the member contract that filters share, including the owner-only visibility of private
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Valsadex.Modeling;
using static Valsadex.Serializer;

namespace Valsadex
{
	public class FilterModel : ModelItem, IMemberModel
	{
		/// <summary>
		/// Cached fallback results, returned only while IsCaching is true; OnReadAsync and
		/// ClearDerived fill them.
		/// </summary>
		[Exclude]
		private FilterModel fb = null;
		[Exclude]
		private FilterModel ufb = null;
		/// <summary>
		/// The raw fields below hold only what this filter declares itself; null means the value is
		/// not declared here.
		/// </summary>
		private ShallowLink<FilterModel> bp = null;
		private string or = null;
		/// <summary>
		/// Modifiers are stored as true or null and never as false, because each setter maps false
		/// to null. So Sealed = false leaves s null, and a filter that never mentions the modifier
		/// compares equal to one that cleared it.
		/// </summary>
		private bool?  a = null, s = null, prv = null;
		private ExprI? cx = null, fcx = null, px = null, fpx = null;

		public EntityModel Entity => (EntityModel)Parent;

		/// <summary>
		/// Without caching, every read runs the lookup again and blocks on it through Await.
		/// </summary>
		public override FilterModel Fallback => IsCaching ? fb : this.GetFallbackMemberAsync().Await();
		public FilterModel UltimateFallback => IsCaching ? ufb : this.GetUltimateFallbackMemberAsync().Await();

		public ModelLink Base
		{
			get => bp;
			set
			{
				// A non-null value that is not a ShallowLink<FilterModel> throws
				// InvalidCastException here, before the fallbacks are refreshed.
				bp = (ShallowLink<FilterModel>)value;
				ClearDerived();
			}
		}

		public string Override
		{
			get => or;
			set
			{
				or = value;
				ClearDerived();
			}
		}

		/// <summary>
		/// Despite the name, this recomputes both fallbacks, and it does so whether or not caching
		/// is on, because Base and Override determine which filter is the fallback.
		/// </summary>
		private void ClearDerived()
		{
			fb = this.GetFallbackMemberAsync().Await();
			ufb = this.GetUltimateFallbackMemberAsync().Await();
		}

		public virtual bool Abstract
		{
			// With no explicit flag, the filter is abstract unless Constraint or ByFieldConstraint
			// converts to true, and either may come from the fallback. Setting false only removes
			// the explicit flag, so the getter can still return true afterwards.
			get => a ?? (!(bool)Constraint && !(bool)ByFieldConstraint);
			set => a = value ? true : (bool?)null;
		}

		public virtual bool Sealed
		{
			get => s == true;
			set => s = value ? true : (bool?)null;
		}

		public virtual bool Private
		{
			get => prv == true;
			set => prv = value ? true : (bool?)null;
		}

		public ExprI Constraint
		{
			// Resolution order is the local value, then the fallback's resolved value (which in
			// turn consults its own fallback), then Str.Null. The other three expression
			// properties follow the same pattern.
			get => cx ?? Fallback?.Constraint ?? Str.Null;
			set => cx = value;
		}

		public ExprI ByFieldConstraint
		{
			get => fcx ?? Fallback?.ByFieldConstraint ?? Str.Null;
			set => fcx = value;
		}

		public ExprI Proposal
		{
			get => px ?? Fallback?.Proposal ?? Str.Null;
			set => px = value;
		}

		public ExprI ByFieldProposal
		{
			get => fpx ?? Fallback?.ByFieldProposal ?? Str.Null;
			set => fpx = value;
		}

		/// <summary>
		/// Combines the fallback's hints with dhx through Chain, so inherited hints are included.
		/// </summary>
		public override string[] DiagramHint => (Fallback?.DiagramHint).Chain(dhx)?.ToArray();

		protected internal override async Task OnReadAsync()
		{
			// The base is read first so that the element's own state is loaded before the fallback
			// lookups run.
			await base.OnReadAsync().NoSync();

			if (IsCaching)
			{
				fb = await this.GetFallbackMemberAsync().NoSync();
				ufb = await this.GetUltimateFallbackMemberAsync().NoSync();
			}
		}

		protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
		{
			await base.OnCollectIssuesAsync(issues).NoSync();
			await this.CollectIssuesAsync(issues).NoSync();

			// A filter is only allowed under an entity whose IsMultiple is true. Entity casts
			// Parent, so a parent that is not an EntityModel throws here.
			if (!Entity.IsMultiple)
				issues.Err($"Cannot declare a {Keywords.primitives.filter} under {Entity}.");
		}

		/// <summary>
		/// Yields the base's changes, then one change for each raw field that differs. Because only
		/// locally declared values are compared, a value that differs only through the fallback
		/// produces no change.
		/// </summary>
		public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
		{
			foreach (var change in base.ComputeChanges(newMel))
				yield return change;

			var newFilter = (FilterModel)newMel;

			if (a != newFilter.a)
				yield return Modification.CreateModifierChange(Keywords.modifiers.@abstract, a, newFilter.a);

			if (s != newFilter.s)
				yield return Modification.CreateModifierChange(Keywords.modifiers.@sealed, s, newFilter.s);

			if (prv != newFilter.prv)
				yield return Modification.CreateModifierChange(Keywords.modifiers.@private, prv, newFilter.prv);

			if (bp != newFilter.bp)
				yield return Modification.CreatePropertyChange(Keywords.properties.@base, bp, newFilter.bp);

			if (or != newFilter.or)
				yield return Modification.CreatePropertyChange(Keywords.properties.@override, or, newFilter.or);

			if (cx != newFilter.cx)
				yield return Modification.CreatePropertyChange(Keywords.properties.constraint, cx, newFilter.cx);

			if (px != newFilter.px)
				yield return Modification.CreatePropertyChange(Keywords.properties.proposal, px, newFilter.px);

			if (fcx != newFilter.fcx)
				yield return Modification.CreatePropertyChange(Keywords.properties.byfieldconstraint, fcx, newFilter.fcx);

			if (fpx != newFilter.fpx)
				yield return Modification.CreatePropertyChange(Keywords.properties.byfieldproposal, fpx, newFilter.fpx);
		}

		/// <summary>
		/// The non-short-circuit | makes every Apply run even after an earlier one returns true;
		/// the result is true if any of them changed something.
		/// </summary>
		public override bool ApplyChanges(Modification modification) =>
			base.ApplyChanges(modification)
			| modification.Apply(Keywords.modifiers.@abstract, ref a)
			| modification.Apply(Keywords.modifiers.@sealed, ref s)
			| modification.Apply(Keywords.modifiers.@private, ref prv)
			| modification.Apply(Keywords.properties.@base, ref bp)
			| modification.Apply(Keywords.properties.@override, ref or)
			| modification.Apply(Keywords.properties.constraint, ref cx)
			| modification.Apply(Keywords.properties.proposal, ref px)
			| modification.Apply(Keywords.properties.byfieldconstraint, ref fcx)
			| modification.Apply(Keywords.properties.byfieldproposal, ref fpx);

		public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
			base.AppendProperties(sb, indentation)
			  .AppendModifier(indentation, Keywords.modifiers.@abstract, a)
			  .AppendModifier(indentation, Keywords.modifiers.@sealed, s)
			  .AppendModifier(indentation, Keywords.modifiers.@private, prv)
			  .AppendProperty(indentation, Keywords.properties.@base, bp)
			  .AppendProperty(indentation, Keywords.properties.@override, or)
			  .AppendProperty(indentation, Keywords.properties.constraint, cx)
			  .AppendProperty(indentation, Keywords.properties.proposal, px)
			  .AppendProperty(indentation, Keywords.properties.byfieldconstraint, fcx)
			  .AppendProperty(indentation, Keywords.properties.byfieldproposal, fpx);
	}

	public interface IMemberModel : IModelElement
	{
		ModelLink Base { get; set; }

		/// <summary>
		/// Owner is the nearest IComplexModel ancestor, so an implementer must be an Item or this
		/// cast throws.
		/// </summary>
		public IComplexModel Owner => ((Item)this).FindAncestor<IComplexModel>();

		string Override { get; set; }

		bool Abstract { get; set; }
		bool Private { get; set; }
		bool Sealed { get; set; }

		/// <summary>
		/// A private member is reachable only from its exact owner, not from types that derive from
		/// it.
		/// </summary>
		public bool IsAccessibleFrom(IComplexModel model) => !Private || model == Owner;
	}
}
