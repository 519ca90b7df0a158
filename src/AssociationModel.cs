namespace Valsadex;

/// <summary>The model of an association (classifier <c>association</c>): an entity that relates entities through its ends
/// (<see cref="EndField"/>). An association instance is identified by the entities at its ends.</summary>
public class AssociationModel : EntityModel
{
	/// <summary>All ends, including inherited ones.</summary>
	public IEnumerable<EndField> AllEnds => AllMembers.OfType<EndField>();

	/// <summary>The ends that own the association: deleting the entity at such an end deletes the association.</summary>
	public IEnumerable<EndField> OwningEnds => AllEnds.Where(e => e.IsOwning);

	/// <summary>The multiplicity with which associations arrive at <paramref name="end"/>: the combination of the other ends'.</summary>
	public Multiplicity IncomingMultiplicity(EndField end) => AllEnds.Where(e => e != end).Select(e => e.Multiplicity).Combine();

	public override bool IdentifiesByHandle => false;

	protected override bool IsValidBase(ComplexModel @base) => @base is AssociationModel;
}
