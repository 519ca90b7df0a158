namespace Valsadex
{
	public partial class Container
	{
		/// <summary>
		/// The entities of the multiple <paramref name="models"/> below this container that links of an association end can choose from,
		/// or <see langword="null"/> when there are none.
		/// </summary>
		public async Task<IEnumerable<Entity>> ChooseLinksOfAllMultiplesAsync(EntityModel[] models, IdentitySpecification identity, Filter[] filters, object observation, bool distinct)
		{
			var candidates = (await FindItemsAsync<Entity>(".*", Strategy.Deep, models).NoSync()).ToList();
			return candidates.Count == 0 ? null : distinct ? candidates.Distinct() : candidates;
		}
	}
}
