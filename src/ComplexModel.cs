using System.Text;
using Valsadex.Modeling;
using static Valsadex.Keywords;
using static Valsadex.Serializer;

namespace Valsadex;

/// <summary>The common base of the complex models: <see cref="EntityModel"/> (and its kinds) and <see cref="ClassModel"/>.
/// It derives from <see cref="StorableType"/>, because an <see cref="EntityModel"/> is the <see cref="Item.ItemType"/> of its
/// entities, and re-implements the <see cref="ModelItem"/> plumbing of a model element (C# has no multiple inheritance).
/// The CLR type of the instances is kept in <see cref="StorableType"/>'s (excluded) type field.</summary>
public abstract class ComplexModel : StorableType, IComplexModel, IComplexModelAsync
{
	#region model element (as in ModelItem)
	string cap;
	Str[] dsc;
	protected string[] dhx;
	Link<Blob> img;
	Expr? ux, mux;

	[Exclude] public bool IsCaching { get; set; }

	[Exclude] public IModelElement FirstChild { get; set; }

	[Exclude] public IModelElement Sibling { get; set; }

	public IEnumerable<IModelElement> Children => ((IModelElement)this).GetChildren();

	public IEnumerable<IModelElement> Descendants => ((IModelElement)this).GetDescendants();

	public override string ToString() => $"{this.GetClassifierOrPrimitive()} {Name}";

	[Exclude] public string Name { get; set; }

	public override string Caption { get => cap ?? Name; set => cap = value; }

	public string NewCaption => "<new " + Caption.ToLower() + ">";

	public Str[] Description { get => dsc; set => dsc = value; }

	public virtual string[] DiagramHint { get => dhx; set => dhx = value; }

	public override string FullName => ((Parent as IModelElement)?.FullName) + '\\' + Name;

	public override string Identity => Name;

	public override string TypeName => FullName;

	/// <summary>The complex that unset properties fall back to: the <see cref="Base"/>.</summary>
	public ComplexModel Fallback => Base;

	public Link<Blob> Image { get => img ?? Fallback?.Image!; set => img = value; }

	public Expr Url { get => ux ?? Fallback?.Url! ?? Str.Null; set => ux = value; }

	public Expr ModelUrl { get => mux ?? Fallback?.ModelUrl! ?? Str.Null; set => mux = value; }

	/// <summary>The model that declares this complex.</summary>
	public Model Model => GetAncestor<Model>();
	#endregion

	#region complex model properties
	bool? a, sld, sp, st;
	ShallowLink<ComplexModel> bp;
	string mx;
	Expr? isx, smx, rox, orx, hx;
	ExprI? cx, ivx, mcx;
	Importance? imp;
	PropertyValues pv;
	[Exclude] ComplexModel @base;
	[Exclude] IComplexModel[] mixInModels;

	/// <summary>Modifier <c>abstract</c>.</summary>
	public bool Abstract { get => a == true; set => a = value ? true : null; }

	/// <summary>Modifier <c>sealed</c>: the complex cannot be a base.</summary>
	public bool Sealed { get => sld == true; set => sld = value ? true : null; }

	/// <summary>Modifier <c>sealproperties</c>: derived complexes cannot change the properties set here.</summary>
	public bool SealProperties { get => sp == true; set => sp = value ? true : null; }

	/// <summary>Modifier <c>stereotype</c>.</summary>
	public bool DeclaresStereotype { get => st == true; set => st = value ? true : null; }

	/// <summary>Property <c>base</c>: a link to the base complex.</summary>
	public ModelLink BaseLink { get => bp; set { bp = value is null ? null : value as ShallowLink<ComplexModel> ?? ModelLink.Shallow<ComplexModel>(value.Identity); @base = null; } }

	/// <summary>The base complex, or <c>null</c> if there is none or it cannot be resolved.</summary>
	public ComplexModel Base => bp is null ? null : IsCaching ? @base ??= bp.TryLookup(this) : bp.TryLookup(this);

	IComplexModel IComplexModel.Base => Base;

	/// <summary>Property <c>mixin</c>: a comma separated list of complexes whose members are mixed in.</summary>
	public Str MixIn { get => mx; set { mx = value; mixInModels = null; } }

	/// <summary>The resolved mix-ins of <see cref="MixIn"/> (unresolvable names are left out).</summary>
	public IEnumerable<IComplexModel> MixInModels => IsCaching ? mixInModels ??= LookupMixIns() : LookupMixIns();

	IComplexModel[] LookupMixIns() => this.ParseMixIns().Select(m => ModelLink.Shallow<IComplexModel>((string)m).TryLookup(this)).Where(m => m != null).ToArray();

