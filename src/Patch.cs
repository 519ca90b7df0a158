namespace Valsadex;
using static Valsadex.Serializer;
using Valsadex.Modeling;

public sealed class Patch : Model
{
	public override string ToString() => $"{Keywords.classifiers.patch} {Name}";

	/// <summary>Computes the patch that turns <paramref name="existingVersion"/> (deployed) into <paramref name="newVersion"/>
	/// (parsed), or <c>null</c> if they do not differ.</summary>
	/// <remarks>The patch is added beside <paramref name="existingVersion"/> (in its transaction), references it, and holds one
	/// <see cref="Modification"/> per changed, renamed, moved, added, replaced or deleted element; apply it with
	/// <see cref="ApplyAsync"/>.</remarks>
	/// <exception cref="InvalidOperationException">The models are of different kinds.</exception>
	public static async Task<Patch> ComputePatchAsync(Model existingVersion, Model newVersion)
	{
		var diff = await DiffAsync(existingVersion, newVersion).NoSync();
		if (diff.IsEmpty)
			throw new InvalidOperationException($"Cannot patch {existingVersion} into {newVersion}: they are different kinds of model.");
		if (diff.IsVoid)
			return null;

		var patch = await existingVersion.Container.AddAsync(new Patch
		{
			Origin = existingVersion.Origin,
			Name = existingVersion.Name + "_patch",
			Version = newVersion.Version,
		}).NoSync();
		await patch.AddAsync(existingVersion.CreateReference()).NoSync();

		var names = new HashSet<string>();
		string unique(string name)
		{
			var result = name;
			for (var i = 2; !names.Add(result); i++)
				result = name + "_" + i;
			return result;
		}
		string parentName(IModelElement mel) => ((IModelElement)((Item)mel).Parent).FullName;
		async Task<Modification> addAsync(Modification modification, IModelElement child = null)
		{
			modification.Name = unique(modification.Name);
			modification = await patch.AddAsync(modification).NoSync();
			if (child is not null)
				await ((Item)child).CloneTreeAsync(modification).NoSync();
			return modification;
		}

		if (!diff.Mod.IsVoid)
			await addAsync(diff.Mod).NoSync();
		foreach (var mod in diff.ChildMods)
			await addAsync(mod).NoSync();
		foreach (var add in diff.Adds)
			await addAsync(new Modification { Name = add.Name + "_add", TargetReference = parentName(add) }, add).NoSync();
		foreach (var rep in diff.Reps)
			await addAsync(new Modification { Name = rep.Name + "_replace", TargetReference = parentName(rep), Replace = rep.Name }, rep).NoSync();
		foreach (var del in diff.Dels)
			await addAsync(new Modification { Name = del.Name + "_delete", Target = del, IsDeletion = true }).NoSync();
		return patch;
	}

	public async Task<IEnumerable<SiteModel>> GetAffectedSiteModelsAsync()
	{
		var sites = new HashSet<SiteModel>(); // no duplicates, please

		async Task addReferringSitesAsync(Model model) // mutual recursion
		{
			foreach(var m in await model.FindReferringModelsAsync().NoSync())
			{
				if(m is SiteModel site) sites.Add(site);
				if(m is not Patch) await addReferringSitesAsync(m).NoSync(); // There will be no circular dependency issues, but there will be duplicate scans
			}
		}

		foreach(var m in await this.FindReferencedModelsAsync().NoSync())
		{
			if(m is SiteModel site) sites.Add(site);
			if(m is not Patch) await addReferringSitesAsync(m).NoSync(); // A patch would refer to the entire assembly, that includes the patch itself, there will be no circular dependency issues, but there will be duplicate scans
		}
		return sites;
	}

	public async Task ApplyAsync(IInstanceDataHandler handler)
	{
		var items = await this.GetChildrenAsync<Modification>().NoSync();
		foreach(var i in items)
			await i.ApplyAsync(handler).NoSync();
		await handler.OnPatchAppliedAsync(this).NoSync();
	}

	#region modellement-to-modellement comparison & diffing
	struct Diff
	{
		public static Diff Empty;
		public Modification Mod;
		public List<Modification> ChildMods;
		public List<IModelElement> Adds;
		public List<IModelElement> Dels;
		public List<IModelElement> Reps; // replacements
		public bool IsEmpty => Mod is null;
		public bool IsVoid => IsEmpty || Mod.IsVoid && Entries == 0;
		public int Changes => Mod.Changes.Count;
		public int Entries => ChildMods.Count + Adds.Count + Dels.Count +Reps.Count;

		public void CreateLists() 
			{ChildMods = new(); Adds = new(); Dels = new(); Reps = new();}
		public void Append(Diff diff)
		{
			if(!diff.Mod.IsVoid) ChildMods.Add(diff.Mod); // This is a sanity check; the replacement of a modification with an immediate parent causes a void modification to be added to its children; this sanity check makes the code resilient to future modifications that might be made to the diffing algorithm
			ChildMods.AddRange(diff.ChildMods);
			Adds.AddRange(diff.Adds);
			Dels.AddRange(diff.Dels);
			Reps.AddRange(diff.Reps);
		}

		public bool IsCloserThan(Diff candidate) =>
			Entries != candidate.Entries
			? Entries < candidate.Entries
			: Changes < candidate.Changes;

