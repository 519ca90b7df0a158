/*
 * Lets a model field hold links to items of a target entity model, and works out which entity that
 * is. GetEntityAsync resolves the entity in a fixed order: the parent entity, an enclosing
 * ancestor, an explicit entity name, the field's own name, then the base or override link.
 * OnReadAsync caches the result when IsCaching is set. The entity then drives value validation,
 * formatting, target lists and issue collection. Most settings sit in nullable backing fields that
 * fall back through Fallback links, and the modification methods diff, apply and write only those
 * raw fields, never the inherited values.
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
    public partial class LinkField: ReferenceTypeField<Link> 
    {
        /// <summary>
        /// An Item whose entity type this field targets is replaced, through the ref parameter, by
        /// a Link to it and accepted. Any other value is left to the base check.
        /// </summary>
        public override bool ValidateElement(ref object value)
        {
            if (value is Item item && item.ItemType is EntityModel m && Targets(m))
            {
                value = Link.To(item);
                return true;
            }

            return base.ValidateElement(ref value);
        }

        /// <summary>
        /// True when either the inherited Constraint or this field's ByFieldConstraint expression
        /// holds.
        /// </summary>
        public virtual bool IsMandatory => Constraint || ByFieldConstraint;

        public void AddNullValueIssue(ICollection<Issue> issues, object complex)
        {
            issues.Warn($"None selected; {FormatNullIssue}", complex, Caption);
        }

        #region Properties

        #region Modifiers

        /// <summary>
        /// Stored as a nullable flag where false is kept as null, so an unset modifier is neither
        /// written by AppendProperties nor reported as a change.
        /// </summary>
        public bool BySelf
        {
            get => slf ?? false;
            set => slf = value ? true : null;
        }
        
        private bool? slf;

        public bool ByAncestor
        {
            get => an ?? false;
            set => an = value ? true : null;
        }
        
        private bool? an;

        /// <summary>
        /// True only when complex is non-null and every concrete entity in the target hierarchy is
        /// deeper than complex. For example, with complex at depth 2 and concrete targets at depths
        /// 3 and 4 the result is true, but one concrete target at depth 2 makes it false.
        /// </summary>
        public override bool IsDetail(EntityModel complex)
        {
            return complex != null &&
                   !Entity.SelfAndAllDerivedEntities.Any(em => !em.IsAbstract && em.Depth <= complex.Depth);
        }

        #region Declared members

        /// <summary>
        /// Filled only by OnReadAsync when IsCaching is set; otherwise Entity resolves the target
        /// anew on each read.
        /// </summary>
        [Exclude]
        private EntityModel entity;

        public EntityModel Entity
        {
            get => IsCaching ? entity : GetEntityAsync().Await();
        }

        /// <summary>
        /// Null when the base fallback is not a LinkField, which ends the fallback chains used by
        /// the properties below.
        /// </summary>
        public override LinkField Fallback => base.Fallback as LinkField;

        public string EntityName
        {
            get => en;
            set => en = value;
        }
        
        private string en;

        public string MixIn
        { 
            get => mi ?? Fallback?.MixIn;
            set => mi = value;
        }
        
        private string mi;

        /// <summary>
        /// With no mixin set on this field or its fallbacks, nothing is excluded. Otherwise a
        /// candidate is excluded unless one of its mixins matches by exact string equality.
        /// </summary>
        public bool Excludes(EntityModel candidate)
        {
            string mixIn = MixIn;
            return mixIn != null &&  !candidate.GetAllMixIns().Any(m => m == mixIn);
        }

        /// <summary>
        /// False whenever the target entity cannot be resolved. Otherwise the candidate must be, or
        /// inherit from, the target and must not be excluded by the mixin.
        /// </summary>
        public bool Targets(EntityModel candidate)
        {
            return Entity is {} targetEntity &&
                   ((IComplexModel)candidate).IsA(targetEntity)
                   && !Excludes(candidate);
        }
        
        public string Ancestor
        {
            get => pe ?? Fallback?.Ancestor;
            set => pe = value;
        }
        
        private string pe;
        
        #region Presentation

        public string InCaption
        {
            get => ic ?? Fallback?.InCaption;
            set => ic = value;
        }
        
        private string ic;

        #endregion

        #region Pragmas

        /// <summary>
        /// Own value first, then the fallback chain, then Str.Null when no link in the chain
        /// declares one.
        /// </summary>
        public ExprI ByFieldConstraint
        {
            get => fcx ?? Fallback?.ByFieldConstraint ?? Str.Null;
            set => fcx = value;
        }
        
        private ExprI? fcx;

        public ExprI Proposal
        {
            get => px ?? Fallback?.Proposal ?? Str.Null;
            set => px = value;
        }
        
        private ExprI? px;

        public ExprI ByFieldProposal
        {
            get => fpx ?? Fallback?.ByFieldProposal ?? Str.Null;
            set => fpx = value;
        }
        
        private ExprI? fpx;

        #endregion
        
        #endregion

        #endregion

        public override string FormatElement(object value, bool inFocus = false)
        {
            // A Link is unwrapped to its target and an Item is used as it is. Anything else,
            // including null, is formatted by interpolation, so null gives an empty string.
            if ((value is Link link ? ((LinkBase)link).Target : value as Item) is { } target)
                return target.IdentityCaption + FormatSuffix(target);

            return $"{value}";
        }

        /// <summary>
        /// A suffix is added only when the item's type differs from the target entity and the
        /// target hierarchy has more than one concrete entity. For example, with concrete Car and
        /// Truck under Vehicle, a Truck item gets Truck's CaptionSuffix, whereas with a single
        /// concrete entity the caption alone is used.
        /// </summary>
        public string FormatSuffix(Item item)
        {
            if (!(
                (item.ItemType is EntityModel itemType) &&
                itemType != Entity &&
                Entity.SelfAndAllDerivedEntities.Count(em => !em.IsAbstract) > 1))
                return string.Empty;

            return itemType.CaptionSuffix;
        }

        /// <summary>
        /// A field whose target entity cannot be resolved counts as abstract whatever the stored
        /// flag says.
        /// </summary>
        public override bool Abstract
        {
            get => Entity == null || base.Abstract;
            set => base.Abstract = value;
        }

        #endregion
        
        #region Model building

        /// <summary>
        /// The entity counts as declared when DeclaresEntityAsync finds a source for it. Mixin and
        /// by-field constraint count only when set on this field itself, not when inherited through
        /// Fallback.
        /// </summary>
        public override bool Declares(Enum propertyOrModifier) =>
            propertyOrModifier is Keywords.properties kw
            ? kw switch
            {
                Keywords.properties.entity => DeclaresEntityAsync().Await(),
                Keywords.properties.mixin => this.mi != null,
                Keywords.properties.byfieldconstraint => this.fcx != null,
                _ => base.Declares(propertyOrModifier)
            }
            : base.Declares(propertyOrModifier);

        /// <summary>
        /// The base reading must finish first, because resolving the entity looks up the parent,
        /// ancestors and base links.
        /// </summary>
        protected internal override async Task OnReadAsync()
        {
            await base.OnReadAsync().NoSync();
            
            if (IsCaching)
            {
                entity = await GetEntityAsync().NoSync();
            }
        }

        /// <summary>
        /// Follows the same order as GetEntityAsync but only answers whether a source exists. It
        /// resolves the base link's entity only when that link names one itself.
        /// </summary>
        internal async Task<bool> DeclaresEntityAsync()
        {
            if (BySelf)
                return true;

            var baseLink = await GetBaseAsync<LinkField>().NoSync() ?? await GetOverrideAsync<LinkField>().NoSync();
            var baseEntity = baseLink == null ? null : 
                baseLink.en == null ? null : await baseLink.GetEntityAsync().NoSync();
            // Walks outward through the enclosing entities. With no base entity the first one
            // wins; otherwise the nearest one that is or inherits from the base entity wins.
            if (ByAncestor)
            {
                var ancestor = GetAncestor<EntityModel>();
                while (ancestor != null)
                {
                    if (baseEntity == null)
                        return true;
                    if (await ancestor.IsOrInheritsAsync(baseEntity).NoSync())
                        return true;
                    ancestor = ancestor.GetAncestor<EntityModel>();
                }
            }

            if (en != null &&
                await ModelLink.Shallow<EntityModel>(en).TryLookupAsync(this).NoSync() != null)
                return true;
            if (await ModelLink.Shallow<EntityModel>(Name).TryLookupAsync(this).NoSync() != null)
                return true;

            return false;
        }

        /// <summary>
        /// BySelf returns the parent, which is null when the parent is not an entity. Next the base
        /// link, or else the override, is resolved recursively. Then the ancestor walk is tried,
        /// then the explicit name, then an entity named like the field, and finally the base
        /// entity.
        /// </summary>
        internal async Task<EntityModel> GetEntityAsync()
        {
            EntityModel entity = default;
            
            if (BySelf)
                return Parent as EntityModel;
            
            var baseLink = await GetBaseAsync<LinkField>().NoSync() ?? await GetOverrideAsync<LinkField>().NoSync();
            var baseEntity = baseLink == null ? null : await baseLink.GetEntityAsync().NoSync();
            if (ByAncestor)
            {
                var ancestor = GetAncestor<EntityModel>();
                while (ancestor != null)
                {
                    if (baseEntity == null)
                        return ancestor;
                    if (await ancestor.IsOrInheritsAsync(baseEntity).NoSync())
                        return ancestor;
                    ancestor = ancestor.GetAncestor<EntityModel>();
                }
            }

            // A name that does not resolve gives null from TryLookupAsync and falls through to the
            // next source instead of failing.
            if (en != null && (entity = await ModelLink.Shallow<EntityModel>(en).TryLookupAsync(this).NoSync()) != null)
            {
                return entity;
            }

            return await ModelLink.Shallow<EntityModel>(Name).TryLookupAsync(this).NoSync() ?? baseEntity ?? (baseLink == null ? null : await baseLink.GetEntityAsync().NoSync());
        }
        #endregion

        #region Model Interpretation

        /// <summary>
        /// Built on the first read of ImmediateTargets and then reused.
        /// </summary>
        [Exclude]
        private List<EntityModel> immediateTargets;

        public IReadOnlyList<EntityModel> ImmediateTargets
        {
            get
            {
                if (immediateTargets == null)
                {
                    immediateTargets = new List<EntityModel>();
                    if (Entity is { } target)
                    {
                        // Without a mixin, the target entity alone is the only immediate target.
                        if (String.IsNullOrWhiteSpace(MixIn))
                        {
                            immediateTargets.Add(target);                        
                        }
                        else
                        {
                            // With a mixin, each targeted entity in the hierarchy is added unless
                            // its direct base is already listed. For example, if B derives from A
                            // and C from B, and both carry the mixin, only B is added.
                            foreach (var subtarget in target.FindSelfAndAllDerivedComplexesAsync().Await().OfType<EntityModel>())
                            {
                                if (Targets(subtarget) && !immediateTargets.Contains(subtarget.Base))
                                {
                                    immediateTargets.Add(subtarget);
                                }
                            }
                        }
                    }
                }
                return immediateTargets;
            }
        }
        #endregion
        
        #region Model validation

        protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
        {
            await base.OnCollectIssuesAsync(issues).NoSync();

            // ByAncestor and BySelf both set is an error, since each picks the entity in its own
            // way.
            if (an.HasValue && slf.HasValue)
                issues.Err($"Conflicting modifiers.", this,
                    nameof(Keywords.modifiers.byself), null, nameof(Keywords.modifiers.byancestor));

            // When resolution fails, the lookup is repeated with the throwing LookupAsync so that
            // its message becomes an error on the entity property.
            try
            {
                if (await GetEntityAsync().NoSync() == null)
                {
                    if (en != null)
                        await ModelLink.Shallow<EntityModel>(en).LookupAsync(this).NoSync();
                    else 
                    {
                        // A field name that matches no entity is not a problem, because naming the
                        // entity after the field is optional. A name that is ambiguous is only
                        // warned about.
                        try
                        {
                            await ModelLink.Shallow<EntityModel>(Name).LookupAsync(this).NoSync();
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                        catch (System.Reflection.AmbiguousMatchException ex)
                        {
                           issues.Warn(ex.Message, this);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                issues.Err(ex.Message, this, nameof(Keywords.properties.entity));
            }
        }
        #endregion

        #region Model modification

        /// <summary>
        /// Base changes come first. Then each own raw field is compared with the new element's
        /// field, so inherited fallback values never show up as changes. The cast throws if newMel
        /// is not a LinkField.
        /// </summary>
        public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
        {
            foreach (var c in base.ComputeChanges(newMel))
                yield return c;

            var newLink = (LinkField)newMel;

            if (slf != newLink.slf)
                yield return Modification.CreateModifierChange(Keywords.modifiers.byself, slf, newLink.slf);

            if (an != newLink.an)
                yield return Modification.CreateModifierChange(Keywords.modifiers.byancestor, an, newLink.an);
            
            if (en != newLink.en)
                yield return Modification.CreatePropertyChange(Keywords.properties.entity, en, newLink.en);

            if (mi != newLink.mi)
                yield return Modification.CreatePropertyChange(Keywords.properties.mixin, this.mi, newLink.mi);
            
            if (pe != newLink.pe)
                yield return Modification.CreatePropertyChange(Keywords.properties.ancestor, pe, newLink.pe);
            
            if (ic != newLink.ic)
                yield return Modification.CreatePropertyChange(Keywords.properties.incaption, ic, newLink.ic);
            
            if (px != newLink.px)
                yield return Modification.CreatePropertyChange(Keywords.properties.proposal, px, newLink.px);
            
            if (fcx != newLink.fcx)
                yield return Modification.CreatePropertyChange(Keywords.properties.byfieldconstraint, fcx, newLink.fcx);
            
            if (fpx != newLink.fpx)
                yield return Modification.CreatePropertyChange(Keywords.properties.byfieldproposal, fpx, newLink.fpx);
        }
        
        /// <summary>
        /// The non-short-circuit | makes every Apply run even after one reports a change. The
        /// result is true if any of them applied.
        /// </summary>
        public override bool ApplyChanges(Modification modification)
        {
            return base.ApplyChanges(modification)
                   | modification.Apply(Keywords.modifiers.byself, ref slf)
                   | modification.Apply(Keywords.modifiers.byancestor, ref an)
                   | modification.Apply(Keywords.properties.entity, ref en)
                   | modification.Apply(Keywords.properties.mixin, ref mi)
                   | modification.Apply(Keywords.properties.ancestor, ref pe)
                   | modification.Apply(Keywords.properties.incaption, ref ic)
                   | modification.Apply(Keywords.properties.proposal, ref px)
                   | modification.Apply(Keywords.properties.byfieldconstraint, ref fcx)
                   | modification.Apply(Keywords.properties.byfieldproposal, ref fpx);
        }

        /// <summary>
        /// Writes the base properties first, then the modifiers, then the properties. Only raw
        /// values are written, and null ones are passed on to the append helpers as they are.
        /// </summary>
        public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
        {
            return
                base.AppendProperties(sb, indentation)
                    .AppendModifier(indentation, Keywords.modifiers.byself, slf)
                    .AppendModifier(indentation, Keywords.modifiers.byancestor, an)

                    .AppendProperty(indentation, Keywords.properties.entity, en)
                    .AppendProperty(indentation, Keywords.properties.mixin, mi)
                    .AppendProperty(indentation, Keywords.properties.ancestor, pe)
                    .AppendProperty(indentation, Keywords.properties.incaption, ic)
                    .AppendProperty(indentation, Keywords.properties.proposal, px)
                    .AppendProperty(indentation, Keywords.properties.byfieldconstraint, fcx)
                    .AppendProperty(indentation, Keywords.properties.byfieldproposal, fpx);

        }

        #endregion
    }
}