	public Expr Instruction { get => isx ?? Fallback?.Instruction ?? Str.Null; set => isx = value; }

	public Expr Summary { get => smx ?? Fallback?.Summary ?? Str.Null; set => smx = value; }

	public ExprI Constraint { get => cx ?? Fallback?.Constraint ?? Str.Null; set => cx = value; }

	public ExprI Invariant { get => ivx ?? Fallback?.Invariant ?? Str.Null; set => ivx = value; }

	public Expr ReadOnly { get => rox ?? Fallback?.ReadOnly ?? Str.Null; set => rox = value; }

	public Expr OnRefresh { get => orx ?? Fallback?.OnRefresh ?? Str.Null; set => orx = value; }

	public Expr Hidden { get => hx ?? Fallback?.Hidden ?? Str.Null; set => hx = value; }

	public ExprI ModelConstraint { get => mcx ?? Str.Null; set => mcx = value; }

	public Importance Importance { get => imp ?? Fallback?.Importance ?? Importance.@default; set => imp = value; }

	/// <summary>The values this complex gives to the <see cref="Property"/>s declared by its bases and mix-ins.</summary>
	public PropertyValues Values => (pv ??= new()).Hookup(this);

	public virtual string JsonModelFieldName => "$model";

	public virtual string JsonModelFieldValue => FullName;

	/// <summary>Whether the complex is abstract (see <see cref="IComplexModel.IsAbstract"/>).</summary>
	public bool IsAbstract => ((IComplexModel)this).IsAbstract();

	/// <summary>Whether the complex is read-only: <c>readonly: true</c>.</summary>
	public bool IsReadOnly => ReadOnly.Body == BooleanField.True;

	public IEnumerable<IMemberModel> Members => Children.OfType<IMemberModel>();

	/// <summary>The members of this complex, its base and its mix-ins; a member overrides the inherited member named by its
	/// <see cref="IMemberModel.Override"/>, or else the one with the same name.</summary>
	public IEnumerable<IMemberModel> AllMembers => GetAllMembers(new HashSet<ComplexModel>());

	public IEnumerable<Field> AllFields => AllMembers.OfType<Field>();

	public Field[] SummaryFields => this.GetSummaryFields().ToArray();

	List<IMemberModel> GetAllMembers(HashSet<ComplexModel> visiting)
	{
		if (!visiting.Add(this))
			throw new InvalidOperationException($"Circular inheritance or mix-in involving {this}.");
		try
		{
			var own = Members.ToList();
			var overridden = own.Select(m => m.Override ?? m.Name).ToHashSet();
			var inherited = new List<IMemberModel>();
			foreach (var super in MixInModels.Prepend(Base).Where(s => s != null))
				inherited.AddRange(super is ComplexModel c ? c.GetAllMembers(visiting) : super.AllMembers);
			return inherited.Distinct().Where(m => !overridden.Contains(m.Name)).Concat(own).ToList();
		}
		finally
		{
			visiting.Remove(this);
		}
	}
	#endregion

	#region IComplexModelAsync
	public async Task<IEnumerable<IMemberModel>> GetMembersAsync() => (await FindItemsAsync().NoSync()).OfType<IMemberModel>();

	public async Task<IComplexModel> GetBaseAsync() => bp is null ? null : await bp.TryLookupAsync(this).NoSync();
	#endregion

	#region storage
	protected internal override void IdentityDeserialize(string identity) => Name = identity;

	protected internal override async Task OnReadAsync()
	{
		if (IsCaching = IsUnderTypes)
		{
			await ((IModelElement)Parent!).AddChildAsync(this).NoSync();
			await SynthesizeChildrenLazilyAsync().NoSync();
			type ??= this.MapComplexToType();
		}
	}

	protected internal override Task OnUpdateAsync()
	{
		IModelElement.StopCaching(this);
		(@base, mixInModels) = (null, null);
		return base.OnUpdateAsync();
	}

	protected internal override Task OnAddAsync(Item clonedFrom)
	{
		AssertNameIsIdentifier();
		return Task.CompletedTask;
	}

	protected internal override Task OnAddedAsync(Item clonedFrom)
	{
		AssertNameIsIdentifier();
		return Task.CompletedTask;
	}

	void AssertNameIsIdentifier()
	{
		if (!Name.IsValidIdentifier())
			throw new ArgumentException($"'{Name}' is not a valid identifier, and cannot be used as the name of a(n) {this.GetClassifier()}.");
	}

	public virtual Task OnEndParsingAsync() => Task.CompletedTask;
	#endregion

