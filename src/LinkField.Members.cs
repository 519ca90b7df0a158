namespace Valsadex
{
    public partial class LinkField
    {
        /// <summary>The advice appended to the issue raised when no entity is selected.</summary>
        public string FormatNullIssue => $"select {(Entity is { } entity ? "a(n) " + entity.Caption : "an entity")}.";

        /// <summary>The identity specification of the linked entities: the identity fields of <see cref="Entity"/>.</summary>
        public new IdentitySpecification Identity => new(Entity?.IdentityFields.Select(f => f.Name));

        /// <summary>Whether this is an association end.</summary>
        public bool IsEnd => this is EndField;

        /// <summary>The link field that navigates the same relationship in the other direction: for an end of an association
        /// with two ends, the other end; otherwise <c>null</c>.</summary>
        public LinkField Inverse => this is EndField end && end.Association.AllEnds.ToArray() is { Length: 2 } ends
            ? ends.First(e => e != end) : null;

        /// <summary>The filter members that restrict the link's targets; the modeling language declares none.</summary>
        public FilterMember[] Filter => Array.Empty<FilterMember>();

        /// <summary>Creates an empty link for a value of this field.</summary>
        public Link CreateLink() => new Link();

        /// <summary>Merges <paramref name="filter"/> into <paramref name="link"/>. Link fields declare no filter members
        /// (<see cref="Filter"/>), so there is nothing to merge and the link is returned as it is.</summary>
        public Task<object> MergeLinkAsync(ClassModel model, Link link, FilterMember[] filter) =>
            Task.FromResult<object>(link);
    }
}
