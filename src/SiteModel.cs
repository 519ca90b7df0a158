using static Valsadex.Serializer;
using System.Text;

namespace Valsadex
{
	/// <summary>A model that serves as a container for the model of the main data provider.</summary>
	public class SiteModel : Model
	{
		string ap;

		/// <summary>The first <see cref="AreaModel"/> in <see cref="Model.Areas"/> that has the specified area
		/// name.</summary>
		public AreaModel this[string area] => Areas.First(a => a.Name == area);

		/// <summary>The <see cref="EntityModel"/> in <see cref="Model.Entities"/> that has the specified full name.</summary>
		public EntityModel this[string area, string entityIdentity] => ShallowLookup<EntityModel>(FullName + '\\' + area + '\\' + entityIdentity);

		/// <summary>The name of the default admin profile.</summary>
		public string AdminProfile { get => ap; set => ap = value; }

		public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
		{
			foreach (var change in base.ComputeChanges(newMel))
			{
				yield return change;
			}
			var newSite = (SiteModel)newMel;
			if (ap != newSite.ap)
			{
				yield return Modification.CreatePropertyChange(Keywords.properties.admin, ap, newSite.ap);
			}
		}

		public override bool ApplyChanges(Modification modification) => base.ApplyChanges(modification) |
			modification.Apply(Keywords.properties.admin, ref ap);

		public override StringBuilder AppendProperties(StringBuilder sb, string indentation) => base.AppendProperties(sb, indentation).AppendProperty(indentation, Keywords.properties.admin, ap);
	}
}
