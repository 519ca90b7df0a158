using System;
using System.Collections.Generic;
using System.Linq;
using static Valsadex.Serializer;
using Environment = System.Environment;
using System.Reflection;

namespace Valsadex
{
    /// <summary>
    /// Abstract superclass for links embedded by model element 
    /// objects in other model element objects.
    /// </summary>
    /// <remarks>
    /// Every concrete attribute of a model element typically is, at its core,
    /// a link to some other model element. To obtain the linked model element, 
    /// the link must be resolved within some scope (typically a model). 
    /// The resolved target is kept by the link until its <see cref="Identity"/> changes.
    /// <para>
    /// In a certain sense, links are the complement to containment: objects
    /// containing others form one kind of hierarchy, one object referencing
    /// or being part of another forms a different one.
    /// As a general rule, each model element depends on the one it (directly) references.
    /// </para>
    /// <para>
    /// Links and their targets are serializable and comparable through their identities.
    /// </para>
    /// </remarks>
    public abstract class ModelLink : ICustomSerializable, ICloneable
    {
        /// <summary>
        /// Deeply links the given target.
        /// </summary>
        public static DeepLink<I> Deep<I>(I target) where I : class, IModelElement
        {
            return new DeepLink<I> { Target = target };
        }

        /// <summary>
        /// Deeply links the target with the given identity.
        /// </summary>
        public static DeepLink<I> Deep<I>(string identity) where I : class, IModelElement
        {
            return new DeepLink<I> { Identity = identity };
        }

        /// <summary>
        /// Shallowly links the given target.
        /// </summary>
        public static ShallowLink<I> Shallow<I>(I target) where I : class, IModelElement
        {
            return target;
        }

        /// <summary>
        /// Shallowly links the target with the given identity.
        /// </summary>
        public static ShallowLink<I> Shallow<I>(string identity) where I : class, IModelElement
        {
            return identity;
        }

        /// <summary>
        /// Identifies the target in the linked model by its <see cref="IModelElement.FullName"/>.
        /// </summary>
        public string Identity
        {
            get => identity;
            set { identity = value; target = null; }
        }

        string identity;


        [Exclude]
        IModelElement target;

        /// <summary>
        /// Gets or sets the associated target of model element objects.
        /// Setting the target also adjusts the <see cref="Identity"/>.
        /// </summary>
        /// <remarks>
        /// Usually it is sufficient to assign the <see cref="Target"/> (or
        /// its <see cref="IModelElement.FullName"/>). The description will 
        /// then be adjusted automatically as to point to the target.
        /// </remarks>
        public IModelElement Target
        {
            get => target;
            set
            {
                if (value is not null)
                {
                    Identity = value.FullName;
                }
                target = value;
            }
        }

        public override string ToString() => Identity;

        /// <summary>
        /// Chooses to serialize the <see cref="Identity"/>.
        /// </summary>
        public string OnSerialize() => Identity;


        /// <summary>
        /// Copies the Identity.
        /// </summary>
        public void OnDeserialize(string serialization)
        {
            Identity = serialization;
            target = null;
        }

        /// <summary>
        /// Resolves target of given type from the scope of a model.
        /// </summary>
        /// <remarks>
        /// Firstly, this method checks the descendants of the model for elements
        /// matching the given identity. If none are found, the referenced models
        /// (or, for deep lookups, the deeply referenced models) are searched as well.
        /// </remarks>
        /// <returns>The resolved model element.</returns>
        /// <exception cref="Exception">The target is not found or is ambiguous.</exception>
        protected I Lookup<I>(Model model, bool shallowModelReferences) where I : class, IModelElement
        {
            var r = DoLookupFromModel<I>(model, shallowModelReferences);
            return r as I ?? throw (Exception)r;
        }

        /// <summary>
        /// Same as <see cref="Lookup"/>, only, if unsccessful, does not throw an exception.
        /// </summary>
        protected I TryLookup<I>(Model model, bool shallowModelReferences) where I : class, IModelElement
        {
            return DoLookupFromModel<I>(model, shallowModelReferences) as I;
        }

