/*
 * Writes the entities of every deployment reachable through a moniker as indented text: a dataset
 * block per deployment, an entity-set block per concrete entity model, and a row per stored
 * entity. Everything is read inside one transaction. Fields are split into tabular ones, written
 * as a semicolon-separated template and one row per entity, and extra ones, written below each row
 * as indented "name = value" lines. Local functions share the string builder, the transaction and
 * the current deployment. GetErrorPropertyValue turns a failing field read into an ERROR-prefixed
 * string, so one bad value does not stop the export.
 */
namespace Valsadex {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using static System.Environment;

	/// <summary>
	/// Generates a dataset file for an instance. Primarily intended for
	/// test purposes, but also useful as a smoke test to extract raw
	/// data from running systems.
	/// </summary>
	public static class DataExporter {

		/// <summary>
		/// After exporting, location strings are relative to the location of
		/// the exported file and are prefixed with this value.
		/// </summary>
		public const string LinkPrefix = "@Items\\";

		/// <summary>
		/// Prefix of a value when a problem occurs when extracting a field
		/// from an item.
		/// </summary>
		public const string ERROR = "ERROR: ";

		/// <summary>
		/// Appends the data in the instance at the specified location to
		/// a string builder.
		/// </summary>
		/// <param name="sb">String builder to append to.</param>
		/// <param name="moniker">Location of data instance to export.</param>
		public static async Task<StringBuilder> AppendDataAsync(
			this StringBuilder sb,
			Moniker moniker) {

			// Each level is the previous one passed through Indent, giving five nesting depths for
			// the output.
			const string indent1 = "    ";
			var indent2 = indent1.Indent();
			var indent3 = indent2.Indent();
			var indent4 = indent3.Indent();
			var indent5 = indent4.Indent();

			// The transaction must stay open while writing, because link targets are loaded lazily
			// through it.
			using (var connection = await moniker.ConnectAsync().NoSync()) {
				using (var tx = await connection.CreateTransactionAsync().NoSync()) {
					
					var deployments = await tx.Items.FindItemsAsync<Deployment>().NoSync();
					foreach (var d in deployments) {
						sb.AppendLine($"{Tokens.constructs.dataset} {d.SiteModel.Name}");
						sb.AppendLine($"{indent1}{Tokens.attributes.deployment}: {d.Identity}");

						// The sort key puts plain entity models first (1), then associations whose
						// ends are all non-associations (2), then associations with an end that is
						// itself an association (3). Because LINQ ordering is stable, models
						// sharing a key keep their definition order.
						var models = new List<EntityModel>(
							from m in d.SiteModel.SelfAndReferencedModels
							from e in m.Descendants.OfType<EntityModel>()
							where !e.IsAbstract
							orderby e is not AssociationModel am
								? 1//----------Sort by context definition order and before associations.
								: !am.AllEnds.Any(end => end.Entity is AssociationModel)
								? 2//----------First associations
								: 3//----------Last qualified association
							select e
						);

						foreach (var em in models) {

							var dataSetHeaderWritten = false;
							Item parent = null;
							// Password text fields are dropped here, so they appear in neither the
							// rows nor the extra lines.
							var fields = em.AllFields
								.Where(f => f is not TextField { IsPassword: true });

							// Tabular fields must fit a list, be stored rather than computed, and
							// not be marked additional or excluded.
							var tabularizedFields = fields
								.Where(f => f.FitsList && !f.Expression
									&& f.Importance is not (Importance.additional or Importance.excluded))
								.ToArray();

							// Every other stored field becomes an extra field; expression fields
							// are never exported.
							var extraFields = fields
								.Except(tabularizedFields)
								.Where(f => !f.Expression)
								.ToArray();

							foreach (var e in await d.FindItemsAsync<Entity>(".*", uint.MaxValue, new[] { em }).NoSync()) {

								if (!e.IsSynthesized) {

									// An Area with no tabular fields is skipped only when it has
									// no stored values and the model has no extra fields. A single
									// extra field is enough to keep it.
									if (e is Area && !tabularizedFields.Any()) {
										if (!e.Values.Keys
											.Union(extraFields.Select(ep => ep.Name))
											.Any()) {
											//----------Don't serialize an Area object in a file
											//----------if there's nothing to say about any of its fields.
											continue;
										}
									}

									// The header is written lazily, at the first entity actually
									// emitted, so a model whose entities are all synthesized or
									// skipped gets no block.
									if (!dataSetHeaderWritten) {
										sb.AppendLine($"{indent1}{Tokens.constructs.entityset} {(em.IsMultiple
											? em.CollectionName
											: em.Name)}");

										// Areas name their model with the area attribute instead
										// of writing a parent line.
										parent = GetDataParent(e);
										if (e is Area) {
											sb.AppendLine($"{indent2}{Tokens.attributes.area}: {em.Name}");
										}
										else {
											// The deployment itself is written by its own
											// identity; any other parent is written relative to
											// the deployment.
											string relativeIdentity = (parent == d
												? d.Identity
												: parent.GetRelativeIdentity(d));
											sb.AppendLine($"{indent2}{Tokens.attributes.parent}: {relativeIdentity}");
											sb.AppendLine($"{indent2}{Tokens.attributes.entity}: {em.Name}");
										}

										sb.Append($"{indent2}{Tokens.attributes.template}: ");
										// With no tabular fields the template line stays empty.
										if (tabularizedFields.Any()) {
											var firstField = true;
											foreach (var tabularizedField in tabularizedFields) {
												if (firstField) {
													firstField = false;
												}
												else {
													sb.Append(';');
												}
												await AppendFieldListingAsync(tabularizedField).NoSync();
											}
											sb.AppendLine();
										}
										else {
											sb.AppendLine();
										}

										dataSetHeaderWritten = true;
										sb.AppendLine($"{indent2}{Tokens.attributes.data}:");
									}

									// A new parent and data sub-block is started whenever the data
									// parent differs from the previous entity's. For the first
									// entity it matches the header's parent, so nothing is
									// repeated.
									if (GetDataParent(e) != parent) {
										parent = GetDataParent(e);
										string relativeIdentity = (parent == d
											? d.Identity
											: parent.GetRelativeIdentity(d));
										sb.AppendLine($"{indent2}{Tokens.attributes.parent}: {relativeIdentity}");
										sb.AppendLine($"{indent2}{Tokens.attributes.data}:");
									}
									sb.Append(indent3);
									// For handle-identified models the handle leads the row,
									// followed by a semicolon when values follow, e.g.
									// "7;Alpha;3".
									if (em.IdentifiesByHandle) {
										sb.Append($"{e.Handle.Value}");
									}
									if (tabularizedFields.Any()) {
										if (em.IdentifiesByHandle) { sb.Append(';'); }
										var firstField = true;
										foreach (var tabularizedField in tabularizedFields) {
											if (firstField) {
												firstField = false;
											}
											else {
												sb.Append(';');
											}
											await AppendFieldValueAsync(e, tabularizedField).NoSync();
										}
										sb.AppendLine();
									}
									else {
										sb.AppendLine();
									}

									foreach (var extraField in extraFields) {
										await AppendFieldAsync(indent4, e, extraField).NoSync();
									}
								}
							}
						}

						// A defaulted or null value writes nothing, leaving an empty slot between
						// semicolons. A link whose target cannot be loaded is written as the
						// link's own text. A class value is written as its child values in braces.
						// A DateTimeOffset uses the round-trip "o" format and a DateOnly uses
						// yyyy-MM-dd, both in the invariant culture.
						async Task AppendFieldValueAsync(IComplex complex, Field field) {

							var v = GetErrorPropertyValue(complex, field, out var defaulted);
							if (!defaulted && v != null) {
								if (v is Link link) {
									await link.LazyTargetAsync(tx).NoSync();
									if (link.Target == null) {
										sb.Append(v.ToString());
									}
									else {
										sb.Append(link.Target.GetRelativeIdentity(d));
									}
								}
								else if (field is ClassField { Class: var cl } && v is Instance instance) {
									sb.Append('{');
									var firstChildField = true;
									foreach (var childField in cl.AllFields) {
										if (firstChildField) {
											firstChildField = false;
										}
										else {
											sb.Append(';');
										}

										await AppendFieldValueAsync(instance, childField).NoSync();
									}
									sb.Append('}');
								}
								else {
									sb.Append(string.Format(CultureInfo.InvariantCulture,
										(v is DateTimeOffset ? "{0:o}" : v is DateOnly ? "{0:yyyy-MM-dd}" : "{0}"),
										v));
								}
							}
						}
					}
					// Returning inside the using blocks disposes the transaction and connection
					// only after all output is built.
					return sb;
				}
			}

