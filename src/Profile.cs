/*
 * Defines a named profile with a caption, a description and a link to the item that introduced it.
 * AddAsync builds one and adds it through that item's transaction security, with the caption
 * defaulting to the name.
 */
using System.Threading.Tasks;

namespace Valsadex;

public sealed class Profile : NamedItem
{
	public const string Any = "*";
	public const string Admin = "$";
	public const string Invitee = "+";

	public string Caption;
	public Link IntroducedBy;
	[Interactivity(Importance.@default)] public string Description;

	public static Task<Profile> AddAsync(string name, string caption, Item introducedBy)
	{
		var p = new Profile
				{
					Name = name,
					Caption = caption ?? name,
					IntroducedBy = Link.To(introducedBy)
				};
		return introducedBy.Transaction.Security.AddAsync(p);
	}
}
