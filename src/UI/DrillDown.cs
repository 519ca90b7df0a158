/*
 * Builds a drill-down table from observation trees by placing each observation's values into rows
 * keyed by column objects: anchors, facts, identities and dimension columns. Before creating a
 * column, the code first looks for a matching one in the anchor's SiblingsAndUp, matched by a
 * common base model or field path, so repeated observations share columns. AddAsync clears the
 * cached column list and then runs DoAddAsync. DoAddAsync recurses through inclusions, which share
 * the current row, and aggregations, which open new rows after the first, and it calls
 * AddDimensionsAsync. AddDimensionsAsync adds parent, identity, incoming-association, link and
 * field dimensions. The Columns getter lazily flattens the anchor tree from root, and the
 * AddSingleAggregations methods evaluate a field, then re-evaluate it once per collected
 * aggregation and add each filtered result.
 */
using System.Runtime.CompilerServices;
namespace Valsadex.UI
{
	public class DrillDown
	{
		/// <summary>
		/// Cached flat column list; it stays null until the Columns getter builds it, and AddAsync
		/// resets it so the next read rebuilds it.
		/// </summary>
		private IReadOnlyList<Column>? columns;
		/// <summary>
		/// Top anchor of the tree; it is set by the first DoAddAsync call, which receives a null
		/// anchor from AddAsync while root is still null.
		/// </summary>
		private Anchor? root;

		public IReadOnlyList<IRow>? Rows
			=> rows;

		/// <summary>
		/// Yields each dimension column whose chain of Anchor links reaches a column listed in the
		/// dimensions of root's first aggregate; the break keeps each dimension from being yielded
		/// more than once, and nothing is yielded while Columns is null.
		/// </summary>
		public IEnumerable<IDimension> PivotDimensions
		{
			get
			{
				if (this.Columns != null)
				{
					foreach (var dimension in this.Columns.OfType<IDimension>())
					{
						var cur = (Column?)dimension;
						while (cur != null)
						{
							if (root!.Aggregates!.FirstOrDefault()?.Dimensions!.Any(d => d == cur) == true)
							{
								yield return dimension;
								break;
							}
							cur = cur.Anchor;
						}
					}
				}
			}
		}

		/// <summary>
		/// Flattens depth-first: nested anchor dimensions are recursed and other dimensions added,
		/// then the anchor itself, its facts, then its inclusions and aggregates. Example: root
		/// with dimension D, fact F and aggregate A holding fact G gives [D, root, F, A, G].
		/// </summary>
		public IReadOnlyList<IColumn>? Columns
		{
			get
			{
				if (root == null)
				{
					return null;
				}
				else
				{
					if (columns == null)
					{
						var list = new List<Column>();
						void AddColumns(Anchor anchor)
						{
							foreach (var dim in anchor.Dimensions)
							{
								if (dim is Anchor nested)
								{
									AddColumns(nested);
								}
								else
								{
									list.Add((Column)dim);
								}
							}
							list.Add(anchor);
							foreach (var fact in anchor.Facts)
							{
								list.Add(fact);
							}
							foreach (var inc in anchor.Inclusions!)
							{
								AddColumns(inc);
							}
							foreach (var agg in anchor.Aggregates!)
							{
								AddColumns(agg);
							}
						}
						AddColumns(root);
						columns = list;
					}
					return columns;
				}
			}
		}

		/// <summary>
		/// The new observation may add columns, so the cache is dropped; the last existing row is
		/// passed so a new row key continues from it.
		/// </summary>
		public async Task<Anchor> AddAsync(Observation observation) {
			columns = null;
			return await DoAddAsync(observation, this.root!, null, rows.LastOrDefault()).NoSync();
		}