		public async Task DiscoverMovesAsync()
		{
			if(Adds.Any())
				foreach(var del in Dels.ToArray())
				{
					var entryThreshold = (await ((Item)del).FindItemsAsync(".*",Strategy.Deep).NoSync()).Count()/3;
					var diff = Patch.Diff.Empty;
					IModelElement match = null;
					foreach(var add in Adds)
					{
						var candidate = await DiffAsync(del, add).NoSync();
						if(!candidate.IsEmpty && candidate.Entries <= entryThreshold)
							if(match is null || candidate.IsCloserThan(diff))
								(diff, match) = (candidate, add);
					}
					if(match is not null)
					{
						var mod = new Modification{Name = del.Name + "_move", Target = del};
						var matchParent = ((Item)match).Parent;
						if(matchParent is EntityModel type) 
							mod.MoveToReference = type.FullName; 
						else 
							mod.MoveToReference = ((IModelElement)matchParent).FullName;
						ChildMods.Add(mod);
						Adds.Remove(match);
						Dels.Remove(del);
						if(!Adds.Any())
							break;
					}
				}
		}

		public void DiscoverReplacements(List<IModelElement> adds, List<IModelElement> dels)
		{
			if(adds.Any())
				foreach(var del in dels.ToArray())
				{
					var add = adds.FirstOrDefault(a => a.Name == del.Name);
					if(add is not null)
					{
						Reps.Add(add);
						dels.Remove(del);
						adds.Remove(add);
					}
				}
		}
	}

	static async Task<Diff> DiffAsync(IModelElement oldMel, IModelElement newMel)
	{
		if(oldMel.GetType() != newMel.GetType()) return Diff.Empty;
		if(oldMel is Field ofield && newMel is Field nfield && ofield.SubType != nfield.SubType) return Diff.Empty; // changing a field's type is catastrophic if the new type does not derive from the old one

		var result = new Diff{Mod = new Modification{Target = oldMel}};

		var (oldItem, newItem) = ((Item)oldMel, (Item)newMel);
		if(oldMel.Name != newMel.Name) (result.Mod.Name, result.Mod.RenameTo) = (oldMel.Name+"_rename", newMel.Name);
		var changes = oldMel.ComputeChanges(newMel).ToList();
		if(changes.Any()) result.Mod.Changes = changes;
		result.Mod.Name ??= oldMel.Name + "_modification";
		result.CreateLists();

		var oldChildren = (from i in await oldItem.FindItemsAsync(".*",1).NoSync()
							where !i.IsSynthesized && i is IModelElement select (IModelElement)i).ToList();
		var taken = new List<IModelElement>();
		var dels = new List<IModelElement>();
		var adds = new List<IModelElement>();

		foreach(var oldChild in oldChildren)
		{
			var diff = Diff.Empty; 
			IModelElement take = null;
			var itemId = ((Item)((Item)oldChild).ItemType).Identity;
			var newItemType = await newItem.Transaction.Types.FindAsync<StorableType>(itemId).NoSync();
			if(newItemType is not null)
			{
				var newChildren = await newItem.FindItemsAsync(".*", 1, newItemType).NoSync();
				foreach(IModelElement newChild in newChildren.Except(taken.Cast<Item>()))
				{
					if(oldChild is Field ofieldChild && newChild is Field nfieldChild && ofieldChild.SubType != nfieldChild.SubType) continue;
					if(newChild.FullName == oldChild.FullName) // typically, this would be matched on its own, below; here's an optimization
					{
						(diff, take) = (await DiffAsync(oldChild,newChild).NoSync(), newChild);
						break;
					}
					else
					{
						var candidate = await DiffAsync(oldChild,newChild).NoSync();
						if(!candidate.IsEmpty && candidate.Entries <= oldChildren.Count / 3) // 3 is a magic number
							if(take is null || candidate.IsCloserThan(diff))
								(diff, take) = (candidate, newChild);
					}
				}
			}
			if(take is null) dels.Add(oldChild);
			else {taken.Add(take); result.Append(diff);}
			take = null;
		}

		foreach(var add in (from i in await newItem.FindItemsAsync(".*",1).NoSync()
						   where !i.IsSynthesized && i is IModelElement select (IModelElement)i)
									.Cast<IModelElement>().Except(taken))
			adds.Add(add);
		
		result.DiscoverReplacements(adds, dels);
		result.Adds.AddRange(adds);
		result.Dels.AddRange(dels);
		await result.DiscoverMovesAsync().NoSync();
		return result;
	}
	#endregion

	public interface IInstanceDataHandler
	{
		Task OnRenamedAsync(Modification modification, IModelElement target, string oldName);
		Task OnMovedAsync(Modification modification, IModelElement target, IModelElement oldParent);
		Task OnReplacedAsync(Modification modification, IModelElement target, IModelElement oldItem);
		Task OnChangedAsync(Modification modification, IModelElement target);
		Task OnAddedAsync(Modification modification, IModelElement target, IModelElement child);
		Task OnDeletedAsync(Modification modification, IModelElement target);
		Task OnModificationAppliedAsync(Modification modification, IModelElement target);
		Task OnPatchAppliedAsync(Patch patch);
	}
}