	#region validation
	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		if (!Name.IsValidIdentifier())
			issues.Err($"'{Name}' is not a valid identifier.", this);
		if (!IsValidScope(Parent as IModelElement) && !(Parent is Modification m && IsValidScope(m.Target)))
			issues.Err($"Cannot be defined in {Parent}.", this);
		if (bp is not null)
		{
			try
			{
				var b = await bp.LookupAsync(this).NoSync();
				if (!IsValidBase(b))
					issues.Err($"Cannot derive from {b}.", this, properties.@base.ToString());
			}
			catch (Exception ex)
			{
				issues.Err(ex.Message, this, properties.@base.ToString());
			}
		}
		foreach (var mixIn in this.ParseMixIns())
		{
			try
			{
				var mixInModel = await ModelLink.Shallow<IComplexModel>((string)mixIn).LookupAsync(this).NoSync();
				if (mixInModel == (IComplexModel)this)
					issues.Err($"Cannot mix in itself.", this, properties.mixin.ToString());
			}
			catch (Exception ex)
			{
				issues.Err(ex.Message, this, properties.mixin.ToString());
			}
		}
		if (pv is not null)
		{
			try
			{
				foreach (var name in Values.Keys)
					if (!((IComplexModel)this).AllProperties.Any(p => p.Name == name))
						issues.Err($"'{name}' is not a property of {this}.", this);
			}
			catch (Exception ex)
			{
				issues.Err(ex.Message, this);
			}
		}
	}

	/// <summary>Whether this complex may be declared in <paramref name="scope"/>.</summary>
	protected virtual bool IsValidScope(IModelElement scope) => scope is Valsadex.Model or ComplexModel;

	/// <summary>Whether <paramref name="base"/> may be the base of this complex (same kind of complex).</summary>
	protected virtual bool IsValidBase(ComplexModel @base) => @base.GetType() == GetType() || GetType().IsSubclassOf(@base.GetType());
	#endregion

	#region change support
	public virtual IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		var n = (ComplexModel)newMel;
		if (cap != n.cap) yield return Modification.CreatePropertyChange(properties.caption, cap, n.cap);
		if (img != n.img) yield return Modification.CreatePropertyChange(properties.image, img, n.img);
		if (ux != n.ux) yield return Modification.CreatePropertyChange(properties.url, ux, n.ux);
		if (mux != n.mux) yield return Modification.CreatePropertyChange(properties.modelurl, mux, n.mux);
		if (!dsc.SeqEquals(n.dsc)) yield return Modification.CreatePropertyChange(properties.description, dsc, n.dsc);
		if (!dhx.SeqEquals(n.dhx)) yield return Modification.CreatePropertyChange(properties.diagramhint, dhx, n.dhx);
		if (a != n.a) yield return Modification.CreateModifierChange(modifiers.@abstract, a, n.a);
		if (sld != n.sld) yield return Modification.CreateModifierChange(modifiers.@sealed, sld, n.sld);
		if (sp != n.sp) yield return Modification.CreateModifierChange(modifiers.sealproperties, sp, n.sp);
		if (st != n.st) yield return Modification.CreateModifierChange(modifiers.stereotype, st, n.st);
		if (bp != n.bp) yield return Modification.CreatePropertyChange(properties.@base, bp, n.bp);
		if (mx != n.mx) yield return Modification.CreatePropertyChange(properties.mixin, mx, n.mx);
		if (isx != n.isx) yield return Modification.CreatePropertyChange(properties.instruction, isx, n.isx);
		if (smx != n.smx) yield return Modification.CreatePropertyChange(properties.summary, smx, n.smx);
		if (cx != n.cx) yield return Modification.CreatePropertyChange(properties.constraint, cx, n.cx);
		if (ivx != n.ivx) yield return Modification.CreatePropertyChange(properties.invariant, ivx, n.ivx);
		if (rox != n.rox) yield return Modification.CreatePropertyChange(properties.@readonly, rox, n.rox);
		if (orx != n.orx) yield return Modification.CreatePropertyChange(properties.onrefresh, orx, n.orx);
		if (hx != n.hx) yield return Modification.CreatePropertyChange(properties.hidden, hx, n.hx);
		if (mcx != n.mcx) yield return Modification.CreatePropertyChange(properties.modelconstraint, mcx, n.mcx);
		if (imp != n.imp) yield return Modification.CreatePropertyChange(properties.importance, imp, n.imp);
		var (pvs, npvs) = (SerializePropertyValues(pv), SerializePropertyValues(n.pv));
		if (pvs != npvs) yield return Modification.CreatePropertyChange(properties.property, pvs, npvs);
	}

	static string SerializePropertyValues(PropertyValues values) => values is null ? null : ((ICustomSerializable)values).OnSerialize();

	bool ApplyPropertyValues(Modification modification)
	{
		var pvs = SerializePropertyValues(pv);
		if (!modification.Apply(properties.property, ref pvs))
			return false;
		pv = null;
		if (pvs is not null)
		{
			pv = new();
			((ICustomSerializable)pv).OnDeserialize(pvs);
		}
		return true;
	}

	public virtual bool ApplyChanges(Modification modification)
	{
		var changed = modification.Apply(properties.caption, ref cap)
			| modification.Apply(properties.image, ref img)
			| modification.Apply(properties.url, ref ux)
			| modification.Apply(properties.modelurl, ref mux)
			| modification.Apply(properties.description, ref dsc)
			| modification.Apply(properties.diagramhint, ref dhx)
			| modification.Apply(modifiers.@abstract, ref a)
			| modification.Apply(modifiers.@sealed, ref sld)
			| modification.Apply(modifiers.sealproperties, ref sp)
			| modification.Apply(modifiers.stereotype, ref st)
			| modification.Apply(properties.@base, ref bp)
			| modification.Apply(properties.mixin, ref mx)
			| modification.Apply(properties.instruction, ref isx)
			| modification.Apply(properties.summary, ref smx)
			| modification.Apply(properties.constraint, ref cx)
			| modification.Apply(properties.invariant, ref ivx)
			| modification.Apply(properties.@readonly, ref rox)
			| modification.Apply(properties.onrefresh, ref orx)
			| modification.Apply(properties.hidden, ref hx)
			| modification.Apply(properties.modelconstraint, ref mcx)
			| modification.Apply(properties.importance, ref imp)
			| ApplyPropertyValues(modification);
		if (changed)
			(@base, mixInModels) = (null, null);
		return changed;
	}

	public virtual StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		AppendPropertyValues(sb.AppendProperty(indentation, properties.caption, cap)
			.AppendProperty(indentation, properties.image, img)
			.AppendProperty(indentation, properties.url, ux)
			.AppendProperty(indentation, properties.modelurl, mux)
			.AppendMultilineProperty(indentation, properties.description, dsc)
			.AppendMultilineProperty(indentation, properties.diagramhint, dhx)
			.AppendModifier(indentation, modifiers.@abstract, a)
			.AppendModifier(indentation, modifiers.@sealed, sld)
			.AppendModifier(indentation, modifiers.sealproperties, sp)
			.AppendModifier(indentation, modifiers.stereotype, st)
			.AppendProperty(indentation, properties.@base, bp)
			.AppendProperty(indentation, properties.mixin, mx)
			.AppendProperty(indentation, properties.instruction, isx)
			.AppendProperty(indentation, properties.summary, smx)
			.AppendProperty(indentation, properties.constraint, cx)
			.AppendProperty(indentation, properties.invariant, ivx)
			.AppendProperty(indentation, properties.@readonly, rox)
			.AppendProperty(indentation, properties.onrefresh, orx)
			.AppendProperty(indentation, properties.hidden, hx)
			.AppendProperty(indentation, properties.modelconstraint, mcx)
			.AppendProperty(indentation, properties.importance, imp), indentation);

	/// <summary>Appends the <see cref="Values"/> as <c>name: value</c> lines, the way they are declared.</summary>
	StringBuilder AppendPropertyValues(StringBuilder sb, string indentation)
	{
		if (SerializePropertyValues(pv) is not null)
			foreach (var (name, value) in Values)
				sb.Append(indentation).AppendLine($"{name}: {value}");
		return sb;
	}

	public virtual bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
	{
		properties.caption => cap is not null,
		properties.description => dsc is not null,
		properties.diagramhint => dhx is not null,
		properties.image => img != null,
		properties.modelurl => mux.HasValue,
		properties.url => ux.HasValue,
		properties.@base => bp is not null,
		properties.mixin => mx is not null,
		properties.instruction => isx.HasValue,
		properties.summary => smx.HasValue,
		properties.constraint => cx.HasValue,
		properties.invariant => ivx.HasValue,
		properties.@readonly => rox.HasValue,
		properties.onrefresh => orx.HasValue,
		properties.hidden => hx.HasValue,
		properties.modelconstraint => mcx.HasValue,
		properties.importance => imp.HasValue,
		properties.property => SerializePropertyValues(pv) is not null,
		modifiers.@abstract => a == true,
		modifiers.@sealed => sld == true,
		modifiers.sealproperties => sp == true,
		modifiers.stereotype => st == true,
		_ => false
	};
	#endregion
}