			// The template mirrors the row layout: a class field is written as its name followed
			// by its child names in braces, e.g. "Address{Street;City}".
			async Task AppendFieldListingAsync(Field field) {

				sb.Append(field.Name);
				if (field is ClassField { Class: var cl }) {
					sb.Append('{');
					var firstChildField = true;
					foreach (var childField in cl.AllFields) {
						if (firstChildField) {
							firstChildField = false;
						}
						else {
							sb.Append(';');
						}
						await AppendFieldListingAsync(childField).NoSync();
					}
					sb.Append('}');
				}
			}

			// With a null key the value is read from the field. With a key, the value passed in
			// element is one list or map item, written under that key. Keyed items never re-enter
			// the list or map branches, so they fall through to the class, text or plain branches.
			async Task AppendFieldAsync(string indent, IComplex complex, Field field, string key = null, object element = null) {

				var defaulted = false;
				var value = key == null ? GetErrorPropertyValue(complex, field, out defaulted) : element;
				if (!defaulted && value != null) {
					if (field.IsList && key == null) {
						sb.AppendLine($"{indent}{field.Name} =");
						var segmentIndent = indent.Indent();
						var i = 0;
						// List items are keyed by position, 0, 1, 2 and so on.
						foreach (var item in (IEnumerable)value) {
							await AppendFieldAsync(segmentIndent, complex, field, (i++).ToString(), item).NoSync();
						}
					}
					else if (field.IsMap && key == null) {
						sb.AppendLine($"{indent}{field.Name} =");
						var segmentIndent = indent.Indent();
						foreach (DictionaryEntry entry in (IDictionary)value) {
							await AppendFieldAsync(segmentIndent, complex, field, entry.Key.ToString(), entry.Value).NoSync();
						}
					}
					else if (field is ClassField { Class: var cl }) {
						sb.AppendLine($"{indent}{key ?? field.Name} =");
						var segmentIndent = indent.Indent();
						foreach (var childField in cl.AllFields) {
							await AppendFieldAsync(segmentIndent, (Instance)value, childField).NoSync();
						}
					}
					else if (field is TextField { IsMultiline: true }) {
						sb.AppendLine($"{indent}{key ?? field.Name} =");
						var segmentIndent = indent.Indent();
						// The text is split on the platform newline, a lone carriage return or a
						// line feed. Empty lines are kept because of StringSplitOptions.None, and
						// each line is written one level deeper.
						var lines = ((string)value).Split(
							new[] { NewLine, "\r", "\n" }, StringSplitOptions.None);

						for (int i = 0; i < lines.Length; i++) {
							string line = lines[i];
							sb.AppendLine($"{segmentIndent}{line}");
						}
					}
					else {
						// Plain values use the invariant culture's default format; the special
						// date formats of row values are not applied here.
						sb.AppendLine($"{indent}{key ?? field.Name} = {string.Format(CultureInfo.InvariantCulture, "{0}", value)}");
					}
				}
			}
		}

		/// <summary>
		/// Walks up parents, skipping anything that is neither a Deployment nor an Entity, so rows
		/// are grouped under the nearest entity or the deployment.
		/// </summary>
		private static Item GetDataParent(this Entity entity) {
			Item parent = entity.Parent;
			while (parent is not Deployment and not Entity) {
				parent = parent.Parent;
			}
			return parent;
		}

		internal static object GetErrorPropertyValue(
			IComplex complex,
			Field field,
			out bool defaulted) {

			try {
				return complex.GetValue(field, out defaulted);
			}
			catch (Exception x) {
				// The error text is reported as not defaulted, so callers write it like a real
				// value.
				defaulted = false;
				return $"{ERROR}\"{x.Message}\"";
			}
		}
	} // ------------------------------------------------------- DataExporter
} // ------------------------------------------------------ Valsadex
