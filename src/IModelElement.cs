using static Valsadex.Keywords;
using System.Collections;
using System.Text;

namespace Valsadex
{
	// Summary:
	//     Represents a named element in a model, organized into a tree of Models.
	public interface IModelElement : IItem
	{
		/// <summary>Gets or sets whether child <see cref="IModelElement"/>s and other resources are cached during reading.</summary>
		bool IsCaching { get; internal set; }

		/// <summary>The first child <see cref="IModelElement"/>, or null if there is none.</summary>
		IModelElement FirstChild { get; protected set; }

		/// <summary>The next sibling <see cref="IModelElement"/>, or null if there is none. If not null, this has the same
		/// <see cref="IItem.Parent"/> as the next sibling.</summary>
		IModelElement Sibling { get; protected set; }

		/// <summary>Enumerates the child <see cref="IModelElement"/>s.</summary>
		/// <returns>An <see cref="IEnumerable{T}"/> of <see cref="IModelElement"/>s.</returns>
		IEnumerable<IModelElement> Children { get; }

		/// <summary>Enumerates the child <see cref="IModelElement"/>s, and all <see cref="IModelElement"/>s below those, to any depth.</summary>
		/// <returns>An <see cref="IEnumerable{T}"/> of <see cref="IModelElement"/>s.</returns>
		IEnumerable<IModelElement> Descendants { get; }

		/// <summary>The name, which uniquely identifies a child <see cref="IModelElement"/> among its siblings.</summary>
		string Name { get; set; }

		/// <summary>Gets or sets the caption to be displayed to users.</summary>
		string Caption { get; set; }

		/// <summary>Gets or sets an image to represent the element, stored as a <a href="https://developer.mozilla.org/en-US/docs/Web/HTTP/Data_URIs">data URL</a>.</summary>
		Link<Blob> Image { get; set; }

		/// <summary>Gets or sets a, possibly multilingual, description to accompany the item in Model Explorer.</summary>
		Str[] Description { get; set; }

		/// <summary>Gets or sets a hint for the diagramming tool on how to arrange entities</summary>
		string[] DiagramHint { get; set; }

		/// <summary>The system-wide unique name of the element, composed of this element's <see cref="Name"/> and its ancestor's names,
		/// each separated by "\".</summary>
		string FullName { get; }

		/// <summary>Gets or sets a URL, optionally based on a placeholderto use as navigation target when a particular instance of this type is referenced
		/// without extension columns being included.</summary>
		Expr Url { get; set; }

		/// <summary>Gets or sets a URL, optionally based on a placeholder, to use when navigating to session's model item from another model.</summary>
		Expr ModelUrl { get; set; }

		/// <summary>Returns a string to use when creating a new instance of this element in a <see cref="Valsadex.UI.ModelGraph.ComposedGraph{T}"/>.</summary>
		string NewCaption { get; }

		/// <summary>Performs final processing after the whole model has been parsed.</summary>
		/// <returns>A <see cref="Task"/> which can be awaited.</returns>
		Task OnEndParsingAsync();

		/// <summary>Enumerates changes resulting from a change in this <see cref="IModelElement"/>.</summary>
		/// <param name="newMel">The new version of the model element.</param>
		/// <returns>An <see cref="IEnumerable{T}"/> of <see cref="Modification.Change"/>s.</returns>
		IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel);

		/// <summary>Applies the specified <see cref="Modification"/> to this <see cref="IModelElement"/>.</summary>
		/// <param name="modification">The <see cref="Modification"/> to apply.</param>
		/// <returns><c>true</c> if any change was made; otherwise <c>false</c>.</returns>
		bool ApplyChanges(Modification modification);

		/// <summary>Appends the textual representations of the properties of the <see cref="IModelElement"/>.</summary>
		/// <param name="sb">The <see cref="StringBuilder"/> to append to.</param>
		/// <param name="indentation">The indentation to apply.</param>
		/// <returns>The <see cref="StringBuilder"/>.</returns>
		StringBuilder AppendProperties(StringBuilder sb, string indentation);

		/// <summary>Returns whether the <see cref="IModelElement"/> explicitly declares the specified property or modifier.</summary>
		/// <param name="propertyOrModifier">An <see cref="Enum"/> that identifies the property or modifier to test.</param>
		/// <returns><c>true</c> if the specified property or modifier is explicitly declared; otherwise <c>false</c>.</returns>
		bool Declares(Enum propertyOrModifier);