		// Observation.Entity == Anchor.Model
		private async Task<Anchor> DoAddAsync(Observation observation, Anchor? anchor, Row? row, Row? prevRow) {
			if (anchor == null)
			{
				anchor = new Anchor { Model = observation.Entity?.EntityModel };
				root ??= anchor;
			}
			else
			{
				anchor.Model = observation.Entity?.EntityModel;
			}

			if (row == null)
			{
				// Row keys count up from the previous row's key, or start at 0 when there is none;
				// prevRow.Key 4 gives 5.
				rows.Add(row = new Row(((int?)prevRow?.Key ?? -1) + 1));
			}

			row[anchor] = observation;
			// A top-level observation that is itself aggregated is also recorded under the root
			// column, and root takes its entity's model.
			if (observation.InclusionLevel == 0 && observation.AggregationLevel > 0)
			{
				if (observation.Entity != null)
				{
					root!.Model = observation.Entity.EntityModel;
				}
				row[root!] = observation;
			}

			// Collects the outermost observation's entity, plus, for an association, the targets
			// of its non-null end links; AddDimensionsAsync excludes these so the source objects
			// are not repeated as dimensions.
			var skipLinks = new List<Entity>();
			var top = observation;
			while (top.Parent != null)
			{
				top = top.Parent;
			}
			skipLinks.Add(top.Entity!);
			if (top.Entity is Association association)
			{
				foreach (var end in association.AssociationModel!.AllEnds)
				{
					if (association.Values!.TryGetValue(end.Name, out var value)
						&& value is Link link
						&& !link.IsNull
						&& await link.LazyTargetAsync(association.Transaction).NoSync() is Entity instance)
					{
						skipLinks.Add(instance);
					}
				}
			}

			if (observation.Values != null)
			{
				var entity = observation.Entity!;

				// add identity dimension
				if (entity is Association || (entity.EntityModel!.IsMultiple && entity.EntityModel.IdentityFieldName == null))
				{
					// Reuses the first Identity fact found walking SiblingsAndUp whose model
					// shares a base with this entity's model; the loop stops at the first hit.
					Identity? identity = null;
					foreach (var sibling in anchor.SiblingsAndUp)
					{
						if (identity != null)
						{
							break;
						}
						identity = sibling.Facts.GetSingleOrDefault(f => f is Identity i && i.Model.FindCommonBase(entity.EntityModel) != null) as Identity;
					}
					if (identity == null)
					{
						identity = new Identity { Anchor = anchor, Model = entity.EntityModel };
					}
					else
					{
						identity.Model = entity.EntityModel;
					}
					// A reused identity takes the latest model, so a column shared by related
					// models reflects the most recent one.
					row[identity] = entity;
				}

				// add fact columns
				foreach (var (path, value) in observation.Values)
				{
					// Null values are not stored, and paths ending in a class field are skipped
					// because the nested instance is not itself a fact value.
					if (value != null && path[^1] is not ClassField)
					{
						Fact? fact = null;
						foreach (var sibling in anchor.SiblingsAndUp)
						{
							if (fact != null)
							{
								break;
							}
							fact = sibling.Facts.GetSingleOrDefault(c => c is Fact f && FieldExtensions.FindCommonBase(f.Path, path) != null) as Fact;
						}
						if (fact == null)
						{
							fact = new Fact { Anchor = anchor, Path = path };
						}
						else
						{
							fact.Path = path;
						}
						row[fact] = value;
					}
				}
			}

			// add dimension columns
			await AddDimensionsAsync(anchor, observation.Entity!, row, skipLinks.ToArray()).NoSync();

			// inclusions
			if (observation.Inclusions != null) 
			{
				// Inclusions fill the same row and keep prevRow; their anchor is looked up among
				// the Inclusions of SiblingsAndUp, or a new one is created with this anchor as
				// Includer.
				foreach (var inclusion in observation.Inclusions!)
				{
					Anchor? parentAnchor = null;
					foreach (var sibling in anchor.SiblingsAndUp)
					{
						if (parentAnchor != null)
						{
							break;
						}
						parentAnchor = sibling.Inclusions!.GetSingleOrDefault(i => i != null && i.Model.FindCommonBase(inclusion.Entity?.EntityModel) != null);
					}
					if (parentAnchor == null)
					{
						parentAnchor = new Anchor { Includer = anchor, Model = inclusion.Entity?.EntityModel };
					}
					else
					{
						parentAnchor.Model = inclusion.Entity?.EntityModel;
					}
					await DoAddAsync(inclusion, parentAnchor, row, prevRow).NoSync();
				}
			}

			// aggregations
			if (observation.Aggregations != null) 
			{
				// Only the first aggregation of a level-0 observation fills the current row; each
				// later one, and every one at deeper levels, opens a new row after row. Example:
				// level 0 on row 0 with three aggregations fills rows 0, 1 and 2.
				var first = observation.AggregationLevel == 0;
				foreach (var aggregation in observation.Aggregations)
				{
					var childAnchor = anchor.Aggregates!.GetSingleOrDefault(a => a.Model.FindCommonBase(aggregation.Entity?.EntityModel) != null);
					if (childAnchor == null)
					{
						childAnchor = new Anchor { Anchor = anchor, Model = aggregation.Entity?.EntityModel };
					}
					else
					{
						childAnchor.Model = aggregation.Entity?.EntityModel;
					}
					await DoAddAsync(aggregation, childAnchor, first ? row : null, first ? prevRow : row).NoSync();
					// After each aggregation the last row becomes the base, because the recursion
					// may have appended several rows.
					prevRow = row;
					row = rows[^1];
					first = false;
				}
			}

			return anchor;
		}

