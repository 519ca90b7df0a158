/*
 * Presents a complex model as a front that reads values from the model first and falls back to an
 * optional outer context. A field counts as defined if the model has a value property with that
 * name or the context defines it. Writes always go to the context, and the front reports no owner.
 */
namespace Valsadex {
	using System.Linq;

	public readonly struct ModelFront : IComplexFront {
		private readonly IComplexModel self;
		private readonly IComplexFront context;

		/// <inheritdoc/>
		public override string ToString() => self.ToString();

		/// <inheritdoc/>
		public ModelFront(IComplexModel complex, IComplexFront context) {
			this.self = complex;
			this.context = context;
		}

		/// <inheritdoc/>
		IComplex IComplexFront.Owner => null;

		/// <inheritdoc/>
		bool IComplexFront.DefinesField(string fieldName)
			=> self.ValueProperties.Any(p => p.Name == fieldName)
		|| (context?.DefinesField(fieldName) ?? false);

		/// <inheritdoc/>
		object IComplexFront.this[string fieldName] {
			// The model wins, e.g. if both hold "Size" the model's value is returned. A field
			// missing from both yields null.
			get
				=> self.TryGetValue(fieldName, out var value) ? value
				: context?[fieldName];
			set {
				// Without a context there is nowhere to store the value; throw null raises a
				// NullReferenceException.
				if (context == null) { throw null; }
				context[fieldName] = value;
			}
		}
	} // ------------------------------------------------------- ModelFront
} // ------------------------------------------------------ Valsadex
