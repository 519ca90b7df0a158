namespace Valsadex {
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>
	/// Implements a collection of entities for child collections.
	/// In this case, the collection cannot change. Therefore, the
	/// implementation can be greatly simplified.
	/// </summary>
	[Serializer.SerializeAsObject]
	public sealed class ChildCollection : NamedItem, IEntityCollection {

		/// <inheritdoc/>
		public override string ToString() => $"{Parent}|{Name}";

		/// <inheritdoc/>
		public IEnumerator<Entity> GetEnumerator()
			=> this.FindEntitiesAsync().Await().GetEnumerator();

		/// <inheritdoc/>
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <inheritdoc/>
		public Entity this [Str identity] => this.Get(identity);
	} // -------------------------------------------------------- ChildCollection
} // ---------------------------------------------- Valsadex
