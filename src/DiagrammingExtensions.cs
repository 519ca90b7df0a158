/*
 * Builds the text of diagram nodes and edges into a StringBuilder: keywords for element kinds,
 * identifiers with separators turned into underscores, parameter lists, field and class labels
 * with one-character markers, and HTML-like labels whose expressions are escaped. Every method
 * appends to the builder it receives and returns it, so calls chain, and several build on others,
 * such as AppendLink ending with AppendHints.
 */
using System.Text;

namespace Valsadex;

using static Keywords.properties;

internal static class DiagrammingStringBuilderExtensions
{
		/// <summary>
		/// Maps the element's runtime type to its classifier keyword; any other type throws, since
		/// throwing null raises a NullReferenceException.
		/// </summary>
		public static StringBuilder AppendType(this StringBuilder sb, IModelElement mel)
																														=>	sb.Append(mel switch
																															{	Library		=> Keywords.classifiers.library,
																																SiteModel	=> Keywords.classifiers.site,
																																AreaModel	=> Keywords.classifiers.area,
																																AssociationModel	=> Keywords.classifiers.association,
																																EntityModel	=> Keywords.classifiers.entity,
																																ClassModel	=> Keywords.classifiers.@class,
																																EnumerationModel	=> Keywords.classifiers.enumeration,
																																_ => throw null!
																															});

		/// <summary>
		/// An AnyModel writes AnyModel.Any and, as a side effect, sets Engine.anyEntity. Without
		/// full names the form is _handle_name, where the handle is the element's own for a cluster
		/// and its parent's otherwise, so equal names under different parents stay distinct: parent
		/// handle 7 and name Order give _7_Order.
		/// </summary>
		public static StringBuilder AppendName(this StringBuilder sb, IModelElement mel, bool cluster = false)
																						{	if (mel is AnyModel)
																								{	Engine.anyEntity = true;
																									return sb.Append(AnyModel.Any);
																								}

																							if (!Engine.fullNames)
																							return sb.Append('_').Append((cluster ? (Item)mel : ((Item)mel).Parent).Handle.Value).Append('_').Append(mel.Name);

																					// A full name starting with a colon falls back to
																					// the plain name.
																					Str fullName = mel.FullName;	
																					if (fullName.StartsWith((Str)":"))
																					fullName = mel.Name;

																							// Replacements start at l so text already in the
																							// builder is untouched; colon, backslash, dot, slash
																							// and hyphen each become an underscore, so a.b:c-d
																							// becomes a_b_c_d.
																							int	l = sb.Length;
																							return sb.AppendStr(fullName)
																												.Replace(':', '_', l, sb.Length - l)
																												.Replace('\\', '_', l, sb.Length - l)
																												.Replace('.', '_', l, sb.Length - l)
																												.Replace('/', '_', l, sb.Length - l)
																												.Replace('-', '_', l, sb.Length - l);
																						}

		/// <summary>
		/// Writes a parenthesized, comma-separated list with an optional escaped {constraint}
		/// before and =default after each name. A clipFrom of zero disables clipping; otherwise,
		/// before each parameter, once the builder is longer than clipFrom plus
		/// ClipMultilinePropertiesTo an ellipsis ends the list, so the parameter that crosses the
		/// limit is still written whole and the closing parenthesis always follows.
		/// </summary>
		public static StringBuilder AppendParameters(this StringBuilder sb, ICallable callable, int clipFrom)
																						{	bool	first = true;
																							sb.Append('(');
																							foreach (Parameter param in callable.Parameters)
																							{	  	if (clipFrom != 0 && sb.Length > clipFrom + StringBuilderExtensions.ClipMultilinePropertiesTo)
																										{	sb.Append('…');
																											break;
																										}
																									if (first)
																									first = false;
																									else
																									sb.Append(", ");
																									if (param.Declares(constraint))
																									sb.Append('{').AppendExpression(param.Constraint.Body).Append('}');
																									sb.Append(param.Name);
																									if (param.Declares(@default))
																									sb.Append('=').AppendExpression(param.Default);
																							}
																							sb.Append(')');
																							return sb;
																						}

