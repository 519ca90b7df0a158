/*
 * Holds the properties shared by model elements (caption, description, diagram hint, image and two
 * URLs), with getters that fall back to Name or to the Fallback item. When read under types, an
 * item marks itself as caching and appends itself to its parent's child chain. Any update clears
 * caching for the whole model and its siblings. ComputeChanges, ApplyChanges, AppendProperties and
 * Declares all work on the raw backing fields, so inherited or defaulted values never count as
 * declared or changed.
 */
using static Valsadex.Serializer;
using System.Text;
using static Valsadex.Keywords;

namespace Valsadex
{
	/// <summary>A base class for model elements with serializable members.</summary>
	public abstract class ModelItem : Item, IModelElement
	{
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

		/// <summary>
		/// A null cap shows Name here, but only cap is diffed, written and printed.
		/// </summary>
		public string Caption { get => cap ?? Name; set => cap = value; }

		/// <summary>
		/// Example: Caption "Order" gives "&lt;new order&gt;".
		/// </summary>
		public string NewCaption => "<new " + Caption.ToLower() + ">";

		public Str[] Description { get => dsc; set => dsc = value; }

		public virtual string[] DiagramHint { get => dhx; set => dhx = value; }

		/// <summary>
		/// A parent that is not an IModelElement contributes nothing, so a root named Site yields
		/// "\Site" and its child Sales yields "\Site\Sales".
		/// </summary>
		public override string FullName => ((Parent as IModelElement)?.FullName) + '\\' + Name;

		public override string Identity => Name;

		public virtual ModelItem Fallback => null;

		public Link<Blob> Image { get => img ?? Fallback?.Image!; set => img = value; }

		/// <summary>
		/// Lookup order is the own value, then Fallback's, then Str.Null, so the getter never
		/// returns null.
		/// </summary>
		public Expr Url { get => ux ?? Fallback?.Url! ?? Str.Null; set => ux = value; }

		public Expr ModelUrl { get => mux ?? Fallback?.ModelUrl! ?? Str.Null; set => mux = value; }

		protected internal override void IdentityDeserialize(string identity) => Name = identity;

		protected internal override async Task OnReadAsync()
		{
			// The assignment sets IsCaching on every read. Only items under types then append
			// themselves to the end of the parent's sibling chain and synthesize their own
			// children.
			if (IsCaching = IsUnderTypes)
			{
				await ((IModelElement)Parent!).AddChildAsync(this).NoSync();
				await SynthesizeChildrenLazilyAsync().NoSync();
			}
		}

		protected internal override Task OnUpdateAsync()
		{
			// Clears caching before the base update runs, so later GetChildren calls query the
			// items instead of walking a chain that may be stale.
			IModelElement.StopCaching(this);
			return base.OnUpdateAsync();
		}

		protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
		{
			await base.OnCollectIssuesAsync(issues).NoSync();
			if (!Name.IsValidIdentifier())
			{
				issues.Err($"'{Name}' is not a valid identifier.", this);
			}
		}

		protected internal override Task OnAddAsync(Item clonedFrom)
		{
			// Adding throws on a bad name, whereas OnCollectIssuesAsync only records an issue.
			AssertNameIsIdentifier();
			return Task.CompletedTask;
		}

		void AssertNameIsIdentifier()
		{
			if (!Name.IsValidIdentifier())
			{
				throw new ArgumentException($"'{Name}' is not a valid identifier, and cannot be used as the name of a(n) {ItemType.RuntimeType.GetClassifierOrPrimitive()}.");
			}
		}

		protected internal override Task OnAddedAsync(Item clonedFrom)
		{
			AssertNameIsIdentifier();
			return Task.CompletedTask;
		}

		public virtual Task OnEndParsingAsync() => Task.CompletedTask;

		public virtual IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
		{
			var newItem = (ModelItem)newMel;
			if (cap != newItem.cap)
			{
				yield return Modification.CreatePropertyChange(properties.caption, cap, newItem.cap);
			}
			if (img != newItem.img)
			{
				yield return Modification.CreatePropertyChange(properties.image, img, newItem.img);
			}
			if (ux != newItem.ux)
			{
				yield return Modification.CreatePropertyChange(properties.url, ux, newItem.ux);
			}
			if (mux != newItem.mux)
			{
				yield return Modification.CreatePropertyChange(properties.modelurl, mux, newItem.mux);
			}
			if (!dsc.SeqEquals(newItem.dsc))
			{
				yield return Modification.CreatePropertyChange(properties.description, dsc, newItem.dsc);
			}
			if (!dhx.SeqEquals(newItem.dhx))
			{
				yield return Modification.CreatePropertyChange(properties.diagramhint, dhx, newItem.dhx);
			}
		}

		/// <summary>
		/// The non-short-circuit | makes every Apply run, even after an earlier one has reported a
		/// change.
		/// </summary>
		public virtual bool ApplyChanges(Modification modification) => modification.Apply(properties.caption, ref cap) |
			modification.Apply(properties.image, ref img) |
			modification.Apply(properties.url, ref ux) |
			modification.Apply(properties.modelurl, ref mux) |
			modification.Apply(properties.description, ref dsc) |
			modification.Apply(properties.diagramhint, ref dhx);

		public virtual StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
			sb.AppendProperty(indentation, properties.caption, cap).
			AppendProperty(indentation, properties.image, img).
			AppendProperty(indentation, properties.url, ux).
			AppendProperty(indentation, properties.modelurl, mux).
			AppendMultilineProperty(indentation, properties.description, dsc).
			AppendMultilineProperty(indentation, properties.diagramhint, dhx);

		/// <summary>
		/// Caption and diagram hint fall to the default arm and report false even when they are
		/// set.
		/// </summary>
		public virtual bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
		{
			properties.description => dsc is not null,
			properties.image => img != null,
			properties.modelurl => mux.HasValue,
			properties.url => ux.HasValue,
			_ => false,
		};
	}
}