		/// <summary>Clears the caching flags in the specified <see cref="IModelElement"/> and all its ancestors.</summary>
		/// <param name="modelElement">The <see cref="IModelElement"/>.</param>
		public static void StopCaching(IModelElement modelElement)
		{
			if (modelElement.IsCaching)
			{
				var model = modelElement as Model ?? modelElement.GetAncestor<Model>()!;
				foreach (var m in model.SelfAndSiblings)
				{
					foreach (var e in m.Descendants)
					{
						e.IsCaching = false;
					}
					m.IsCaching = false;
				}
			}
		}

		/// <summary>Adds an <see cref="IModelElement"/> to the <see cref="IModelElement"/> and links it into the logical tree.</summary>
		/// <param name="child">The <see cref="IModelElement"/> to add.</param>
		/// <returns>A <see cref="Task"/> that can be awaited.</returns>
		public async Task AddChildAsync(IModelElement child)
		{
			if (FirstChild is IModelElement mel)
			{
				while (mel.Sibling is not null)
				{
					mel = mel.Sibling;
				}
				mel.Sibling = child;
			}
			else
			{
				FirstChild = child;
			}
			await ((Item)child).FindItemsAsync(".*", 1).NoSync();
		}

		/// <summary>Enumerates the child <see cref="IModelElement"/>s.</summary>
		/// <returns>An <see cref="IEnumerable{T}"/> of <see cref="IModelElement"/>s.</returns>
		public IEnumerable<IModelElement> GetChildren()
		{
			if (IsCaching)
			{
				var child = FirstChild;
				while (child is not null)
				{
					yield return child;
					child = child.Sibling;
				}
			}
			else
			{
				foreach (var child in ((Item)this).FindItemsAsync(".*", 1).Await().OfType<IModelElement>())
				{
					yield return child;
				}
			}
		}

		/// <summary>Enumerates the child <see cref="IModelElement"/>s, and all <see cref="IModelElement"/>s below those, to any depth.</summary>
		/// <returns>An <see cref="IEnumerable{T}"/> of <see cref="IModelElement"/>s.</returns>
		public IEnumerable<IModelElement> GetDescendants()
		{
			foreach (var child in GetChildren())
			{
				yield return child;
				foreach (var c in child.GetDescendants())
				{
					yield return c;
				}
			}
		}

		/// <summary>Determines if the <see cref="FullName"/> matches the specified identity name. This has the same effect as testing whether
		/// <see cref="FullName"/> ends in <c>"\" + </c><paramref name="identity"/>, but it is implemented with greater efficiency.</summary>
		/// <param name="identity">The full identity name to match against.</param>
		/// <returns><c>true</c> if the full name matches the specified identity; otherwise <c>false</c>.</returns>
		public bool Matches(string identity) => ModelElementExtensions.MatchesFullName(FullName, identity);
	}

	/// <summary>This class provides extension methods for <see cref="IModelElement"/>.</summary>
	public static class ModelElementExtensions
	{
		/// <summary>Determines if the full name matches the specified identity name. This has the same effect as testing whether
		/// the full name ends in <c>"\" + </c><paramref name="identity"/>, but it is implemented with greater efficiency.</summary>
		/// <param name="fullName">The full name of the <see cref="IModelElement"/>.</param>
		/// <param name="identity">The full identity name to match against.</param>
		/// <returns><c>true</c> if the full name matches the specified identity; otherwise <c>false</c>.</returns>
		public static bool MatchesFullName(string fullName, string identity)
		{
			var start = fullName.Length - identity.Length - 1;
			return start == -1 ? fullName == identity
				: start >= 0 && fullName[start] is '.' or ':' or '\\' && fullName[(start + 1)..] == identity;
		}

		/// <summary>Determines if the <see cref="IModelElement.FullName"/> matches the specified identity name.</summary>
		/// <param name="mel">The <see cref="IModelElement"/>.</param>
		/// <param name="identity">The full identity name to match against.</param>
		/// <returns><c>true</c> if the full name matches the specified identity; otherwise <c>false</c>.</returns>
		public static bool Matches(this IModelElement mel, string identity) => mel.Matches(identity);

		/// <summary>Determines the extent of the specified <see cref="IModelElement"/>. The extent consists of <see cref="IModelElement.FullName"/>
		/// with the last component removed.</summary>
		/// <param name="mel">The <see cref="IModelElement"/>.</param>
		/// <returns>A <see cref="string"/> consisting of full name, minus the last component.</returns>
		public static string GetExtent(this IModelElement mel)
		{
			var fullName = mel.FullName;
			return fullName[..Math.Max(0, fullName.Length - mel.Name.Length - 1)];
		}
	}
}