        /// <summary>
        /// Looks up the element of the passed <paramref name="model"/> and its referenced
        /// models that matches the identity. Returns the element, or an exception object
        /// in case none or several match.
        /// </summary>
        private object DoLookupFromModel<I>(Model model, bool shallowModelReferences) where I : class, IModelElement
        {
            if (typeof(I) == typeof(EntityModel) && Identity == AnyModel.Any)
            {
                return Target = LinqExtensions.GetSingle(model.Children.OfType<AnyModel>(), (AnyModel em) =>
                {
                    return em.Name == this.Identity;
                });
            }
            var candidates = new List<IModelElement>();
            // Primary candidates.
            candidates.AddRange(model.Descendants.OfType<I>().Where(mel => mel.Matches(Identity)));
            if (candidates.Any())
            {
                return ProcessCandidates();
            }
            /* Assure lookup in model references.
             * For deep lookups, searching stops at the first referenced model that yields a match.
             */
            foreach (var targetModel in shallowModelReferences ? model.ReferencedModels : model.DeeplyReferencedModels)
            {
                if (targetModel is I mel && mel.Matches(Identity))
                {
                    candidates.Add(mel);
                }
                candidates.AddRange(targetModel.Descendants.OfType<I>().Where(mel => mel.Matches(Identity)));
                if (!shallowModelReferences && candidates.Any())
                {
                    break;
                }
            }
            return ProcessCandidates();

            object ProcessCandidates()
            {
                var it = candidates.GetEnumerator();
                if (!it.MoveNext())
                {
                    Target = null;
                    var kind = KeywordsExtensions.TryGetClassifier(typeof(I))?.ToString() ?? "model element";
                    return new KeyNotFoundException($"Could not resolve '{Identity}' as a(n) {kind} in the scope of {model}.");
                }
                var result = it.Current;
                if (it.MoveNext())
                {
                    Target = null;
                    return new AmbiguousMatchException($"'{Identity}' is ambiguous in the scope of {model}.{Environment.NewLine}"
                                                       + $"  Candidates are: {string.Join(", ", candidates.Select(i => i.FullName))}.");
                }
                return Target = result;
            }
        }

        /// <summary>
        /// Resolves target of the given type from the scope of a <see cref="Container"/> 
        /// or a <see cref="Model"/>.
        /// </summary>
        /// <remarks>
        /// If the target is not found in the given scope, the parent scopes are searched.
        /// 
        /// In addition to the <see cref="DeepLink{I}.Target"/>, the <see cref="Identity"/>
        /// also is set.
        /// </remarks>
        /// <returns>The resolved model element.</returns>
        /// <exception cref="Exception">The target is not found or is ambiguous.</exception>
        protected I Lookup<I>(Item modelItem, bool shallowModelReferences) where I : class, IModelElement
        {
            var r = DoLookupFromModelItem<I>(modelItem, shallowModelReferences);
            return r as I ?? throw (Exception)r;
        }

        /// <summary>
        /// Same as <see cref="Lookup"/>, only, does not throw an exception, if unsuccessful.
        /// </summary>
        protected I TryLookup<I>(Item modelItem, bool shallowModelReferences, bool allowSelf = false)
           where I : class, IModelElement
        {
            return DoLookupFromModelItem<I>(modelItem, shallowModelReferences, allowSelf ? modelItem.Transaction.Items : null) as I;
        }