		/// <summary>
		/// For an entity, adds its parent (unless Area), an identity when needed and
		/// incoming-association dimensions; for any complex it then adds field dimensions. It
		/// recurses into parents, associated sources, link targets and nested instances, all
		/// writing into the same row.
		/// </summary>
		private async Task AddDimensionsAsync(Anchor anchor, IComplex complex, Row row, Entity[] skipLinks) {

			if (complex is Entity entity)
			{
				// parent dimension
				if (entity.FindAncestor<Entity>() is { } parent and not Area)
				{
					// The parent becomes a DimensionAnchor, matched by common base model among
					// SiblingsAndUp dimensions, and its own dimensions are added beneath it.
					Anchor? containerAnchor = null;
					foreach (var sibling in anchor.SiblingsAndUp)
					{
						if (containerAnchor != null)
						{
							break;
						}
						containerAnchor = (Anchor?)sibling.Dimensions.GetSingleOrDefault(d => d is Anchor a && a.Model.FindCommonBase(parent.EntityModel) != null);
					}
					if (containerAnchor == null)
					{
						containerAnchor = new DimensionAnchor { Anchor = anchor, Model = parent.EntityModel };
					}
					else
					{
						containerAnchor.Model = parent.EntityModel;
					}
					row[containerAnchor] = parent;
					await this.AddDimensionsAsync(containerAnchor, parent, row, skipLinks).NoSync();
				}

				// identity dimension
				if (entity is Association || (entity.EntityModel!.IsMultiple && entity.EntityModel.IdentityFieldName == null))
				{
					Identity? identity = null;
					foreach (var sibling in anchor.SiblingsAndUp)
					{
						if (identity != null)
						{
							break;
						}
						// Unlike DoAddAsync, the search also covers dimension columns, so an
						// identity created as a fact can be reused here.
						identity = (Identity?)sibling.Facts.Chain(sibling.Dimensions.Cast<Column>()).GetSingleOrDefault(f => f is Identity i && i.Model.FindCommonBase(entity.EntityModel) != null);
					}
					if (identity == null)
					{
						identity = new DimensionIdentity { Anchor = anchor, Model = entity.EntityModel };
					}
					else
					{
						identity.Model = entity.EntityModel;
					}
					row[identity] = entity;
				}

				// incoming link dimensions
				var list = new List<(AssociationModel model ,EndField myEnd, EndField otherEnd)>();
				foreach (var (model, myEnd) in entity.EntityModel!.FindAllIncomingAssociations())
				{
					// We must exclude the object I am sourced from
					foreach (var otherEnd in model.AllMembers.OfType<EndField>())
					{
						if (otherEnd != myEnd && !otherEnd.IsMultiple)
						{
							list.Add((model, myEnd, otherEnd));
						}
					}
				}
				if (list.Any())
				{
					// Each association instance linking to this entity contributes its other end's
					// entity, unless that entity's handle value is among skipLinks.
					foreach (var sourceInstance in await entity.DeriveAndFindIncomingLinksAsync().NoSync())
					{
						if (sourceInstance is Association association)
						{
							foreach (var incoming in list.Where(s => s.model == association.AssociationModel))
							{
								if ((await association.SafeGetAsync(incoming.otherEnd, null).NoSync()).Item1 is Entity sourceEntity
									&& !skipLinks.Any(l => l.Handle.Value == sourceEntity.Handle.Value))
								{
									DimensionAssociate? associate = null;
									foreach (var sibling in anchor.SiblingsAndUp)
									{
										if (associate != null)
										{
											break;
										}
										associate = (DimensionAssociate?)sibling.Dimensions.GetSingleOrDefault(d => d is DimensionAssociate da && da.OtherEnd.UltimateFallback == incoming.otherEnd.UltimateFallback && da.MyEnd.UltimateFallback == incoming.myEnd.UltimateFallback && da.Association!.FindCommonBase(incoming.model) != null);
									}
									if (associate == null)
									{
										associate = new DimensionAssociate { Anchor = anchor, OtherEnd = incoming.otherEnd, MyEnd = incoming.myEnd };
									}
									else
									{
										// A reused associate only takes the new OtherEnd; MyEnd
										// keeps the value it was created with.
										associate.OtherEnd = incoming.otherEnd;
									}
									row[associate] = sourceEntity;
									await AddDimensionsAsync(associate, sourceEntity, row, skipLinks).NoSync();
								}
							}
						}
					}
				}
			}

			// field dimensions
			var t = complex.FindOwningEntity().Transaction ?? Transaction.Current;
			// Only scalar, non-expression fields are examined; the transaction comes from the
			// owning entity, falling back to the current one.
			foreach (var field in complex.ComplexModel!.AllFields.Where(f => f.IsScalar && !(bool)f.Expression!))
			{
				if (field is LinkField linkField)
				{
					// Skips a missing or null link, a target already in skipLinks by handle, or a
					// target that does not resolve to an entity.
					if (!(complex.Values!.TryGetValue(field.Name, out var value1) && value1 is Link { IsNull: false } link && !skipLinks.Any(s => s.Handle == link.Handle))
						|| await link.LazyTargetAsync(t).NoSync() is not Entity instance)
					{
						continue;
					}
					DimensionLinkee? linkee = null;
					foreach (var sibling in anchor.SiblingsAndUp)
					{
						if (linkee != null)
						{
							break;
						}
						linkee = (DimensionLinkee?)sibling.Dimensions.GetSingleOrDefault(d => d is DimensionLinkee dl && dl.Link.UltimateFallback == linkField.UltimateFallback);
					}
					if (linkee == null)
					{
						linkee = new DimensionLinkee { Anchor = anchor, Link = linkField };
					}
					else
					{
						linkee.Link = linkField;
					}
					row[linkee] = instance;
					await this.AddDimensionsAsync(linkee, instance, row, skipLinks).NoSync();
				}
				else if ((field is INumberField or TextField or GuidField) && field.Name != (complex.ComplexModel as EntityModel)?.IdentityFieldName)
				{
					// Number, text and GUID fields are not dimensions, except the entity model's
					// identity field.
					continue;
				}
				else if (field is ClassField)
				{
					if (complex.Values!.TryGetValue(field.Name, out var value) && value is Instance c)
					{
						// A nested instance adds its fields under the same anchor; their paths are
						// told apart by the instance's class path.
						await this.AddDimensionsAsync(anchor, c, row, skipLinks).NoSync();
					}
				}
				else
				{
					// Not complex
					if (complex.Values!.TryGetValue(field.Name, out var value))
					{
						// The dimension path is the instance's class path followed by this field.
						var path = complex.GetClassPath().Chain(new[] { field }).ToArray();
						DimensionFact? dimensionFact = null;
						foreach (var sibling in anchor.SiblingsAndUp)
						{
							if (dimensionFact != null)
							{
								break;
							}
							dimensionFact = (DimensionFact?)sibling.Dimensions.GetSingleOrDefault(d => d is DimensionFact df && FieldExtensions.FindCommonBase(df.Path, path) != null);
						}
						if (dimensionFact == null)
						{
							dimensionFact = new DimensionFact { Anchor = anchor, Path = path };
						}
						else
						{
							dimensionFact.Path = path;
						}
						row[dimensionFact] = value;
					}
				}
			}
		}

