using System.Text;
using Valsadex.Modeling;
using static Valsadex.Keywords;
using static Valsadex.Serializer;

namespace Valsadex;

/// <summary>The model of an entity (classifier <c>entity</c>). Entities are stored items: the entity model is the
/// <see cref="Item.ItemType"/> of its entities. A multiple entity (the default) keeps its instances in a child collection of
/// the parent instance named <see cref="CollectionName"/>; a <c>singleton</c> is stored under its parent with the model's name.</summary>
public class EntityModel : ComplexModel
{
	/// <summary>The keyword of a special kind of entity (e.g. <c>blob</c>), or <c>null</c>.</summary>
	[Exclude] protected string typeName;

	string idn, cn, cc, ttl, dfl;
	Expr? bhx, ocx, odx, ocpx, osx, lx;
	bool? df, pf, sg, kf;

	/// <summary>The base entity, or <c>null</c>.</summary>
	public new EntityModel Base => base.Base as EntityModel;

	/// <summary>The entity model that contains this one, or <c>null</c> at the top level of a model.</summary>
	public EntityModel ParentModel => Parent as EntityModel;

	/// <summary>The depth of containment: 0 at the top level of a model.</summary>
	public int Depth => ParentModel is { } p ? p.Depth + 1 : 0;

	/// <summary>The runtime CLR type of the entities (the <see cref="StorableType.RuntimeType"/>).</summary>
	public Type EntityType { get => type; set => type = value; }

	public override string TypeName => typeName ?? base.TypeName;

	/// <summary>Whether the instances live in a collection: not <c>singleton</c>.</summary>
	public virtual bool IsMultiple => sg != true;

	/// <summary>Modifier <c>singleton</c>.</summary>
	public bool Singleton { get => sg == true; set => sg = value ? true : null; }

	/// <summary>Modifier <c>defaulted</c>: instances are synthesized automatically (their identity is read-only).</summary>
	public bool IsDefaulted { get => df ?? Base?.IsDefaulted ?? false; set => df = value ? true : null; }

	/// <summary>Modifier <c>profile</c>: each entity is a user profile.</summary>
	public bool IsProfile { get => pf ?? Base?.IsProfile ?? false; set => pf = value ? true : null; }

	/// <summary>Modifier <c>keepfacts</c>.</summary>
	public bool KeepFacts { get => kf ?? Base?.KeepFacts ?? false; set => kf = value ? true : null; }

	/// <summary>Property <c>collection</c>: the name of the collection that holds the instances of a multiple entity (defaults to
	/// <see cref="ComplexModel.Name"/>).</summary>
	public string CollectionName { get => IsMultiple ? cn ?? Name : cn; set => cn = value; }

	/// <summary>Property <c>collectioncaption</c> (defaults to <see cref="CollectionName"/>).</summary>
	public string CollectionCaption { get => cc ?? CollectionName; set => cc = value; }

	/// <summary>Property <c>identity</c>: the name of the field that identifies the instances.</summary>
	public string IdentityFieldName { get => idn ?? Base?.IdentityFieldName; set => idn = value; }

	/// <summary>The identity field(s); empty when the instances are not identified by a field.</summary>
	public Field[] IdentityFields => IdentityFieldName is string name && ((IComplexModel)this).TryGetField(name) is Field f ? new[] { f } : Array.Empty<Field>();

	/// <summary>Whether the instances are identified by their item handle: a multiple entity without identity field.</summary>
	public virtual bool IdentifiesByHandle => IsMultiple && IdentityFieldName == null;

	/// <summary>Property <c>title</c>: a comma separated list of fields to append to an instance's title.</summary>
	public string Title { get => ttl ?? Base?.Title; set => ttl = value; }

	/// <summary>The fields named by <see cref="Title"/>.</summary>
	public IEnumerable<Field> ExtraTitleFields => Title is null ? Enumerable.Empty<Field>()
		: IComplexModelExtensions.ParseMixIns(Title).Select(n => ((IComplexModel)this).GetField(n));

