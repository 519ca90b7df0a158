namespace Valsadex
{
	public partial class Container
	{
		/// <summary>
		/// The entities of the multiple <paramref name="models"/> below this container that links of an association end can choose from,
		/// or <see langword="null"/> when there are none.
		/// </summary>
		/// <param name="identity">The fields that identify a choice, which the caller's <paramref name="filters"/> match.</param>
		/// <param name="filters">The filters that each choice matches; a filter without members matches all.</param>
		/// <param name="observation">How the caller observes the values; the entities' values are taken as they are.</param>
		public async Task<IEnumerable<Entity>> ChooseLinksOfAllMultiplesAsync(EntityModel[] models, IdentitySpecification identity, Filter[] filters, object observation, bool distinct)
		{
			var candidates = (await FindItemsAsync<Entity>(".*", Strategy.Deep, models).NoSync())
				.Where(e => filters?.All(f => f.Members.Length == 0
					|| (f.Operator == FilterOperator.All ? e.IsMatch(f.Members) : f.Members.Any(m => e.IsMatch(m)))) ?? true).ToList();
			return candidates.Count == 0 ? null : distinct ? candidates.Distinct() : candidates;
		}
	}
}