		/// <summary>
		/// When the owning entity is locked, the work moves to its committed-transaction copy,
		/// walking the same class path and looking up the field there. The path plus field is
		/// evaluated as a dotted expression such as "Address.Total". Each collected aggregation is
		/// then re-evaluated through a filter and added as rows. The method returns the possibly
		/// replaced entity, complex and field, along with the first value.
		/// </summary>
		public async Task<(Entity, IComplex, Field, object?)> AddSingleAggregationsAsync(IComplex complex, Field field)
		{
			var path = complex.GetClassPath();
			var entity = complex.FindOwningEntity();
			if (await entity.IsLockedAsync().NoSync())
			{
				entity = await entity.GetInCommittedTransactionAsync().NoSync();
				complex = entity;
				foreach (var s in path)
				{
					complex = (Instance)complex.GetValue(s.Name)!;
				}
				field = await Link.To<Field>(field).LookupItemAsync(entity.Transaction).NoSync();
			}

			var expression = string.Join('.', path.Select(f => f.Name).Chain(new string[] { field.Name }));
			var request = new Observation.CollectRequest(entity);
			var value = await ExpressionEngine.EvaluateAsync(entity, expression, new(), request).NoSync();
			if (request.Current.Aggregations != null)
			{
				// Counts occurrences per entity so an entity aggregated twice is filtered as
				// occurrence 1, then 2.
				var visit = new Dictionary<Entity, int>();
				foreach (var aggregation in request.Current.Aggregations!)
				{
					if (visit.TryGetValue(aggregation.Entity!, out var c)) 
					{
						visit[aggregation.Entity!] = c += 1;
					}
					else
					{
						visit[aggregation.Entity!] = c = 1;
					}
					var filter = new Observation.SingleAggregationRequest(request, aggregation.Entity!, c);
					filter.CollectValue(complex, field, 1);
					Anchor child;
					try {
                        await ExpressionEngine.EvaluateAsync(entity, expression, new(), filter).NoSync();
					}
					catch (Exception e) {
						// Wraps any evaluation failure with the field being analysed.
						throw new AnalysisException(field, e);
					}
					child = await AddAsync(filter.Current!).NoSync();
					// The collecting entity's dimensions go onto the row just appended, with no
					// links skipped.
					await AddDimensionsAsync(child, request.Current.Entity!, rows[^1], Array.Empty<Entity>()).NoSync();
				}
			}

			return (entity, complex, field, value);
		}