        private object DoLookupFromModelItem<I>(Item scope, bool shallowModelReferences, Item avoid = null)
                where I : class, IModelElement
        {

            if (scope is null)
            {
                return new KeyNotFoundException(ToString());
            }
            if (avoid is null)
            {
                avoid = scope;
            }

            // If the scope is a model item, this all boils down to asking the model.
            if (scope is Model m)
            {
                var r = DoLookupFromModel<I>(m, shallowModelReferences);
                return r != avoid ? r : new AmbiguousMatchException($"'{Identity}' looks up itself in {scope}.");
            }

            Target = null;
            IEnumerable<IModelElement> candidates =
                scope is IModelElement me ? me.Descendants.OfType<I>()
                : scope is Container c ? c.FindItemsAsync(".*").Await().OfType<I>()
                : Array.Empty<I>().AsEnumerable();
            candidates = candidates.Where(i => i != avoid).OfType<IModelElement>().Where(mel => mel.Matches(Identity));
            var it = candidates.GetEnumerator();
            if (!it.MoveNext())
            {
                object r = DoLookupFromModelItem<I>(scope.Parent, shallowModelReferences, avoid);
                return r is Exception ? r : Target = (I)r;
            }
            var result = (I)it.Current;
            return it.MoveNext()
              ? new AmbiguousMatchException($"'{Identity}' is ambiguous in the scope of {scope}.{Environment.NewLine}"
                                            + $"  Candidates are: {string.Join(", ", candidates.Select(i => i.FullName))}.")
              : (Target = result);
        }

        /// <inheritdoc cref="Lookup{I}(Model, bool)"/>
        protected I LazyTarget<I>(Model model, bool shallowModelReferences) where I : class, IModelElement
        {
            return (I)Target ?? Lookup<I>(model, shallowModelReferences);
        }

        /// <inheritdoc cref="Lookup{I}(Item, bool)"/>
        protected I LazyTarget<I>(Item modelItem, bool shallowModelReferences) where I : class, IModelElement
        {
            return (I)Target ?? Lookup<I>(modelItem, shallowModelReferences);
        }

        public static bool operator ==(ModelLink a, ModelLink b)
        {
            if (a is null)
            {
                return b is null;
            }
            return a.Equals(b);
        }

        public static bool operator !=(ModelLink a, ModelLink b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Creates a link of the same type with the same identity, but no resolved target.
        /// </summary>
        public object Clone()
        {
            var clone = (ModelLink)System.Activator.CreateInstance(GetType());
            clone.identity = identity;
            return clone;
        }

        public override int GetHashCode()
        {
            return Identity?.GetHashCode() ?? 0;
        }

        public override bool Equals(object obj)
        {
            return obj is not null && obj.GetType() == GetType() && Identity == ((ModelLink)obj).Identity;
        }
    }

    /// <summary>
    /// Deep links are the default for links in the object model.
    /// By design, symetric links are deep links.
    /// </summary>
    public class DeepLink<I> : ModelLink where I : class, IModelElement
    {
        public new I Target { get => (I)base.Target; set => base.Target = value; }

        public I Lookup(Model model) => Lookup<I>(model, false);
        public I Lookup(Item modelItem) => Lookup<I>(modelItem, false);
        public I TryLookup(Model model) => TryLookup<I>(model, false);
        public I TryLookup(Item modelItem, bool allowSelf = false) => TryLookup<I>(modelItem, false, allowSelf);

        public I LazyTarget(Model model) => LazyTarget<I>(model, false);
        internal I LazyTarget(Item modelItem) => LazyTarget<I>(modelItem, false);
    }

    /// <summary>
    /// Shallow links look only one level up the model hierarchy. External
    /// links are shallow by design.
    /// </summary>
    public class ShallowLink<I> : ModelLink where I : class, IModelElement
    {
        public new I Target { get => (I)base.Target; set => base.Target = value; }

        public I Lookup(Model model) => Lookup<I>(model, true);
        public I Lookup(Item modelItem) { return Lookup<I>(modelItem, true); }
        public I TryLookup(Model model) { return TryLookup<I>(model, true); }
        public I TryLookup(Item modelItem, bool allowSelf = false) { return TryLookup<I>(modelItem, true, allowSelf); }

        public I LazyTarget(Model model) => LazyTarget<I>(model, true);
        internal I LazyTarget(Item modelItem) => LazyTarget<I>(modelItem, true);

        public static implicit operator ShallowLink<I>(I target)
        {
            return new ShallowLink<I> { Target = target };
        }

        public static implicit operator ShallowLink<I>(string identity)
        {
            return new ShallowLink<I> { Identity = identity };
        }
    }
}
