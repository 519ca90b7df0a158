/*
 * Brings stored instance data in line with a model patch. One handler runs per modification kind,
 * and each walks the instances of the changed entity model and its derived complex types in every
 * affected deployment. Along the way it moves, renames, creates or deletes values, entities and
 * collections, and adds or deletes the security profiles tied to entity models. Each handler notes
 * the issue count on entry and, if issues were added, drops its modification from the no-op set
 * filled in the constructor. OnPatchAppliedAsync reports whatever is left in that set.
 */
using Valsadex.Modeling;
using Valsadex.NonAsyncApi;
using static Valsadex.Serializer;
using static Valsadex.Keywords;
using static Valsadex.Patch;
using static Valsadex.Serializer.InvalidValueCapturer;

namespace Valsadex
{
    public class InstanceDataPatcher : InvalidValueCapturer, IInstanceDataHandler
    {
        /// <summary>
        /// Starts with every modification of the patch. Handlers remove the ones that produced an
        /// issue, so what remains is reported as unpatched.
        /// </summary>
        private readonly ICollection<Modification> noOpModifications;
        private readonly ICollection<Issue> issues;

        public InstanceDataPatcher(Patch patch, ICollection<Issue> issues)
        {
            this.issues = issues;
            // Resolves each affected site model to its deployment in the patch transaction by
            // unversioned name, blocking on the async lookup. Being a set, two models naming the
            // same deployment yield one entry.
            Deployments = new HashSet<Deployment>(patch.GetAffectedSiteModelsAsync().Await().Select(d => patch.Transaction.FindDeployment(d.UnversionedName)));
            noOpModifications = new HashSet<Modification>(patch.FindItems<Modification>());
        }

        public IReadOnlyCollection<Deployment> Deployments { get; }

        /// <summary>
        /// Adds a profile for a concrete profile entity model, then recurses into all nested entity
        /// models. An abstract model gets no profile, but its nested models are still visited.
        /// </summary>
        private async Task AddProfilesIntroducedByAsync(EntityModel entity)
        {
            if (!entity.IsAbstract && entity.IsProfile)
            {
                var profile = await Profile.AddAsync(entity.FullName, entity.Caption, entity);
                issues.Inform($"added {profile}.", entity.Transaction.Security);
            }

            var nestedModels = await entity.GetAllNestedAsync();
            foreach (var nested in nestedModels)
                if (nested is EntityModel nestedEntity)
                    await AddProfilesIntroducedByAsync(nestedEntity);
        }

        /// <summary>
        /// Deletes security profiles whose IntroducedBy links to the item when it is an entity
        /// model or model, then repeats for each child item. Any non-null profileNames stops that
        /// recursion, so only the item itself is handled.
        /// </summary>
        private async Task KillProfilesIntroducedByAsync(Item item, string? profileNames = null)
        {
            if (item is EntityModel || item is Model)
            {
                var profiles = await item.Transaction.Security.FindItemsAsync<Profile>(".*");
                foreach (var oldProfile in profiles.Where(p => p.IntroducedBy.LinksTo(item)))
                {
                    await oldProfile.DeleteAsync();
                    issues.Inform($"deleted profile {oldProfile}.", item.Transaction.Security);
                }
            }

            if (profileNames is not null) return;

            var children = await item.FindItemsAsync(".*");
            foreach (var child in children)
                await KillProfilesIntroducedByAsync(child);
        }

