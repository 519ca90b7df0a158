/*
 * Represents a versioned model inside a container, identified by origin, name and version, and
 * linked to sibling models through its Reference children. When a read finds IsUnderTypes true,
 * the model switches to caching: it loads its references once, joins a ring of caching models
 * through the Sibling link, and preloads its referenced models and its own items. Otherwise
 * sibling and reference lookups query the store each time and block on the result. Validation
 * checks the origin, the profile caption count and the reference graph, while installation
 * validates, rejects name clashes and unresolvable references, then clones the tree into the
 * destination's types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Valsadex.Modeling;

namespace Valsadex
{
    public abstract class Model : ModelItem
    {
        /// <summary>
        /// Joins FullName and a profile name in AddProfilesAsync; with a null Origin and Name
        /// "Shop", profile "admin" becomes ":Shop-admin".
        /// </summary>
        public const char ProfileDelimiter = '-';

        public Container Container => (Container)Parent;

        /// <summary>
        /// FullName leaves out the version, so every version of one model shares it, and so do the
        /// profile names and reference texts built from it.
        /// </summary>
        public override string FullName => UnversionedName;

        [Serializer.ExcludeAttribute] private string? og;
        public string? Origin
        {
            get => og;
            set => og = value;
        }

        /// <summary>
        /// Version falls back to this value while the field v stays null, so ComputeChanges and
        /// AppendProperties, which read v, still tell an unset version from an explicit one.
        /// </summary>
        public static readonly SemanticVersion DefaultVersion = SemanticVersion.Parse("0.1.0-defaulted");

        [Serializer.ExcludeAttribute] private SemanticVersion? v;
        public SemanticVersion Version
        {
            get => v ?? DefaultVersion;
            set => v = value;
        }

        /// <summary>
        /// A null Origin gives an empty first part, e.g. ":Shop:1.2.0"; IdentityDeserialize
        /// reverses this format.
        /// </summary>
        public override string Identity => $"{Origin}:{Name}:{Version}";

        protected internal override void IdentityDeserialize(string identity)
        {
            // Exactly three parts are required, so an origin or name holding ':' yields more parts
            // and is rejected with the ArgumentException below.
            var splitted = identity.Split(':');
            if (splitted.Length == 3
                && splitted[0] is string origin
                && (string.IsNullOrEmpty(origin) || origin.IsValidWebFolder())
                && splitted[1] is string name
                && name.IsValidIdentifier()
                && SemanticVersion.TryParse(splitted[2], out var version))
            {
                // An empty origin part maps back to null, matching how a null Origin was written
                // into Identity.
                Origin = string.IsNullOrEmpty(origin)? null: origin;
                Name = name;
                Version = version;
            }
            else
            {
                throw new ArgumentException($"'{identity}' is not a valid model identity.");
            }
        }

        public string UnversionedName => Origin + ":" + Name;
        
        public Reference CreateReference() => new Reference
        {
            Origin = Origin,
            Name = Name,
            MinCompatibleVersion = Version,
        };

        /// <summary>
        /// Filled only by OnReadAsync when caching; References and GetSiblings use the store
        /// instead when IsCaching is false.
        /// </summary>
        [Serializer.ExcludeAttribute] Reference[]? references;

        public IEnumerable<Reference> References
        {
            get
            {
                // Siblings are fetched at most once per enumeration, and only if some reference is
                // still unresolved.
                IEnumerable<Model>? models = null;
                var unresolvedReferences = IsCaching ? references : FindItemsAsync<Reference>().Await();
                foreach (var reference in unresolvedReferences!)
                {
                    if (reference.ResolvedTarget is null)
                        reference.Resolve(models ??= GetSiblings());
                    yield return reference;
                }
            }
        }

        /// <summary>
        /// Only siblings can be referenced models; References is enumerated again for each sibling
        /// tested.
        /// </summary>
        public IEnumerable<Model> ReferencedModels =>
            GetSiblings().Where(m => References.Any(r => r.ReferencesModel(m)));

        public IEnumerable<Model> SelfAndReferencedModels => LinqExtensions.Chain(this, ReferencedModels);

        public IEnumerable<Model> DeeplyReferencedModels => GetReferencedModelsRecursivelyAndDistinctly(this, new ());

        /// <summary>
        /// Depth-first walk whose shared set stops each model from being yielded twice. The start
        /// model is not seeded, so in a cycle A→B→A walked from A, B and then A are yielded before
        /// B is skipped.
        /// </summary>
        private static IEnumerable<Model> GetReferencedModelsRecursivelyAndDistinctly(Model model, HashSet<Model> yieldedModels)
        {
            foreach (var m in model.ReferencedModels)
            {
                if (!yieldedModels.Add(m))
                    continue;
                yield return m;
                foreach (var sm in GetReferencedModelsRecursivelyAndDistinctly(m, yieldedModels))
                    yield return sm;
            }
        }

        public IEnumerable<Model> ReferringModels =>
            GetSiblings().Where(m => m.References.Any(r => r.ReferencesModel(this)));

        public IEnumerable<Model> SelfAndReferringModels => LinqExtensions.Chain(this, ReferringModels);

        string? ps;

        public string? Profiles
        {
            get => ps;
            set => ps = value;
        }

        string? pcs;

        public string? ProfileCaptions
        {
            get => pcs;
            set => pcs = value;
        }

        public IEnumerable<AreaModel> Areas => Children.OfType<AreaModel>();

        public M ShallowLookup<M>(string identity)
            where M: Item, IModelElement
                => ModelLink.Shallow<M>(identity).Lookup(this);

        public Model() => ChildSynthesisNeeded();

        /// <summary>
        /// In caching mode this walks the Sibling ring built in OnReadAsync until it returns to
        /// this model, skipping ring members that are not models.
        /// </summary>
        public IEnumerable<Model> GetSiblings()
        {
            if (IsCaching)
            {
                var model = this.Sibling;
                while (model != this)
                {
                    if (model is Model m) 
                        yield return m;
                    model = model!.Sibling;
                }
            }
            else 
            {
                foreach (var model in this.Parent.FindItemsAsync<Model>().Await())
                    if (model != this) 
                        yield return model;
            }
        }

        public IEnumerable<Model> SelfAndSiblings => LinqExtensions.Chain(this, GetSiblings());

        /// <summary>
        /// Returns the existing blob of that name, or adds and returns a new one.
        /// </summary>
        public async Task<Blob> GetOrAddBlobAsync(string filename)
            => await this.FindAsync<Blob>(filename).NoSync() ??
                await this.AddAsync(new Blob { Name = filename }).NoSync();

        /// <summary>
        /// Every model gets an AnyModel child synthesized; the constructor flags that synthesis is
        /// needed.
        /// </summary>
        protected override Task OnSynthesizeChildrenAsync() => AddAsync(new AnyModel());

        protected internal override async Task OnReadAsync()
        {
            // The assignment is part of the test: IsCaching records IsUnderTypes and picks the
            // branch.
            if (IsCaching = IsUnderTypes)
            {
                // When the types store has no Reference type, the model gets an empty reference
                // array instead of running a typed query.
                var referenceType = await Transaction!.Types.FindAsync<StorableType>(typeof(Reference).FullName!).NoSync();
                references = referenceType is not null
                        ? (await FindItemsAsync<Reference>(itemTypes: new[] { referenceType }).NoSync()).ToArray()
                        : Array.Empty<Reference>();
                // Splices this model into the ring after another caching model read in the same
                // transaction; the right side is evaluated first. Trace: A alone points to itself;
                // reading B sets B.Sibling = A and A.Sibling = B; reading C after A gives A→C→B→A.
                var sibling = Transaction!.Reads.Values.OfType<Model>()
                    .FirstOrDefault(m => m != this && m.IsCaching);
                if (sibling is not null)
                    (Sibling, sibling.Sibling) = (sibling.Sibling ?? sibling, this);
                else if (Sibling is null)
                    Sibling = this;
                // Each reference is resolved against the container's models of its name before
                // ReferencedModels is used below.
                foreach (var reference in references)
                    reference.Resolve(await Container.FindItemsAsync<Model>(reference.Name).NoSync());
                // Preloads the items of every referenced model so later cached lookups find them.
                foreach (var m in ReferencedModels)
                    await m.FindItemsAsync().NoSync();
                await SynthesizeChildrenLazilyAsync().NoSync();
                await FindItemsAsync().NoSync(); // load everything into the read cache
            }
            else
            {
                // Outside the types area only the synthesized children are ensured; nothing is
                // preloaded.
                await SynthesizeChildrenLazilyAsync().NoSync();
            }
        }

        /// <summary>
        /// Profiles and ProfileCaptions are '|'-separated and matched by position: "admin|user"
        /// with "Admin|User" adds ":Shop-admin" captioned "Admin". Without captions the profile
        /// name is the caption; with no Profiles an empty array is returned.
        /// </summary>
        public async Task<Profile[]> AddProfilesAsync()
        {
            List<Profile>? profiles = null;
            if (Profiles is not null)
            {
                var captions = ProfileCaptions?.Split('|');
                int c = 0;
                foreach (var profileName in Profiles.Split('|'))
                {
                    var name = $"{FullName}{ProfileDelimiter}{profileName}";
                    var caption = captions?[c++] ?? profileName;
                    (profiles ??= new ()).Add(await Profile.AddAsync(name, caption, this).NoSync());
                }
            }
            return profiles?.ToArray() ?? Array.Empty<Profile>();
        }

        public async Task<Profile[]> AddEntityProfilesAsync()
        {
            List<Profile>? profiles = null;
            // Only non-abstract entities marked IsProfile become profiles, named by the entity's
            // FullName and captioned by its Caption.
            var entities = await FindItemsAsync<EntityModel>(depth: 0).NoSync();
            foreach (var entity in entities)
                if (!entity.IsAbstract && entity.IsProfile)
                    (profiles ??= new()).Add(await Profile.AddAsync(entity.FullName, entity.Caption!, entity).NoSync());
            return profiles?.ToArray() ?? Array.Empty<Profile>();
        }

        protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
        {
            await base.OnCollectIssuesAsync(issues).NoSync();
            // A whitespace origin is accepted; any other origin must pass IsValidWebFolder.
            if (!string.IsNullOrWhiteSpace(Origin) && !Origin.IsValidWebFolder())
                issues.Err($"Must be a folder on the web (without the protocol prefix). '{Origin}' is not.", this, "origin");
            // Counts must match: captions "a|b" with Profiles null compares 2 with 0 and reports
            // an error.
            if (this.ProfileCaptions is string captionString &&
                captionString.Split('|').Length != (Profiles?.Split("|").Length ?? 0))
            {
                issues.Err($"Mismatch between number of profiles and profile captions.", this, "profilecaptions");
            }
            // Starts the reference walk with an empty path set.
            await VisitReferencesRecursivelyAsync(issues, new()).NoSync();
        }

        /// <summary>
        /// Returns false at the first cycle, which also stops the caller. Each recursive call gets
        /// a copy of the path set, so with A→B, A→C, B→D and C→D, D is reached twice without being
        /// reported as circular. Any exception inside the try, including from the recursive visit,
        /// is reported as an unresolved reference.
        /// </summary>
        private async Task<bool> VisitReferencesRecursivelyAsync(ICollection<Issue> issues, HashSet<string> modelNames)
        {
            var unversionedName = UnversionedName;
            if (modelNames.Contains(unversionedName))
            {
                issues.Err($"Circular model reference involving {string.Join(", ", modelNames)}", this);
                return false;
            }
            modelNames.Add(unversionedName);
            bool allResolved = true;
            foreach (Reference reference in await FindItemsAsync<Reference>().NoSync())
            {
                try
                {
                    reference.Resolve(await Container.GetChildrenAsync<Model>().NoSync());
                    if (!await reference.ResolvedTarget.VisitReferencesRecursivelyAsync(issues, modelNames.ToHashSet()).NoSync())
                        return false;
                }
                catch
                {
                    allResolved = false;
                    issues.Err($"Cannot resolve 'reference {reference.Identity}'. {await GetCandidatesReasonAsync().NoSync()}.", this);
                }

                // Narrows the explanation step by step: no models at all, none with the
                // reference's name, several with that name, or exactly one that still does not
                // match.
                async Task<string> GetCandidatesReasonAsync()
                {
                    var models = await Container.GetChildrenAsync<Model>().NoSync();
                    if (!models.Any())
                        return "No candidate models";
                    models = models.Where(c => c.Name == reference.Name);
                    if (!models.Any())
                        return $"No candidate models named '{reference.Name}'";
                    if (models.Count() > 1)
                        return $"No match among [ {string.Join(", ", models.Select(c => $"'{c.GetClassifier()} {c.Identity}'"))} ]";
                    return $"'{models.First().GetClassifier()} {models.First().Identity}' does not match";
                }
            }
            return allResolved;
        }

        public async Task<M?> InstallAsync<M>(Transaction destination, Issue.Levels acceptedIssueLevel = Issue.Levels.None)
            where M : Model
        {
            // The admin profile is asserted before any issues are collected.
            destination.AssertAdminProfile();
            // Only issues above acceptedIssueLevel block installation; a single issue and several
            // issues get differently worded messages.
            var issues = (await Issue.CollectIssuesRecursivelyAsync(this).NoSync()).Where(i => i.Level > acceptedIssueLevel).ToArray();
            if (issues.Length == 1)
                throw new InvalidOperationException(
                    $"Cannot install {this} because of this issue:{Environment.NewLine}  {issues.First()}");
            else if (issues.Length > 1)
                throw new InvalidOperationException(
                    $"Cannot install {this} because of these issues:{Environment.NewLine}  {string.Join(Environment.NewLine + "  ", issues)}");
            var existingModels = (await destination.Types.GetChildrenAsync<Model>().NoSync()).ToArray();
            // The clash test uses the unversioned name, so any installed version of this model
            // blocks installation.
            var existingModelsOfSameName =
                existingModels.Where(m => m.UnversionedName == this.UnversionedName).ToArray();
            if (existingModelsOfSameName.Any())
                throw new InvalidOperationException($"'{this}' cannot be installed, because '{destination.Connection.MonikerId}' already contains " +
                    $"a model named '{this.UnversionedName}', namely {string.Join(", ", existingModelsOfSameName.Select(m => m.Identity))}.");
            var unresolvable = new List<Reference>();
            // References must resolve against models already in the destination's types, not
            // against this model's own siblings.
            foreach (var r in await FindItemsAsync<Reference>().NoSync())
                if (r.TryResolve(existingModels) is null)
                    unresolvable.Add(r);
            if (unresolvable.Any())
                throw new InvalidOperationException(
                    $"Cannot resolve these references from {this} at {destination}: {Serializer.Serialize(unresolvable)}");
            // The second argument tells CloneTreeAsync whether this model sits outside its own
            // transaction's types.
            return (M?)await CloneTreeAsync(destination.Types, Parent != Transaction!.Types).NoSync();
        }

        protected internal override async Task OnAddedAsync(Item? clonedFrom)
        {
            await base.OnAddedAsync(clonedFrom).NoSync();
            // Added models synthesize their children just as read models do.
            await SynthesizeChildrenLazilyAsync().NoSync();
        }

        /// <summary>
        /// Full names of referenced models, found by blocking on the async lookup; used for change
        /// comparison, change application and text output.
        /// </summary>
        private IEnumerable<string> ReferenceTexts => this.FindReferencedModelsAsync().Await().Select(m => m.FullName);

        /// <summary>
        /// Compares backing fields rather than properties, so an unset Version differs from an
        /// explicit "0.1.0-defaulted"; references are compared as ordered name sequences.
        /// </summary>
        public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
        {
            foreach (var change in base.ComputeChanges(newMel))
                yield return change;
            var newModel = (Model)newMel;
            if (og != newModel.og)
                yield return Modification.CreatePropertyChange(Keywords.properties.origin, og, newModel.og);
            if (v != newModel.v)
                yield return Modification.CreatePropertyChange(Keywords.properties.version, v, newModel.v);
            var before = ReferenceTexts;
            var after = newModel.ReferenceTexts;
            if (!before.SequenceEqual(after))
                yield return Modification.CreatePropertyChange(Keywords.properties.references, before, after);
            if (this.ps != newModel.ps)
                yield return Modification.CreatePropertyChange(Keywords.properties.profiles, this.ps, newModel.ps);
            if (this.pcs != newModel.pcs)
                yield return Modification.CreatePropertyChange(Keywords.properties.profilecaptions, this.pcs, newModel.pcs);
        }

        /// <summary>
        /// Returns false when the modification has no references change. Otherwise the current
        /// texts must equal the change's Before, then every reference is deleted and one is parsed
        /// and added per After text.
        /// </summary>
        private bool ApplyReferences(Modification modification)
        {
            if (!modification.Changes.TryGetElement<object, Modification.Change>(Keywords.properties.references, c => c.Target, out var change))
                return false;
            if (!ReferenceTexts.SequenceEqual((IEnumerable<string>)change.Before!))
                throw new ArgumentException($"Cannot apply change to {Keywords.properties.references}, because the value, '{this.ReferenceTexts}', " +
                    $"are not '{change.Before}' as expected.");
            foreach (var r in References.ToArray())
                r.DeleteAsync().Await();
            foreach (var text in (IEnumerable<string>)change.After!)
                AddAsync(Reference.Parse(text)).Await();
            return true;
        }

        public override bool ApplyChanges(Modification modification)
        {
            // The non-short-circuiting | runs every Apply even after one returns true; the result
            // is true when any of them applied a change.
            return base.ApplyChanges(modification)
                | modification.Apply(Keywords.properties.origin, ref og)
                | modification.Apply(Keywords.properties.version, ref v)
                | ApplyReferences(modification)
                | modification.Apply(Keywords.properties.profiles, ref ps)
                | modification.Apply(Keywords.properties.profilecaptions, ref pcs);
        }

        public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
        {
            // Writes the raw fields, so an unset origin or version is written as its null field
            // value rather than the defaulted property.
            return base.AppendProperties(sb, indentation)
                .AppendProperty(indentation, Keywords.properties.origin, og)
                .AppendProperty(indentation, Keywords.properties.version, v)
                .AppendMultilineProperty(indentation, Keywords.properties.references, ReferenceTexts)
                .AppendMultilineProperty(indentation, Keywords.properties.profiles, ps)
                .AppendMultilineProperty(indentation, Keywords.properties.profilecaptions, pcs);
        }
    }
}