	/// <summary>Property <c>defaultfilter</c>: the name of the filter applied by default.</summary>
	public string DefaultFilter { get => dfl ?? Base?.DefaultFilter; set => dfl = value; }

	/// <summary>Property <c>behaviour</c>: the behaviour expression, parsed into <see cref="Behaviour"/>.</summary>
	public Expr BehaviourExpression { get => bhx ?? Base?.BehaviourExpression ?? Str.Null; set => bhx = value; }

	/// <summary>The parsed <see cref="BehaviourExpression"/> (the base's if this entity declares none), or <c>null</c>.</summary>
	public BehaviourModel Behaviour => FindAsync<BehaviourModel>().Await() ?? Base?.Behaviour;

	public Expr OnCreate { get => ocx ?? Base?.OnCreate ?? Str.Null; set => ocx = value; }

	public Expr OnDelete { get => odx ?? Base?.OnDelete ?? Str.Null; set => odx = value; }

	public Expr OnCopy { get => ocpx ?? Base?.OnCopy ?? Str.Null; set => ocpx = value; }

	public Expr OnSave { get => osx ?? Base?.OnSave ?? Str.Null; set => osx = value; }

	/// <summary>Property <c>locked</c>: when true, the entities cannot be changed.</summary>
	public Expr Locked { get => lx ?? Base?.Locked ?? Str.Null; set => lx = value; }

	/// <summary>Appended to the caption of an instance where the entity is one of several possible types.</summary>
	public string CaptionSuffix => $" ({Caption})";

	/// <summary>This entity and all entities that derive from it, in this model and the models referring to it.</summary>
	public IEnumerable<EntityModel> SelfAndAllDerivedEntities => this.FindSelfAndAllDerivedComplexesAsync().Await().OfType<EntityModel>();

	/// <summary>The associations with an end that can link to this entity.</summary>
	public IEnumerable<(AssociationModel model, EndField myEnd)> FindAllIncomingAssociations() => this.FindAllIncomingAssociationsAsync().Await();

	/// <summary>Whether this entity is, inherits or mixes in <paramref name="other"/>.</summary>
	public bool MatchesType(EntityModel other) => other is null || ((IComplexModel)this).IsA(other) || this.GetAllMixInModels().Contains(other);

	protected override bool IsValidBase(ComplexModel @base) => @base is EntityModel && base.IsValidBase(@base);

	protected override bool IsValidScope(IModelElement scope) => scope is Valsadex.Model or EntityModel;