        #region modifications
        /// <summary>
        /// For a newly added entity model, adds its profiles and, when its parent is an entity
        /// model, creates its collection or singleton in each existing parent instance.
        /// </summary>
        public async Task OnAddedAsync(Modification modification, IModelElement target, IModelElement child)
        {
            var issueCountBefore = issues.Count;
            if (child is EntityModel entity)
            {
                await AddProfilesIntroducedByAsync(entity);

                if (target is EntityModel parentEntity)
                    await ActivateEntityModelAsync(entity, parentEntity);
            }

            // Any issue logged above means data was touched, so the modification is no longer a
            // no-op. The same check ends every handler.
            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        public async Task OnMovedAsync(Modification modification, IModelElement target, IModelElement oldParent)
        {
            var issueCountBefore = issues.Count;

            // Profiles are dropped first and re-added at the end, so profiles tied to the old
            // position do not survive the move.
            await KillProfilesIntroducedByAsync((Item)target);

            // Instance data moves only when the entity model went from one entity model to
            // another. Otherwise, only its profiles are rebuilt.
            if (target is EntityModel entity && oldParent is EntityModel oldParentEntity && entity.Parent is EntityModel newParentEntity)
            {
                // Both sides include derived complexes, so subtypes of the old parent also give up
                // the child and subtypes of the new parent can receive it.
                var oldParentEntities = (await oldParentEntity.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();
                var newParentEntities = (await newParentEntity.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();

                foreach (var d in Deployments)
                {
                    // Materialized once per deployment because GetNewParent scans it for every old
                    // parent.
                    var newParentCandidates = (await d.FindItemsAsync(".*", uint.MaxValue, newParentEntities)).ToArray();
                    var oldParents = await d.FindItemsAsync(".*", uint.MaxValue, oldParentEntities);

                    foreach (var oldP in oldParents)
                    {
                        // With no matching new parent, the child stays where it is and nothing is
                        // logged for it.
                        var newParent = GetNewParent(oldP);

                        if (newParent is not null)
                        {
                            // A multiple entity lives in a collection named by CollectionName, and
                            // a single one lives under its own Name. The whole item is moved.
                            var toMove = await oldP.GetAsync(entity.IsMultiple ? entity.CollectionName : entity.Name);
                            await toMove.MoveToAsync(newParent);

                            // IsAsRead items are saved explicitly after a change. The same check
                            // follows every data edit below.
                            if (toMove.IsAsRead) await toMove.UpdateAsync();

                            issues.Inform($"moved from {oldP} to {newParent}.", toMove);
                        }

                        // Picks the new parent by fallback: the only candidate; else the one for
                        // which IsAnscestor holds toward oldParent; else the one oldParent holds
                        // it for; else the one sharing oldParent's nearest Entity ancestor. Each
                        // step runs only when the previous gives null.
                        Item? GetNewParent(Item oldParent)
                            => newParentCandidates.GetSingleOrDefault()
                            ?? newParentCandidates.GetSingleOrDefault(d => d.IsAnscestor(uint.MaxValue, oldParent))
                            ?? newParentCandidates.GetSingleOrDefault(d => oldParent.IsAnscestor(uint.MaxValue, d))
                            ?? newParentCandidates.GetSingleOrDefault(d => oldParent.FindAncestor<Entity>() == d.FindAncestor<Entity>());
                    }
                }

                await AddProfilesIntroducedByAsync(entity);
            }
            else if (target is EntityModel movedEntity) await AddProfilesIntroducedByAsync(movedEntity);

            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        public async Task OnRenamedAsync(Modification modification, IModelElement target, string oldName)
        {
            var issueCountBefore = issues.Count;

            // Profiles are deleted for any renamed item and re-added below only when it is an
            // entity model.
            await KillProfilesIntroducedByAsync((Item)target);

            // Only a field rename moves data, from the old key to the new one, in every instance
            // of the model and its derived types.
            if (target is Field field && field.Parent is EntityModel entityModel)
            {
                var entityTypes = (await entityModel.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();
                foreach (var d in Deployments)
                {
                    var entities = await d.FindItemsAsync<Entity>(".*", uint.MaxValue, entityTypes);
                    foreach (var entity in entities)
                    {
                        // A value that failed to load was captured under the old member name. It
                        // is deserialized into the new name and removed from the captures, so it
                        // is not handled twice.
                        if (Captures.TryGetValue(entity, out var invalids) && invalids.GetSingleOrDefault(v => v.MemberName == oldName) is { MemberName: not null } invalid)
                        {
                            issues.Inform($"renamed to {field.Name} (='{invalid.Value}')", entity, oldName);
                            entity.DeserializeValue(field.Name, invalid.Value);
                            invalids.Remove(invalid);

                            if (entity.IsAsRead) await entity.UpdateAsync();
                        }
                        else if (entity.Values.TryGetValue(oldName, out var value))
                        {
                            // Otherwise, the stored value moves key to key. Instances holding no
                            // value are left alone and log nothing.
                            issues.Inform($"renamed to {field.Name} (='{value}')", entity, oldName);
                            entity.Values.Remove(oldName);
                            entity.SetValue(field.Name, value);

                            if (entity.IsAsRead) await entity.UpdateAsync();
                        }
                    }
                }
            }

            if (target is EntityModel renamedEntity) await AddProfilesIntroducedByAsync(renamedEntity);

            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        /// <summary>
        /// Logs nothing, so a Replace modification is always listed as unpatched by
        /// OnPatchAppliedAsync.
        /// </summary>
        public Task OnReplacedAsync(Modification modification, IModelElement target, IModelElement oldItem)
            => Task.CompletedTask; //no data patching for Replace instruction

        public async Task OnChangedAsync(Modification modification, IModelElement target)
        {
            var issueCountBefore = issues.Count;

            // Only the first change of the expression property counts, and only when its new value
            // is a non-blank string.
            var newExpression = modification.Changes.FirstOrDefault(c => c.Target is properties p && p == properties.expression).After as string;
            if (!string.IsNullOrWhiteSpace(newExpression) && target is Field field && field.Parent is EntityModel entityModel)
            {
                var entityTypes = (await entityModel.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();
                foreach (var d in Deployments)
                {
                    var entities = await d.FindItemsAsync<Entity>(".*", uint.MaxValue, entityTypes);
                    foreach (var entity in entities)
                        if (entity.Values.Remove(field.Name))
                        {
                            issues.Inform("value replaced by expression: '" + newExpression + "'", entity, field.Name);

                            if (entity.IsAsRead) await entity.UpdateAsync();
                        }
                }
            }

            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        public async Task OnDeletedAsync(Modification modification, IModelElement target)
        {
            var issueCountBefore = issues.Count;

            await KillProfilesIntroducedByAsync((Item)target);

            // A deleted field's value is removed from every instance, whether it was loaded or
            // only captured as invalid.
            if (target is Field field && field.Parent is EntityModel entityModel)
            {
                var entityTypes = (await entityModel.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();
                foreach (var d in Deployments)
                {
                    var entities = await d.FindItemsAsync<Entity>(".*", uint.MaxValue, entityTypes);
                    foreach (var entity in entities)
                    {
                        if (Captures.TryGetValue(entity, out var invalids) && invalids.GetSingleOrDefault(v => v.MemberName == field.Name) is { MemberName: not null } invalid)
                        {
                            issues.Inform($"deleted (='{invalid.Value}')", entity, field.Name);
                            invalids.Remove(invalid);

                            if (entity.IsAsRead) await entity.UpdateAsync();
                        }
                        else if (entity.Values.TryGetValue(field.Name, out var value))
                        {
                            issues.Inform($"deleted (='{value}')", entity, field.Name);
                            entity.Values.Remove(field.Name);

                            if (entity.IsAsRead) await entity.UpdateAsync();
                        }
                    }
                }
            }

            // Tested before the general entity model branch: every instance of an area model and
            // its derived types is deleted directly. Other entity models go through
            // DeleteEntitiesAsync, which works from the parent model's instances.
            if (target is AreaModel areaModel)
            {
                var entities = await FindEntitiesAsync(areaModel);
                foreach (var e in entities)
                {
                    issues.Inform("Deleting", e);
                    await e.DeleteAsync();
                }
            }
            else if (target is EntityModel deletedEntity)
            {
                await DeleteEntitiesAsync(deletedEntity);
            }

            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        /// <summary>
        /// Handles property and modifier changes one by one. Any change not handled falls through
        /// to a warning, which also counts as an issue, so such a modification is not reported as a
        /// no-op.
        /// </summary>
        public async Task OnModificationAppliedAsync(Modification modification, IModelElement target)
        {
            var issueCountBefore = issues.Count;

            foreach (var c in modification.Changes)
            {
                switch (c.Target)
                {
                    // A serializer or table name change rebuilds the target's own profiles without
                    // recursing into children. The cast requires the target to be a Model.
                    case properties.serializer:
                    case properties.tablename:
                        await KillProfilesIntroducedByAsync((Item)target, (string)c.Before);

                        await ((Model)target).AddProfilesAsync();
                        continue;
                    // Presentation and documentation properties leave instance data unchanged and
                    // raise no warning.
                    case properties.caption:
                    case properties.description:
                    case properties.help:
                    case properties.hint:
                    case properties.icon:
                    case properties.format:
                    case properties.label:
                    case properties.placeholder:
                    case properties.tooltip:
                    case properties.group:
                    case properties.order:
                    case properties.width:
                    case properties.height:
                    case properties.color:
                    case properties.expression:
                    case properties.style:
                    case properties.unit:
                    case properties.culture:
                    case properties.sortorder:
                    case properties.comment:
                    case properties.category:
                    case properties.alias:
                    case properties.summary:
                    case properties.example:
                    case properties.documentation:
                        continue;
                    case modifiers modifier:
                        // A missing After value counts as the modifier being cleared.
                        var isSet = (bool)(c.After ?? false);
                        switch (modifier)
                        {
                            case modifiers.@abstract:
                                if (target is EntityModel targetEntity)
                                {
                                    // Making an entity model abstract deletes its instances.
                                    // Making it concrete again creates them in each instance of
                                    // its parent model.
                                    if (isSet)
                                        await DeleteEntitiesAsync(targetEntity);
                                    else
                                        await ActivateEntityModelAsync(targetEntity, targetEntity.ParentModel!);

                                    continue;
                                }
                                // The abstract modifier on anything but an entity model, and every
                                // other modifier, reaches the warning.
                                break;
                        }
                        break;
                }

                issues.Warn($"Change '{c}' not patched for", modification);
            }

            if (issueCountBefore < issues.Count) noOpModifications.Remove(modification);
        }

        /// <summary>
        /// Creates what an added or newly concrete entity model needs in each instance of the
        /// parent model and its derived types: an empty named collection when multiple, else one
        /// singleton. Abstract models get nothing.
        /// </summary>
        private async Task ActivateEntityModelAsync(EntityModel entity, EntityModel parentEntity)
        {
            if (entity.IsAbstract) return;

            var parents = await FindEntitiesAsync(parentEntity);
            foreach (var parent in parents)
                if (entity.IsMultiple)
                {
                    // A parent whose model is exactly EntityModel gets a ChildCollection. A parent
                    // whose model is a subclass of EntityModel gets a Collection.
                    Item collection = parent.EntityModel.GetType() != typeof(EntityModel) ? new Collection() { Name = entity.CollectionName } : new ChildCollection() { Name = entity.CollectionName };

                    await parent.AddAsync(collection);
                    issues.Inform($"added {collection}.", parent);
                }
                else
                {
                    var singleton = Entity.New(entity);
                    await parent.AddAsync<Entity>(singleton);
                    // Initialized only after it is attached to its parent.
                    await singleton.InitializeAsync();

                    issues.Inform($"added {singleton}.", parent);
                }
        }

        /// <summary>
        /// Gathers instances of the model and every derived complex across all deployments into one
        /// list. The list is empty when none exist.
        /// </summary>
        private async Task<IEnumerable<Entity>> FindEntitiesAsync(EntityModel entityModel)
        {
            var entities = new List<Entity>();
            var entityTypes = (await entityModel.FindSelfAndAllDerivedComplexesAsync()).Cast<StorableType>().ToArray();
            foreach (var d in Deployments)
                foreach (var e in await d.FindItemsAsync<Entity>(".*", uint.MaxValue, entityTypes))
                    entities.Add(e);
            return entities;
        }

        /// <summary>
        /// Removes instances of an entity model from each instance of its parent model. A model
        /// without a parent model is skipped.
        /// </summary>
        private async Task DeleteEntitiesAsync(EntityModel entityModel)
        {
            if (entityModel.ParentModel is null) return;

            var entities = await FindEntitiesAsync(entityModel.ParentModel);
            foreach (var e in entities)
            {
                // When the parent holds a collection under CollectionName, the whole collection is
                // deleted at once.
                if (await e.FindAsync<Item>(entityModel.CollectionName) is IEntityCollection collection)
                {
                    issues.Inform($"Deleting collection '{entityModel.CollectionName}'", e);
                    await ((Item)collection).DeleteAsync();
                }
                else
                {
                    // Otherwise, child entities whose model is or inherits from the deleted model
                    // are removed. Reassigning entities does not affect the outer loop, which
                    // keeps its own enumerator.
                    entities = await e.FindItemsAsync<Entity>(".*");
                    // The filter blocks on each inheritance check and is turned into an array
                    // before deleting, so deletions do not alter the sequence being enumerated.
                    foreach (var childEntity in entities.Where(entity => entity.EntityModel.IsOrInheritsAsync(entityModel).Await()).ToArray())
                    {
                        issues.Inform("Deleting", childEntity);
                        await childEntity.DeleteAsync();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reports every modification still marked as no-op by name in one message.
        /// </summary>
        public Task OnPatchAppliedAsync(Patch patch)
        {
            if (noOpModifications.Any())
                issues.Inform($"No data patching done for the modification(s) {string.Join(", ", noOpModifications.Select(m => m.Name))}.", patch);

            return Task.CompletedTask;
        }
    }
}
