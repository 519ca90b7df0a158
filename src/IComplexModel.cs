/*
 * Describes a classifier that has members, one base and any number of mixins, and gives it default
 * members that gather properties, constraints and values across that hierarchy. The extension
 * methods resolve names through the same structure: member lookup follows the base chain, then
 * overriders, then mixins. They also compute transitive mixin sets, common bases, summary fields
 * and recursive member walks. Most of the walks read Base and MixInModels each time they are
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valsadex
{
	public interface IComplexModel : IClassifierModel
	{
		/// <summary>
		/// Only direct children count here; inherited members come from AllMembers.
		/// </summary>
		public IEnumerable<IMemberModel> Members => Children.OfType<IMemberModel>();
		public IEnumerable<Field> AllFields => AllMembers.OfType<Field>();

		public Field GetField(string fieldName) => TryGetField(fieldName) ?? throw new ArgumentException($"{this} does not have a field named '{fieldName}'.");
		/// <summary>
		/// Passing this as the caller makes private members of this model visible.
		/// </summary>
		public Field TryGetField(string fieldName) => this.FindMemberByName(this, fieldName) as Field;

		string JsonModelFieldName { get; }
		string JsonModelFieldValue { get; }

		public bool IsA(IComplexModel model) => IsOneOf(model);

		public bool IsOneOf(params IComplexModel[] models) => IsOneOf((IEnumerable<IComplexModel>)models);

		/// <summary>
		/// Walks from this model up the base chain. For C : B : A, IsOneOf(A) checks C, then B,
		/// then A and returns true. An AnyModel entry matches at once, and an empty list returns
		/// false.
		/// </summary>
		public bool IsOneOf(IEnumerable<IComplexModel> models)
		{
			IComplexModel model = this;

			while (model != null)
			{
				if (models.Any(m => m is AnyModel || m == model))
					return true;

				model = model.Base;
			}

			return false;
		}

		bool Abstract { get; set; }
		bool Sealed { get; set; }
		bool SealProperties { get; set; }
		IComplexModel Base { get; }
		/// <summary>The identity specification: the fields whose values identify an instance (an entity's identity field), if any.</summary>
		public new IdentitySpecification Identity => new((this as EntityModel)?.IdentityFields.Select(f => f.Name));
		Model Model { get; }
		bool DeclaresStereotype { get; set; }
		Str MixIn { get; set; }
		Expr Instruction { get;}
		Expr Summary { get; }
		ExprI Constraint { get; }
		ExprI Invariant { get; }
		Expr ReadOnly { get; }
		Expr OnRefresh { get; }

		/// <summary>
		/// Returns true if any one of these holds: an explicit Abstract flag, any abstract member,
		/// any declared Property, an AreaModel inside a Library, an entity that declares a
		/// stereotype, an entity nested in an abstract entity, or an association without any
		/// EndField.
		/// </summary>
		public bool IsAbstract()
		{
			if (
				!Abstract &&
				!AllMembers.Any(m => m.Abstract) &&
				!Properties.Any() &&
				(!(this is AreaModel) || !(Model is Library)) &&
				!(this is EntityModel && ((EntityModel)this).DeclaresStereotype) &&
				!(this is EntityModel && Parent is EntityModel && ((EntityModel)Parent).IsAbstract) &&
				!(this is AssociationModel && !AllMembers.OfType<EndField>().Any())
				)
				return false;

			return true;
		}

		IEnumerable<IMemberModel> AllMembers { get; }

		IEnumerable<Property> Properties => Children.OfType<Property>();
		/// <summary>
		/// Order is the base's properties first, then those of the transitive mixin models, then
		/// the model's own. ValueProperties below is built the same way.
		/// </summary>
		IEnumerable<Property> AllProperties
		{
			get
			{
				if (Base != null)
				{
					foreach (var property in Base.AllProperties)
						yield return property;
				}

				foreach (IComplexModel model in this.GetAllMixInModels())
				{
					foreach (var property in model.AllProperties)
						yield return property;
				}

				foreach (var property in Properties)
					yield return property;
			}
		}

		IEnumerable<Property> ValueProperties
		{
			get
			{
				if (Base != null)
				{
					foreach (var property in Base.ValueProperties)
						yield return property;
				}

				foreach (IComplexModel model in this.GetAllMixInModels())
				{
					foreach (var property in model.ValueProperties)
						yield return property;
				}

				foreach (var property in Properties)
					yield return property;
			}
		}

		IEnumerable<IComplexModel> MixInModels { get; }

		Field[] SummaryFields { get; }

		ExprI ModelConstraint { get; set; }

		/// <summary>
		/// The model's own ModelConstraint is yielded only when it is explicitly declared, so an
		/// unset value adds nothing.
		/// </summary>
		public IEnumerable<ExprI> ModelConstraints
		{
			get
			{
				if (Base != null)
				{
					foreach (var expr in Base.ModelConstraints)
						yield return expr;
				}

				foreach (IComplexModel model in this.GetAllMixInModels())
				{
					foreach (var expr in model.ModelConstraints)
						yield return expr;
				}

				if (((IModelElement)this).Declares(Keywords.properties.modelconstraint))
					yield return ModelConstraint;
			}
		}

		PropertyValues Values { get; }

		/// <summary>
		/// The precedence is own Values first, then mixins, then the base chain, which is the
		/// reverse of the order AllProperties enumerates in.
		/// </summary>
		public bool TryGetValue(string propertyName, out object value)
		{
			if (Values.TryGetValue(propertyName, out value))
				return true;

			foreach (IComplexModel model in this.GetAllMixInModels())
			{
				if (model.TryGetValue(propertyName, out value))
					return true;
			}

			return Base?.TryGetValue(propertyName, out value) == true;
		}
	}

	public static class IComplexModelExtensions
	{
		/// <summary>
		/// Skips the model itself and returns the nearest proper base that declares a stereotype,
		/// or null if none does.
		/// </summary>
		public static IComplexModel GetStereotype(this IComplexModel complex) => complex.Base?.DeclaresStereotype == true ? complex.Base : complex.Base?.GetStereotype();

		public static IEnumerable<Str> ParseMixIns(this IComplexModel complex) => ParseMixIns(complex.MixIn);

		/// <summary>
		/// Splits on commas and skips comments, whitespace and empty entries.
		/// </summary>
		public static IEnumerable<Str> ParseMixIns(Str mixIns) => mixIns.Split(ScanModes.SkipComment | ScanModes.SkipWhitespace | ScanModes.SkipEmpty, ',');

		/// <summary>
		/// The base's names come first. The shared yields set stops a name from being yielded
		/// twice. A name with no matching model in MixInModels is still yielded. Nested mixins are
		/// gathered with a fresh set and then filtered through yields.
		/// </summary>
		public static IEnumerable<Str> GetAllMixIns(this IComplexModel complex, HashSet<Str> yields = null)
		{
			if (yields == null)
				yields = new HashSet<Str>();

			if (complex.Base != null)
			{
				foreach (var m in complex.Base.GetAllMixIns(yields))
					yield return m;
			}

			foreach (var m in complex.ParseMixIns())
			{
				if (yields.Add(m))
					yield return m;

				var mixInModel = complex.MixInModels.FirstOrDefault(mm => mm.Name == m);

				if (mixInModel != null)
				{
					foreach (var mm in mixInModel.GetAllMixIns())
					{
						if (yields.Add(mm))
							yield return mm;
					}
				}
			}
		}

		/// <summary>
		/// Same traversal as GetAllMixIns but over resolved models, so it includes mixins inherited
		/// through the base chain.
		/// </summary>
		public static IEnumerable<IComplexModel> GetAllMixInModels(this IComplexModel complex, HashSet<IComplexModel> yields = null)
		{
			if (yields == null)
				yields = new HashSet<IComplexModel>();

			if (complex.Base != null)
			{
				foreach (var m in complex.Base.GetAllMixInModels(yields))
					yield return m;
			}

			foreach (var m in complex.MixInModels)
			{
				if (yields.Add(m))
					yield return m;

				foreach (var mm in m.GetAllMixInModels())
				{
					if (yields.Add(mm))
						yield return mm;
				}
			}
		}

		/// <summary>
		/// Scans every complex model in this model and in the models that refer to it, recomputing
		/// each one's mixin closure, so its cost grows with the total number of models.
		/// </summary>
		public static IEnumerable<IComplexModel> GetAllMixers(this IComplexModel complex)
		{
			var models = complex.GetAncestor<Model>().SelfAndReferringModels;

			foreach (var model in models)
			{
				foreach (var ce in model.Descendants.OfType<IComplexModel>())
				{
					if (ce != complex && ce.GetAllMixInModels().Contains(complex))
						yield return ce;
				}
			}
		}

		/// <summary>
		/// Returns the model itself if it is or inherits the name, or carries it as a mixin.
		/// Otherwise it returns the first result from recursing into its direct mixin models, or
		/// null.
		/// </summary>
		public static object As(this IComplexModel complex, Str mixInOrBase)
		{
			if (complex.IsOrInherits(mixInOrBase) || complex.GetAllMixIns().Any(m => m == mixInOrBase))
				return complex;

			foreach (var m in complex.MixInModels)
			{
				if (m.As(mixInOrBase) is IComplexModel ms)
					return ms;
			}

			return null;
		}

		public static IMemberModel GetMostDerivedOverrider(this IComplexModel complex, IComplexModel @base, string memberName)
		{
			for (var c = complex; c != null; c = ((IComplexModel)c).Base)
			{
				foreach (IMemberModel m in c.Members)
				{
					if (m.Override == memberName)
					{
						if (c != complex)
						{
							if (GetMostDerivedOverrider(complex, c, m.Name) is IMemberModel mm)
								return mm;
						}

						return m;
					}
				}

				if (c == @base)
					break;
			}

			return null;
		}

		/// <summary>
		/// A blank name returns null. At each level of the base chain, an accessible member with
		/// that name wins, then any overrider found between complex and that level. Mixins are
		/// searched only after the whole chain. If B.y overrides A.x, looking up "x" from B returns
		/// y.
		/// </summary>
		public static IMemberModel FindMemberByName(this IComplexModel complex, IComplexModel caller, string memberName)
		{
			if (string.IsNullOrWhiteSpace(memberName))
				return null;

			for (var c = complex; c != null; c = c.Base)
			{
				foreach (IMemberModel m in c.Members)
				{
					if (m.Name == memberName && m.IsAccessibleFrom(caller))
						return m;
				}

				if (complex.GetMostDerivedOverrider(c, memberName) is IMemberModel mm)
					return mm;
			}

			foreach (var mixInModel in complex.GetAllMixInModels())
			{
				if (mixInModel.FindMemberByName(caller, memberName) is IMemberModel mixInMember)
					return mixInMember;
			}

			return null;
		}

		/// <summary>
		/// Promoted fields come first, then default-importance fields up to a total of 13. If more
		/// than 13 fields are promoted, all of them are kept, because Take with a negative count
		/// takes nothing. Non-scalar, hidden, multiline or password text fields and the identity
		/// field are excluded.
		/// </summary>
		public static IEnumerable<Field> GetSummaryFields(this IComplexModel complex)
		{
			var idFieldName = (complex as EntityModel)?.IdentityFieldName;

			static bool IsGoodSummaryField(Field f, string idFieldName)
			{
				if (!f.IsScalar || f.IsHidden || f is TextField xf && (xf.IsMultiline || xf.IsPassword))
					return false;

				return f.Name != idFieldName;
			}

			var summaryFields = complex.AllFields.Where(f => f.Importance == Importance.promoted && IsGoodSummaryField(f, idFieldName)).ToList();
			var normalFields = complex.AllFields.Where(f => f.Importance == Importance.@default && IsGoodSummaryField(f, idFieldName));

			summaryFields.AddRange(normalFields.Take(13 - summaryFields.Count));

			return summaryFields;
		}

		/// <summary>
		/// Compares by reference along the base chain.
		/// </summary>
		public static bool IsOrInherits(this IComplexModel complex, IComplexModel candidate)
		{
			if (complex == candidate)
				return true;

			if (complex.Base == null)
				return false;

			return complex.Base.IsOrInherits(candidate);
		}

		/// <summary>
		/// When IndexOf reports a position above zero, the name counts as qualified and also
		/// matches as a suffix of FullName; otherwise only an exact Name match counts.
		/// </summary>
		public static bool IsOrInherits(this IComplexModel complex, Str baseName)
		{
			if (baseName == AnyModel.Any)
				return true;

			var isQualified = baseName.IndexOf('.', '\\') > 0;

			for (var c = complex; c != null; c = c.Base)
			{
				if (c.Name == baseName || isQualified && c.FullName.EndsWith(baseName))
					return true;
			}

			return false;
		}

		public static IComplexModel FindCommonBase(this IComplexModel model, IComplexModel other) => FindCommonBase(new IComplexModel[] { model, other });
		/// <summary>
		/// Tries the first model's chain from most derived upward and returns the first ancestor
		/// that every other model is or inherits. For B : A and C : A, B is rejected and A is
		/// returned. A single model returns itself, and an empty sequence returns null.
		/// </summary>
		public static IComplexModel FindCommonBase(this IEnumerable<IComplexModel> models)
		{
			var first = models.FirstOrDefault();
			var rest = first == null ? null : models.Skip(1);

			for (IComplexModel model = first; model != null; model = model.Base)
			{
				bool isOk = true;

				foreach (var other in rest)
				{
					if (!other.IsOrInherits(model))
					{
						isOk = false;
						break;
					}
				}

				if (isOk)
					return model;
			}

			return null;
		}

		/// <summary>
		/// The base's nested models come first, then this model's own nested children.
		/// </summary>
		public static IEnumerable<IComplexModel> GetAllNested(this IComplexModel complex) => complex.Base?.GetAllNested().Chain(complex.Children.OfType<IComplexModel>()) ?? complex.Children.OfType<IComplexModel>();

		public static Field GetField(this IComplexModel complex, string fieldName) => complex.FindMemberByName(complex, fieldName) as Field ?? throw new ArgumentException($"{complex} does not declare a field named '{fieldName}'");

		/// <summary>
		/// The enumeration is looked up relative to complex and then to the context item. With
		/// option "red", both "red" and "Color.red" return "red"; a token with no match returns
		/// null.
		/// </summary>
		public static string FindRelativeEnumValue(this IComplexModel complex, Str token, object context)
		{
			var link = ModelLink.Deep<EnumerationModel>(token);
			var em = link.TryLookup(complex as Item);

			if (em == null && context is Item item && item is IModelElement)
				em = link.TryLookup(item);

			if (em != null)
			{
				foreach (var opt in em.Options)
				{
					if (opt == token || token.EndsWith("." + opt))
						return opt;
				}
			}

			return null;
		}

		/// <summary>
		/// A visitor returning false ends only the current level. The enclosing level's loop
		/// continues with its next member. A ClassField is visited before the members of its class.
		/// </summary>
		public static void RecurseMembers<C>(this C complex, Func<IMemberModel, bool> visitor) where C : Item, IComplexModel => Visit<C, C>(complex, visitor);
		public static void RecurseMembers<C>(this C complex, Action<IMemberModel[]> visitor) where C : Item, IComplexModel => Visit<C, C>(complex, Array.Empty<IMemberModel>(), visitor);

		private static void Visit<C, P>(P o, Func<IMemberModel, bool> visitor) where C : Item, IComplexModel where P : Item, IComplexModel
		{
			foreach (IMemberModel f in o.AllMembers)
			{
				if (!visitor(f))
					return;

				if (f is ClassField cf)
					Visit<C, ClassModel>(cf.Class, visitor);
			}
		}

		/// <summary>
		/// Each call receives the member path from the root, for example [address, street] for a
		/// street field inside the class of an address ClassField.
		/// </summary>
		private static void Visit<C, P>(P o, IEnumerable<IMemberModel> path, Action<IMemberModel[]> visitor) where C : Item, IComplexModel where P : Item, IComplexModel
		{
			foreach (IMemberModel f in o.AllMembers)
			{
				var fullMemberPath = path.Chain(f).ToArray();
				visitor(fullMemberPath);

				if (f is ClassField cf)
					Visit<C, ClassModel>(cf.Class, fullMemberPath, visitor);
			}
		}
	}
}