	public override async Task OnEndParsingAsync()
	{
		await base.OnEndParsingAsync().NoSync();
		await BehaviourModel.ParseAsync(bhx ?? Str.Null, entity: this).NoSync();
	}

	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		if (idn is not null && ((IComplexModel)this).TryGetField(idn) is null)
			issues.Err($"{this} does not have a field named '{idn}'.", this, properties.identity.ToString());
		if (cn is not null && !cn.IsValidIdentifier())
			issues.Err($"'{cn}' is not a valid identifier.", this, properties.collection.ToString());
		if (!IsMultiple && cn is not null)
			issues.Warn($"Will be ignored, because {this} is a {modifiers.singleton}.", this, properties.collection.ToString());
		if (ttl is not null)
			foreach (var name in IComplexModelExtensions.ParseMixIns(ttl))
				if (((IComplexModel)this).TryGetField(name) is null)
					issues.Err($"{this} does not have a field named '{name}'.", this, properties.title.ToString());
		if (dfl is not null && ((IComplexModel)this).FindMemberByName(this, dfl) is not FilterModel)
			issues.Err($"{this} does not have a {primitives.filter} named '{dfl}'.", this, properties.defaultfilter.ToString());
	}

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (EntityModel)newMel;
		if (df != n.df) yield return Modification.CreateModifierChange(modifiers.defaulted, df, n.df);
		if (pf != n.pf) yield return Modification.CreateModifierChange(modifiers.profile, pf, n.pf);
		if (sg != n.sg) yield return Modification.CreateModifierChange(modifiers.singleton, sg, n.sg);
		if (kf != n.kf) yield return Modification.CreateModifierChange(modifiers.keepfacts, kf, n.kf);
		if (idn != n.idn) yield return Modification.CreatePropertyChange(properties.identity, idn, n.idn);
		if (cn != n.cn) yield return Modification.CreatePropertyChange(properties.collection, cn, n.cn);
		if (cc != n.cc) yield return Modification.CreatePropertyChange(properties.collectioncaption, cc, n.cc);
		if (ttl != n.ttl) yield return Modification.CreatePropertyChange(properties.title, ttl, n.ttl);
		if (dfl != n.dfl) yield return Modification.CreatePropertyChange(properties.defaultfilter, dfl, n.dfl);
		if (bhx != n.bhx) yield return Modification.CreatePropertyChange(properties.behaviour, bhx, n.bhx);
		if (ocx != n.ocx) yield return Modification.CreatePropertyChange(properties.oncreate, ocx, n.ocx);
		if (odx != n.odx) yield return Modification.CreatePropertyChange(properties.ondelete, odx, n.odx);
		if (ocpx != n.ocpx) yield return Modification.CreatePropertyChange(properties.oncopy, ocpx, n.ocpx);
		if (osx != n.osx) yield return Modification.CreatePropertyChange(properties.onsave, osx, n.osx);
		if (lx != n.lx) yield return Modification.CreatePropertyChange(properties.locked, lx, n.lx);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification)
		| modification.Apply(modifiers.defaulted, ref df)
		| modification.Apply(modifiers.profile, ref pf)
		| modification.Apply(modifiers.singleton, ref sg)
		| modification.Apply(modifiers.keepfacts, ref kf)
		| modification.Apply(properties.identity, ref idn)
		| modification.Apply(properties.collection, ref cn)
		| modification.Apply(properties.collectioncaption, ref cc)
		| modification.Apply(properties.title, ref ttl)
		| modification.Apply(properties.defaultfilter, ref dfl)
		| modification.Apply(properties.behaviour, ref bhx)
		| modification.Apply(properties.oncreate, ref ocx)
		| modification.Apply(properties.ondelete, ref odx)
		| modification.Apply(properties.oncopy, ref ocpx)
		| modification.Apply(properties.onsave, ref osx)
		| modification.Apply(properties.locked, ref lx);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation)
			.AppendModifier(indentation, modifiers.defaulted, df)
			.AppendModifier(indentation, modifiers.profile, pf)
			.AppendModifier(indentation, modifiers.singleton, sg)
			.AppendModifier(indentation, modifiers.keepfacts, kf)
			.AppendProperty(indentation, properties.identity, idn)
			.AppendProperty(indentation, properties.collection, cn)
			.AppendProperty(indentation, properties.collectioncaption, cc)
			.AppendProperty(indentation, properties.title, ttl)
			.AppendProperty(indentation, properties.defaultfilter, dfl)
			.AppendProperty(indentation, properties.behaviour, bhx)
			.AppendProperty(indentation, properties.oncreate, ocx)
			.AppendProperty(indentation, properties.ondelete, odx)
			.AppendProperty(indentation, properties.oncopy, ocpx)
			.AppendProperty(indentation, properties.onsave, osx)
			.AppendProperty(indentation, properties.locked, lx);

	public override bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
	{
		modifiers.defaulted => df == true,
		modifiers.profile => pf == true,
		modifiers.singleton => sg == true,
		modifiers.keepfacts => kf == true,
		properties.identity => idn is not null,
		properties.collection => cn is not null,
		properties.collectioncaption => cc is not null,
		properties.title => ttl is not null,
		properties.defaultfilter => dfl is not null,
		properties.behaviour => bhx.HasValue,
		properties.oncreate => ocx.HasValue,
		properties.ondelete => odx.HasValue,
		properties.oncopy => ocpx.HasValue,
		properties.onsave => osx.HasValue,
		properties.locked => lx.HasValue,
		_ => base.Declares(propertyOrModifier)
	};
}
