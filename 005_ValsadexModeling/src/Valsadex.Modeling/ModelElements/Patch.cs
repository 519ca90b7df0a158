namespace Valsadex;
using static Valsadex.Serializer;
using Valsadex.Modeling;

public sealed partial class Patch : Model
{
	public override string ToString() => $"{Keywords.classifiers.patch} {Name}";

	public async Task<IEnumerable<SiteModel>> GetAffectedSiteModelsAsync()
	{
		var sites = new HashSet<SiteModel>(); // no duplicates, please

		async Task mr(Model model) // mutual recursion
		{
			foreach(var m in await model.FindReferringModelsAsync().NoSync())
			{
				if(m is SiteModel site) sites.Add(site);
				if(m is not Patch) await mr(m).NoSync(); // There will be no circular dependency issues, but there will be duplicate scans
			}
		}

		foreach(var m in await this.FindReferencedModelsAsync().NoSync())
		{
			if(m is SiteModel site) sites.Add(site);
			if(m is not Patch) await mr(m).NoSync(); // A patch would refer to the entire assembly, that includes the patch itself, there will be no circular dependency issues, but there will be duplicate scans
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
						var diff2 = await DiffAsync(del, add).NoSync();
						if(!diff2.IsEmpty && diff2.Entries <= entryThreshold)
							if(match is null || diff2.IsCloserThan(diff))
								(diff, match) = (diff2, add);
					}
					if(match is not null)
					{
						var mod = new Modification{Name = del.Name + "_move"};
						var matchpa = ((Item)match).Parent;
						if(matchpa is EntityModel type) 
							mod.MoveToReference = type.FullName; 
						else 
							mod.MoveToReference = ((Model)matchpa).FullName;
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
		if(oldMel.GetExtent() != newMel.GetExtent()) return Diff.Empty;
		if(oldMel.GetType() != newMel.GetType()) return Diff.Empty;
		if(oldMel is Field ofield && newMel is Field nfield && ofield.SubType != nfield.SubType) return Diff.Empty; // changing a field's type is catastrophic if the new type does not derive from the old one

		var result = new Diff{Mod = new Modification{Target = oldMel}};

		var (oldItem, newItem) = ((Item)oldMel, (Item)newMel);
		if(oldMel.Name != newMel.Name) (result.Mod.Name, result.Mod.RenameTo) = (oldMel.Name+"_rename", newMel.Name);
		var changes = oldMel.ComputeChanges(newMel).ToList();
		if(changes.Any()) result.Mod.Changes = changes;
		result.Mod.Name ??= oldMel.Name + "_modification";
		result.CreateLists();

		var oldChildren = (from i in await oldItem.FindItemsAsync(".*",Strategy.Deep).NoSync()
							where !i.IsSynthesized && i is IModelElement select (IModelElement)i).ToList();
		var taken = new List<IModelElement>();
		var dels = new List<IModelElement>();
		var adds = new List<IModelElement>();

		foreach(var oldChild in oldChildren)
		{
			var diff = Diff.Empty; 
			IModelElement take = null;
			var itemId = ((Item)((Item)oldChild).ItemType).Identity;
			var sameTypeTypeElement = await newItem.Transaction.Types.FindAsync<StorableType>(itemId).NoSync();
			if(sameTypeTypeElement is not null)
			{
				var newChildren = await newItem.FindItemsAsync(".*", Strategy.Deep, sameTypeTypeElement).NoSync();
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
						var diff2 = await DiffAsync(oldChild,newChild).NoSync();
						if(!diff2.IsEmpty && diff2.Entries <= oldChildren.Count / 3) // 3 is a magic number
							if(take is null || diff2.IsCloserThan(diff))
								(diff, take) = (diff2, newChild);
					}
				}
			}
			if(take is null) dels.Add(oldChild);
			else {taken.Add(take); result.Append(diff);}
			take = null;
		}

		foreach(var add in (from i in await newItem.FindItemsAsync(".*",Strategy.Deep).NoSync()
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
