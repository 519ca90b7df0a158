/*
 * Models one end of an association. Direction, multiplicity and the owning flag are kept only when
 * set locally; otherwise each getter falls back along the Fallback chain and then to a default
 * derived from the association's ends. Change computation, application and property output read
 * only the local values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Valsadex
{
	public sealed class EndField : LinkField
	{
		/// <summary>
		/// Null means unset, so the getters fall through to Fallback.
		/// </summary>
		private Directions? dir;
		private Multiplicity? m;
		private Boolean? o;

		public Boolean IsNamedAsEntity => Name == Entity.Name;
		public AssociationModel Association => (AssociationModel)Complex;

		public override EndField? Fallback => (EndField?)base.Fallback;

		public Directions Direction
		{
			get => dir ?? Fallback?.Direction ?? Directions.None;
			set => dir = value;
		}

		public override Boolean IsReadOnly
			=> ((Boolean) Expression && Propagation == null) || ReadOnly.Body == BooleanField.True || (!(Boolean) ReadOnly && (Association.IsDefaulted || Association.IsReadOnly));

		public Multiplicity Multiplicity
		{
			// With one end in the association and nothing set, Multiplicity is One. With two ends,
			// it is Any.
			get => m ?? Fallback?.Multiplicity ?? (Association.AllEnds.Count() == 1 ? Multiplicity.One : Multiplicity.Any);
			set => m = value;
		}

		public Boolean IsMultiple => Multiplicity.IsMultiple;

		public Boolean IsOwning
		{
			get
			{
				for (EndField? @field = this; @field != null; @field = @field.Fallback)
					if (@field.o == true)
						return true;
				// This is reached only when no end sets owning explicitly. A lone end with
				// multiplicity One owns. Otherwise this end owns when another end has a lower
				// bound above zero or carries a constraint.
				EndField[] ends = Association.AllEnds.ToArray();
				return ends.All(e => e.o != true)
					&& (ends.Length == 1 && Multiplicity == Multiplicity.One || ends.Any(e => e != this && (e.Multiplicity.Lower > 0 || (Boolean) e.Constraint || (Boolean) e.ByFieldConstraint)));
			}
			// False is stored as null, so clearing the flag lets a fallback's true show through
			// again.
			set => o = value ? true : (Boolean?)null;
		}

		public Multiplicity IncomingMultiplicity => Association.IncomingMultiplicity(this);

		public override Boolean IsMandatory
			=> IsOwning
			|| Association.AllEnds.Where(e => e != this).All(e => e.IncomingMultiplicity.Lower > 0)
			|| base.IsMandatory;

		public override Boolean IsDetail(EntityModel complex) => false;

		protected internal override Task OnCollectIssuesAsync(ICollection<Issue> issues)
		{
			if (!(Parent is AssociationModel))
			{
				// A Modification may hold an end only when it targets an association.
				if (!(Parent is Modification mod) || !(mod.Target is AssociationModel))
					issues.Err("Cannot be defined in " + Parent + '.', this);
			}

			return base.OnCollectIssuesAsync(issues);
		}

		public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
		{
			foreach (Modification.Change c in base.ComputeChanges(newMel))
				yield return c;

			var newEnd = (EndField)newMel;

			if (dir != newEnd.dir) yield return Modification.CreatePropertyChange(Keywords.properties.direction, dir, newEnd.dir);
			if (m != newEnd.m) yield return Modification.CreatePropertyChange(Keywords.properties.multiplicity, m, newEnd.m);
			if (o != newEnd.o) yield return Modification.CreateModifierChange(Keywords.modifiers.owning, o, newEnd.o);
		}

		/// <summary>
		/// The non-short-circuit | runs every Apply, so all properties update even after one
		/// returns true.
		/// </summary>
		public override Boolean ApplyChanges(Modification modification)
			=> base.ApplyChanges(modification)
				| modification.Apply(Keywords.properties.direction, ref dir)
				| modification.Apply(Keywords.properties.multiplicity, ref m)
				| modification.Apply(Keywords.modifiers.owning, ref o);

		public override StringBuilder AppendProperties(StringBuilder sb, String indentation)
			=> base.AppendProperties(sb, indentation)
				.AppendProperty(indentation, Keywords.properties.direction, dir)
				.AppendProperty(indentation, Keywords.properties.multiplicity, m)
				.AppendModifier(indentation, Keywords.modifiers.owning, o);
	}
}
