// This hack is enough to get the InitOnly properties to work, which is fine enough:
#pragma warning disable CS0649 // Field 'XYZ' is never assigned to, and will always have its default value

namespace Valsadex;

/// <summary>
/// A HierarchyConstraint (on a Type) can put a constraint on its Parent's Type.
/// Both must therefore be provided. Consider using Item(constraint, parent1, parent2, ...) for convenience.
/// </summary>
public class HierarchyConstraint
{
    /// <summary>
    /// Names an allowed child type, optionally with a nested constraint. Its text form is the
    /// typename, followed by ": " and the serialized nested constraint when there is one.
    /// </summary>
    public struct ChildConstraint : ICustomSerializable
    {
        public string Typename;
        public HierarchyConstraint Hierarchy;

        void ICustomSerializable.OnDeserialize(string serialization)
        {
            int i = serialization.IndexOf(':');

            if (i < 0)
            {
                Typename = serialization;
                return;
            }

            Typename = serialization.Substring(0, i);
            // The offset of two skips the colon and the space that ToString writes after it.
            Hierarchy = Serializer.Deserialize<HierarchyConstraint>(serialization.Substring(i + 2));
        }

        string ICustomSerializable.OnSerialize() => ToString();

        public override string ToString()
            => Hierarchy == null ? Typename : $"{Typename}: {Hierarchy}";
    }

    /// <summary>
    /// Pairs a link name with a LinkAttribute, written as "name: attribute".
    /// </summary>
    public struct LinkConstraint : ICustomSerializable
    {
        public string Linkname;
        public LinkAttribute Constraint;

        void ICustomSerializable.OnDeserialize(string serialization)
        {
            int i = serialization.IndexOf(':');

            // Unlike ChildConstraint, this needs a colon: without one, IndexOf returns -1 and
            // Substring throws.
            Linkname = serialization.Substring(0, i);
            Constraint = Serializer.Deserialize<LinkAttribute>(serialization.Substring(i + 2));
        }

        string ICustomSerializable.OnSerialize() => ToString();
        public override string ToString() => Linkname + ": " + (Serializer.Serialize(Constraint));
    }

    /// <summary>
    /// Child, Allow, Link and Scopes build the lists that Create takes, as in
    /// Create(Allow(Child("A"), Child("B")), Scopes(Link("x", attr))).
    /// </summary>
    public static HierarchyConstraint.ChildConstraint Child(string typename, HierarchyConstraint hierarchy = null)
        => new HierarchyConstraint.ChildConstraint { Typename = typename, Hierarchy = hierarchy };

    public static List<HierarchyConstraint.ChildConstraint> Allow(params ChildConstraint[] children)
        => children.ToList();

    public static HierarchyConstraint.LinkConstraint Link(string linkname, LinkAttribute constraint)
        => new HierarchyConstraint.LinkConstraint { Linkname = linkname, Constraint = constraint };

    public static List<HierarchyConstraint.LinkConstraint> Scopes(params LinkConstraint[] constraints)
        => constraints.ToList();

    public static HierarchyConstraint Create(List<HierarchyConstraint.ChildConstraint> children, List<HierarchyConstraint.LinkConstraint> links = null)
        => new HierarchyConstraint { Children = children, Links = links };

    public override string ToString() => Serializer.Serialize(this);

    /// <summary>
    /// Merges another constraint into this one, adding only the children and links whose name is
    /// not yet present, so existing entries win on duplicates. When this side's list is null it
    /// takes the other's list object itself, so later additions to either list are seen by both.
    /// </summary>
    public void Include(HierarchyConstraint other)
    {
        if (other.Children != null)
        {
            if (Children != null)
            {
                foreach (HierarchyConstraint.ChildConstraint cc in other.Children)
                    if (!Children.Any(c => c.Typename == cc.Typename))
                        Children.Add(cc);
            }
            else
                Children = other.Children;
        }

        if (other.Links != null)
        {
            if (Links != null)
            {
                foreach (HierarchyConstraint.LinkConstraint lc in other.Links)
                    if (!Links.Any(l => l.Linkname == lc.Linkname))
                        Links.Add(lc);
            }
            else
                Links = other.Links;
        }
    }

    /// <summary>
    /// Either list may be null, which Create allows and Include checks for.
    /// </summary>
    public List<HierarchyConstraint.ChildConstraint> Children;
    public List<HierarchyConstraint.LinkConstraint> Links;
}
