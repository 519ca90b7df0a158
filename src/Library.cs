namespace Valsadex
{
	/// <summary>A model that groups entities and constitutes a building block for constructing sites.</summary>
	public class Library : Model
	{
		/// <summary>The entity that matches the specified name.</summary>
		public EntityModel this[string entity] => GetAsync<EntityModel>(entity).Await();
	}
}
