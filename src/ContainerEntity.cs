/*
 * Exposes an entity whose model is a ContainerModel as a permission-bearing container and as an
 * enumerable collection of entities. Permissions are read from the model and cannot be assigned,
 * and evaluating them is handed to ContainerImplementation with a null last argument. Enumeration
 * blocks until FindItemsAsync finishes, and the indexer looks up an entity by identity through
 * Get.
 */
namespace Valsadex {
	using System.Collections;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	/// <summary>
	/// Implements a global entity.
	/// </summary>
	public class ContainerEntity : Entity, IEntityCollection, IContainer {

		/// <inheritdoc cref="Entity.ItemType" />
		public ContainerModel ContainerModel => (ContainerModel)ItemType;

		/// <inheritdoc/>
		public List<PermissionExpression> PermissionExpressions {
			// Read straight from the model on each access; the entity keeps no list of its own.
			get => ContainerModel.Permissions;
			// Assignment is refused because the list comes from the model.
			set => throw new System.NotSupportedException();
		}

		/// <inheritdoc/>
		public string FormattedPermissions => PermissionExpressions.Format();

		/// <inheritdoc/>
		public Task<(bool canNarrow, bool canBroaden)> EvaluatePermissionExpressionsAsync(
			Permissions permissions, Item self)
			=> ContainerImplementation.EvaluatePermissionExpressionsAsync(
				this,
				permissions,
				self,
				null);

		/// <inheritdoc/>
		public IEnumerator<Entity> GetEnumerator()
			=> FindItemsAsync<Entity>().Await().GetEnumerator();

		/// <inheritdoc/>
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <inheritdoc/>
		Entity IEntityCollection.this[Str identity] => this.Get(identity);
	} // -------------------------------------------------------- ContainerEntity
} // ------------------------------------------------------------- Valsadex