		/// <summary>
		/// Same per-aggregation filtering as above, but the value is recomputed with GetValue on an
		/// existing request instead of an expression.
		/// </summary>
		public async Task AddSingleAggregationsAsync(Observation.CollectRequest request, Field field)
		{
			if (request.Current.Aggregations != null)
			{
				var visit = new Dictionary<Entity, int>();
				foreach (var aggregation in request.Current.Aggregations!)
				{
					if (visit.TryGetValue(aggregation.Entity!, out var c))
					{
						visit[aggregation.Entity!] = c += 1;
					}
					else
					{
						visit[aggregation.Entity!] = c = 1;
					}
					var filter = new Observation.SingleAggregationRequest(request, aggregation.Entity!, c);
					filter.CollectValue(aggregation.Entity!, field, 1);
					Anchor child;
					try {
						request.Current.Entity!.GetValue(field, filter);
					}
						catch (Exception e) {
						throw new AnalysisException(field, e);
					}
					child = await AddAsync(filter.Current!).NoSync();
					await AddDimensionsAsync(child, request.Current.Entity!, rows[^1], Array.Empty<Entity>()).NoSync();
				}
			}
		}

		/// <summary>
		/// For each entity, a fresh collect request gathers aggregations through GetValue, which
		/// are then added as filtered rows.
		/// </summary>
		public async Task AddAggregationFactsAsync(IEnumerable<Entity> entities, Field field) { 
			foreach (var entity in entities)
			{
				var request = new Observation.CollectRequest(entity);
				entity.GetValue(field, request);
				await AddSingleAggregationsAsync(request, field).NoSync();
			}
		}

		/// <summary>
		/// Rows in insertion order; new keys are derived from the last one.
		/// </summary>
		private readonly List<Row> rows = new List<Row>();
	}
}