		/// <summary>
		/// Writes prefix markers in fixed order (= for an identity field of an entity, backslash
		/// for initialization, | for a true default, / for an expression, ◇ for an owning end),
		/// then the field text, italic when abstract, then suffixes: * for multiline text, [] for a
		/// list or [key] for a map, the propagation after an arrow, and the link's entity and
		/// mix-in. An identity list field gets = before its text and [] after it.
		/// </summary>
		public static StringBuilder AppendFieldLabel(this StringBuilder sb, Field field)
																						{	if (field is not EndField && field.ComplexModel is EntityModel rm && rm.IdentityFields.Contains(field))
  																							sb.Append('=');
  																						if ((bool)field.Initialization)
  																		  					sb.Append('\\');
  																						if (field.DefinesDefaultValue && (bool)field.Default)
  																							sb.Append('|');
  																						if ((bool)field.Expression)
  																							sb.Append('/');
  																						if (field is EndField ef && ef.IsOwning)
  																							sb.Append('◇');
  																						// A renamed override shows old -&gt; new, with the
  																						// arrow escaped for the label markup; the ! fallback
  																						// marker is only written in the other branch.
  																						if (field.Override is string overridden && overridden != field.Name)
  																							sb.AppendText($"{overridden} -&gt; {field.Name}", field.Abstract);
  																						else
  																						{	if (field.Fallback is not null)
  																								sb.Append('!');
  																							sb.AppendText(field.ToString()!, field.Abstract); //---- Abstraction is decorated by <i> ... </i> tags.
  																						}
  																						if (field is TextField tfl && tfl.IsMultiline)
  																							sb.Append('*');
  																						if (field.IsList)
  																							sb.Append("[]");
  																						else if (field.IsMap)
  																							sb.Append($"[{field.MapKeyName}]");
  																						if (field.Propagation is not null)
  																							sb.Append(" ↷").Append(field.Propagation);
  																						// Entity and mix-in show only when the entity name
  																						// differs from the field name or a mix-in is set:
  																						// entity Person with mix-in Audit gives " :
  																						// Person:Audit", and a null entity with mix-in X
  																						// gives " : :X".
  																						if (field is LinkField lf && ((lf.Entity is not null && lf.Entity.Name != lf.Name) || !lf.MixIn.IsNullOrWhitespace()))
  																							sb.Append(" : ").Append($"{lf.Entity?.Name}{(lf.MixIn.IsNullOrWhitespace() ? null : $":{lf.MixIn}")}");
  																						return sb;
  																					}

		/// <summary>
		/// Null or whitespace text writes nothing; italic text is wrapped in &lt;i&gt; tags and
		/// followed by a non-breaking space. The text is not escaped, unlike in AppendExpression.
		/// </summary>
		public static StringBuilder AppendText(this StringBuilder sb, string text, bool italic = false)
																						=>		string.IsNullOrWhiteSpace(text) ? sb :
																								italic ? sb.Append("<i>").Append(text).Append("</i>&nbsp;") :
																								sb.Append(text);

		/// <summary>
		/// Writes the stereotype line, then for entities | when defaulted and / when read-only,
		/// then the name, bold for areas and italic when abstract.
		/// </summary>
		public static StringBuilder AppendLabelContent(this StringBuilder sb, IComplexModel complex, bool inheritedMembers)
																						{	sb.AppendStereoType(complex, inheritedMembers);
																  						if (complex is EntityModel rm)
																  						{	if (rm.IsDefaulted)		sb.Append('|');
                                                                                            if (rm.IsReadOnly)		sb.Append('/');
																  						}
																					if (complex is AreaModel)
																					sb.Append("<b>");
																	        	    sb.AppendText(complex.Name, complex.IsAbstract());
																					if (complex is AreaModel)
																					sb.Append("</b>");
																					return sb;
																				}

		/// <summary>
		/// Falls back to the classifier of the element's runtime type when no stereotype is set;
		/// inheritedMembers chooses GetAllMixIns over ParseMixIns, and any mix-ins follow a colon,
		/// comma-joined, as in «singleton,S:A,B»&lt;br/&gt; for stereotype S.
		/// </summary>
		public static StringBuilder AppendStereoType(this StringBuilder sb, IComplexModel complex, bool inheritedMembers)
																						{	sb.Append('«');
																							if (complex is EntityModel e && complex is not ContainerModel && !e.IsAbstract && !e.IsMultiple)
																							sb.Append("singleton,");
																							sb.Append(complex.GetStereotype()?.Name ?? complex.GetType().GetClassifier().ToString());
																							var mixIns = inheritedMembers ? complex.GetAllMixIns() : complex.ParseMixIns();
																							if (mixIns.Any())
																							sb.Append(':').Append(string.Join(',', mixIns));
																							sb.Append('»').Append("<br/>");
																							return sb;
																						}

		/// <summary>
		/// Writes nothing when there are no lines or all are blank; otherwise every line, blank
		/// ones included, is escaped and separated by &lt;br/&gt;, and italic wraps the whole block
		/// once. The sequence is enumerated up to three times, so it must yield the same lines each
		/// time.
		/// </summary>
		public static StringBuilder AppendLines(this StringBuilder sb, IEnumerable<Str> lines, bool italic = false)
																						{	if (lines.Any() && !lines.All(l=>l.IsNullOrWhitespace))
																							{	if (italic)
																								sb.Append("<i>");
																								//------------------------
																								bool	first = true;
																								foreach (Str line in lines)
																								{	if (first)
																										first = false;
																									else
																										sb.Append("<br/>");
																									sb.AppendExpression(line, false);
																								}
																								//------------------------
																								if (italic)
																								sb.Append("</i>");
																							}
																							return sb;
																						}

		/// <summary>
		/// Escapes only the newly appended text. &amp; is replaced first; done later, it would turn
		/// the &amp; of &amp;lt; into &amp;amp;lt;. So a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
		/// Italic inserts &lt;i&gt; at l, before the escaped text.
		/// </summary>
		public static StringBuilder AppendExpression(this StringBuilder sb, Str expression, bool italic = false)
																						{	if (!expression.IsNullOrWhitespace)
																							{	int	l = sb.Length;
																								sb.AppendStr(expression).Replace("&", "&amp;", l, sb.Length - l)
																									.Replace("<", "&lt;", l, sb.Length - l)
																									.Replace(">", "&gt;", l, sb.Length - l)
																									.Replace("\"", "&quot;", l, sb.Length - l);
																								if (italic)
																								sb.Insert(l, "<i>").Append("</i>");
																							}
																							return sb;
																						}

		/// <summary>
		/// Writes label=&lt;...&gt; for an edge, colon-joining its parts, then the multiplicity
		/// with no separator, then the hints. With one target the link name shows only when it
		/// differs from the target's and its stereotype's names, and the link's entity plus mix-in
		/// only for a set mix-in differing from the link name and the target's mix-in; with several
		/// targets the link name always shows. A link boss to one target Person, no mix-in, gives
		/// label=&lt;boss&gt; .
		/// </summary>
		public static StringBuilder AppendLink(this StringBuilder sb, LinkField link, Multiplicity? multiplicity = null)
																						{	sb.Append("label=<");
																							List<object> context = [];
																							//----------------------------
																							if (link.ImmediateTargets.Count == 1)
																							{	EntityModel	target = link.ImmediateTargets[0];
																								var stereotype = target.GetStereotype();
																								if (link.Name != target.Name && link.Name != stereotype?.Name)
																								context.Add(link);
																								if (!string.IsNullOrWhiteSpace(link.MixIn) && link.MixIn != link.Name && link.MixIn != target.MixIn)
																								{	context.Add(link.Entity!);
																									if (!string.IsNullOrWhiteSpace(link.MixIn))
																									context.Add(link.MixIn);
																								}
																							}
																							else
																							{	context.Add(link);
																								if (link.Entity!.Name != link.Name)
																								context.Add(link.Entity);
																								if (!string.IsNullOrWhiteSpace(link.MixIn) && link.MixIn != link.Name)
																								context.Add(link.MixIn);
																							}
																							//------------------------
																							bool	first = true;
																							foreach (object item in context)
																							{	if (first)
																									first = false;
																								else
																									sb.Append(':');
																								switch (item)
																								{	case EntityModel e:		sb.AppendText(e.Name, e.IsAbstract);
																															break;
																									case LinkField l: 		sb.Append(((ModelItem)l).Name);
																															break;
																									// Strings, here the mix-in, are written as they are.
																									default:				sb.Append(item);
																															break;
																								}
																							}
																							if (multiplicity.HasValue)
																							sb.Append(multiplicity.ToString());
																							//------------------------
																							return sb.Append("> ").AppendHints(link);
																						}

		/// <summary>
		/// Writes each remaining hint that lacks the cluster prefix, with a leading space, after
		/// the label.
		/// </summary>
		public static StringBuilder AppendHints(this StringBuilder sb, IModelElement mel)
																						{	mel.VisitHints(hint =>
																							{	if (!hint.StartsWith(DiagramHints.ClusterPrefix))
																									sb.Append(' ').Append(hint);
																							});
																							return sb;
																						}

		/// <summary>
		/// The counterpart for clusters: only prefixed hints, with the prefix cut off, so
		/// cluster:style=filled writes " style=filled".
		/// </summary>
		public static StringBuilder AppendClusterHints(this StringBuilder sb, IModelElement mel)
																						{	mel.VisitHints(hint =>
																							{	if (hint.StartsWith(DiagramHints.ClusterPrefix))
																									sb.Append(' ').Append(hint[DiagramHints.ClusterPrefix.Length..]);
																							});
																							return sb;
																						}
}
