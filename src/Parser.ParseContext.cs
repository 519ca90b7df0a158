namespace Valsadex;

using Valsadex.Modeling;
using static Keywords;

public partial class Parser
{
	private sealed partial class ParseContext
	{
		/// <summary>Interprets one source line: closes the elements it is not indented under, then declares an element
		/// (<c>&lt;kind&gt; &lt;Name&gt;</c>), sets a property (<c>&lt;property&gt;: &lt;value&gt;</c>, possibly continued on deeper lines),
		/// sets a modifier (a bare <c>&lt;modifier&gt;</c>) or overrides an inherited member (<c>&lt;Old&gt; -&gt; &lt;New&gt;</c>).</summary>
		internal async Task ProcessLineAsync(String line)
		{
			lineCount++;
			if (String.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
				return;
			var match = lineMatcher.Match(line);
			if (!match.Success)
			{
				ReportError($"Ill formatted declaration: {line.Trim()}", 0);
				return;
			}
			var lineContext = new LineContext
			{
				Context = this,
				line = line,
				match = match,
				indent = match.Groups["indent"].Value,
				token = match.Groups["token"].Value,
				rhs = match.Groups["rhs"].Value.Trim(),
			};
			var declaration = match.Groups["declaration"].Value.ParseDeclaration(lineContext.rhs);

			while (lineContext.indent.Length <= stack.Peek().Indent)
			{
				if (stack.Pop().Item is IModelElement mel)
					await EndElementParsingAsync(mel).NoSync();
			}
			lineContext.current = stack.Peek();
			if (lineContext.current.Item is null)
				return; // a line of an element whose declaration failed

			switch (declaration)
			{
				case Declarations.PropertyValue:
					await SetPropertyAsync(lineContext).NoSync();
					break;
				case Declarations.FieldOverride:
					await DeclareOverrideAsync(lineContext).NoSync();
					break;
				case Declarations.None when Char.IsLower(lineContext.token[0]) && Enum.TryParse<modifiers>(lineContext.token, out var modifier):
					SetModifier(lineContext, modifier);
					break;
				default:
					await DeclareAsync(lineContext).NoSync();
					break;
			}
		}

		/// <summary>Declares a classifier, a member of a primitive kind, or a field typed by a class or an enumeration.</summary>
		async Task DeclareAsync(LineContext lineContext)
		{
			try
			{
				Item item;
				if (Char.IsLower(lineContext.token[0]) && Enum.TryParse<classifiers>(lineContext.token, out var classifier))
					item = lineContext.IsValidScopeFor(classifier) ? classifier.Create() : throw NotInScope(lineContext);
				else if (Char.IsLower(lineContext.token[0]) && Enum.TryParse<primitives>(lineContext.token, out var primitive))
					item = lineContext.IsValidScopeFor(primitive) ? primitive.Create() : throw NotInScope(lineContext);
				else if (lineContext.current.Item is not IModelElement)
					throw NotInScope(lineContext);
				else if (lineContext.LookupChild<ClassModel>() is ClassModel classModel)
					item = new ClassField { Class = classModel };
				else if (lineContext.LookupChild<EnumerationModel>() is EnumerationModel enumeration)
					item = new EnumField { Enum = enumeration };
				else
					throw new ArgumentException($"'{lineContext.token}' is not a classifier, a primitive, a class or an enumeration.");

				if (await lineContext.AddNamedItemAsync(item, lineContext.rhs).NoSync() is null)
					stack.Push((lineContext.indent.Length, null));
				else if (item is Model m)
					models.Add(model = m);
			}
			catch (Exception e)
			{
				lineContext.ReportDeclarationFailure(e);
			}
		}

		static ArgumentException NotInScope(LineContext lineContext)
			=> new($"Cannot be declared under {lineContext.DescribeCurrentItem()}.");

		/// <summary>Declares <c>&lt;Old&gt; -&gt; &lt;New&gt;</c>: a member named New, of the kind of the inherited member Old, that overrides it.</summary>
		async Task DeclareOverrideAsync(LineContext lineContext)
		{
			try
			{
				var complex = lineContext.current.Item as IComplexModel
					?? throw new ArgumentException($"Cannot override a member in {lineContext.DescribeCurrentItem()}.");
				var overridden = await complex.FindMemberByNameAsync(lineContext.token).NoSync()
					?? throw new ArgumentException($"{complex} does not inherit a member named '{lineContext.token}'.");
				var member = (IMemberModel)Activator.CreateInstance(overridden.GetType());
				member.Override = lineContext.token;
				if (await lineContext.AddNamedItemAsync((Item)member, lineContext.rhs).NoSync() is null)
					stack.Push((lineContext.indent.Length, null));
			}
			catch (Exception e)
			{
				lineContext.ReportDeclarationFailure(e);
			}
		}

		/// <summary>Sets a bare modifier of the current element.</summary>
		void SetModifier(LineContext lineContext, modifiers modifier)
		{
			switch (lineContext.current.Item, modifier)
			{
				case (IComplexModel c, modifiers.@abstract): c.Abstract = true; break;
				case (IComplexModel c, modifiers.@sealed): c.Sealed = true; break;
				case (IComplexModel c, modifiers.sealproperties): c.SealProperties = true; break;
				case (IComplexModel c, modifiers.stereotype): c.DeclaresStereotype = true; break;
				case (EntityModel e, modifiers.defaulted): e.IsDefaulted = true; break;
				case (EntityModel e, modifiers.profile): e.IsProfile = true; break;
				case (EntityModel e, modifiers.singleton): e.Singleton = true; break;
				case (EntityModel e, modifiers.keepfacts): e.KeepFacts = true; break;
				case (IMemberModel m, modifiers.@abstract): m.Abstract = true; break;
				case (IMemberModel m, modifiers.@sealed): m.Sealed = true; break;
				case (IMemberModel m, modifiers.@private): m.Private = true; break;
				case (Field f, modifiers.list): f.IsList = true; break;
				case (TextField t, modifiers.password): t.IsPassword = true; break;
				case (TextField t, modifiers.multiline): t.IsMultiline = true; break;
				case (TextField t, modifiers.email): t.IsEmail = true; break;
				case (TextField t, modifiers.phone): t.IsPhone = true; break;
				case (TextField t, modifiers.url): t.IsUrl = true; break;
				case (TextField t, modifiers.@short): t.IsShort = true; break;
				case (INumberField n, modifiers.percent): n.IsPercent = true; break;
				case (INumberField n, modifiers.noanalysis): n.NoAnalysis = true; break;
				case (EndField e, modifiers.owning): e.IsOwning = true; break;
				case (LinkField l, modifiers.byself): l.BySelf = true; break;
				case (LinkField l, modifiers.byancestor): l.ByAncestor = true; break;
				case (Function f, modifiers.@static): f.Static = true; break;
				case (ActionModel a, modifiers.autocommit): a.AutoCommit = true; break;
				case (ActionModel a, modifiers.destructive): a.IsDestructive = true; break;
				case (StepModel s, modifiers.autoexecute): s.AutoExecute = true; break;
				case (StepModel s, modifiers.autocommit): s.AutoCommit = true; break;
				case (QueryModel q, modifiers.descending): q.Descending = true; break;
				case (Modification m, modifiers.delete): m.IsDeletion = true; break;
				default:
					ReportError($"'{modifier}' is not a modifier of {lineContext.DescribeCurrentItem()}", lineContext.indent.Length);
					break;
			}
		}

		/// <summary>Sets a property of the current element from the value on the line and on the deeper indented lines below it.</summary>
		async Task SetPropertyAsync(LineContext lineContext)
		{
			var item = lineContext.current.Item;
			var property = default(properties);
			var isKeyword = Char.IsLower(lineContext.token[0]) && Enum.TryParse(lineContext.token, out property);
			var reader = new ExpressionReader { property = property, Line = lineContext };

			async Task<String> TextAsync()
				=> await reader.ReadLinesAsync().NoSync() is Str[] lines ? String.Join("\n", lines.Select(l => (String)l)) : null;

			Task<Expr> ExprAsync() => reader.ReadExpressionAsync(false);

			Task<ExprI> ExprIAsync() => reader.ReadInstructionAsync(false);

			try
			{
				if (!isKeyword)
				{
					// <Name>: <value> gives a value to a custom property declared by a base or mix-in
					if (item is IComplexModel complex && complex.AllProperties.FirstOrDefault(lineContext.MatchesPropertyToken) is Property p)
					{
						var text = await TextAsync().NoSync();
						complex.Values[p.Name] = p.Type is primitives k and not primitives.text ? Serializer.Deserialize(((Field)k.Create()).ElementType, text) : text;
					}
					else
						await UnknownPropertyAsync().NoSync();
					return;
				}

				switch (item, property)
				{
					// models
					case (Model m, properties.origin): m.Origin = await TextAsync().NoSync(); break;
					case (Model m, properties.version): m.Version = SemanticVersion.Parse(await TextAsync().NoSync()); break;
					case (Model m, properties.references):
						var references = new ReferenceReader { references = new() };
						await reader.ReadBlockAsync(references.TryAddReference).NoSync();
						foreach (var reference in references.references)
							await m.AddAsync(reference).NoSync();
						break;
					case (Model m, properties.profiles): m.Profiles = await TextAsync().NoSync(); break;
					case (Model m, properties.profilecaptions): m.ProfileCaptions = await TextAsync().NoSync(); break;
					case (SiteModel s, properties.admin): s.AdminProfile = await TextAsync().NoSync(); break;

					// every element
					case (IModelElement mel, properties.caption): mel.Caption = await TextAsync().NoSync(); break;
					case (IModelElement mel, properties.description): mel.Description = await reader.ReadLinesAsync().NoSync(); break;
					case (IModelElement mel, properties.diagramhint): mel.DiagramHint = (await reader.ReadLinesAsync().NoSync())?.Select(l => (String)l).ToArray(); break;
					case (IModelElement mel, properties.url): mel.Url = await ExprAsync().NoSync(); break;
					case (IModelElement mel, properties.modelurl): mel.ModelUrl = await ExprAsync().NoSync(); break;
					case (IModelElement mel, properties.image): mel.Image = Link.To(await model.GetOrAddBlobAsync(await TextAsync().NoSync()).NoSync()); break;

					// complexes
					case (ComplexModel c, properties.@base): c.BaseLink = ModelLink.Shallow<ComplexModel>(await TextAsync().NoSync()); break;
					case (ComplexModel c, properties.mixin): c.MixIn = await TextAsync().NoSync(); break;
					case (ComplexModel c, properties.instruction): c.Instruction = await ExprAsync().NoSync(); break;
					case (ComplexModel c, properties.summary): c.Summary = await ExprAsync().NoSync(); break;
					case (ComplexModel c, properties.constraint): c.Constraint = await ExprIAsync().NoSync(); break;
					case (ComplexModel c, properties.invariant): c.Invariant = await ExprIAsync().NoSync(); break;
					case (ComplexModel c, properties.@readonly): c.ReadOnly = await ExprAsync().NoSync(); break;
					case (ComplexModel c, properties.onrefresh): c.OnRefresh = await ExprAsync().NoSync(); break;
					case (ComplexModel c, properties.hidden): c.Hidden = await ExprAsync().NoSync(); break;
					case (ComplexModel c, properties.modelconstraint): c.ModelConstraint = await ExprIAsync().NoSync(); break;
					case (ComplexModel c, properties.importance): c.Importance = Enum.Parse<Importance>(await TextAsync().NoSync()); break;
					case (EntityModel e, properties.identity): e.IdentityFieldName = await TextAsync().NoSync(); break;
					case (EntityModel e, properties.collection): e.CollectionName = await TextAsync().NoSync(); break;
					case (EntityModel e, properties.collectioncaption): e.CollectionCaption = await TextAsync().NoSync(); break;
					case (EntityModel e, properties.title): e.Title = await TextAsync().NoSync(); break;
					case (EntityModel e, properties.defaultfilter): e.DefaultFilter = await TextAsync().NoSync(); break;
					case (EntityModel e, properties.behaviour): e.BehaviourExpression = await ExprAsync().NoSync(); break;
					case (EntityModel e, properties.oncreate): e.OnCreate = await ExprAsync().NoSync(); break;
					case (EntityModel e, properties.ondelete): e.OnDelete = await ExprAsync().NoSync(); break;
					case (EntityModel e, properties.oncopy): e.OnCopy = await ExprAsync().NoSync(); break;
					case (EntityModel e, properties.onsave): e.OnSave = await ExprAsync().NoSync(); break;
					case (EntityModel e, properties.locked): e.Locked = await ExprAsync().NoSync(); break;
					case (ContainerModel c, properties.permissions):
						await reader.ReadBlockAsync(new PermissionReader { container = c, Expressions = reader }.TryAddPermission).NoSync();
						break;
					case (ClassModel c, properties.comparison): c.Comparison = await ExprAsync().NoSync(); break;

					// enumerations and custom properties
					case (EnumerationModel e, properties.options): e.Options = (await reader.ReadLinesAsync().NoSync())?.Select(ParserLambdas.Instance.TrimStrText).ToArray(); break;
					case (EnumerationModel e, properties.@readonly): e.ReadOnly = await ExprAsync().NoSync(); break;
					case (EnumerationModel e, properties.hidden): e.Hidden = await ExprAsync().NoSync(); break;
					case (Property p, properties.type): p.TypeName = await TextAsync().NoSync(); break;

					// fields
					case (Field f, properties.@base): f.Base = ModelLink.Shallow<Field>(await TextAsync().NoSync()); break;
					case (Field f, properties.mapkey):
						var key = await TextAsync().NoSync();
						if (Char.IsLower(key[0]) && Enum.TryParse<primitives>(key, out var keyPrimitive))
							f.MapKey = ((Field)keyPrimitive.Create()).ElementType;
						else if (ModelLink.Shallow<ClassModel>(key).TryLookup(f) is ClassModel keyClass)
							f.MapKeyClass = keyClass;
						else if (ModelLink.Shallow<EntityModel>(key).TryLookup(f) is EntityModel keyEntity)
							f.MapKeyEntity = keyEntity;
						else
							f.MapKeyEnum = ModelLink.Shallow<EnumerationModel>(key).Lookup(f);
						break;
					case (Field f, properties.@readonly): f.ReadOnly = await ExprAsync().NoSync(); break;
					case (Field f, properties.hidden): f.Hidden = await ExprAsync().NoSync(); break;
					case (Field f, properties.locked): f.Locked = await ExprAsync().NoSync(); break;
					case (Field f, properties.scope): f.Scope = await ExprAsync().NoSync(); break;
					case (Field f, properties.initialization): f.Initialization = await ExprAsync().NoSync(); break;
					case (Field f, properties.expression): f.Expression = await ExprAsync().NoSync(); break;
					case (Field f, properties.@default): f.Default = await ExprAsync().NoSync(); break;
					case (Field f, properties.placeholder): f.Placeholder = await ExprAsync().NoSync(); break;
					case (Field f, properties.instruction): f.Instruction = await ExprAsync().NoSync(); break;
					case (Field f, properties.constraint): f.Constraint = await ExprIAsync().NoSync(); break;
					case (Field f, properties.propagation): f.Propagation = await TextAsync().NoSync(); break;
					case (Field f, properties.importance): f.Importance = Enum.Parse<Importance>(await TextAsync().NoSync()); break;
					case (ValueField v, properties.format): v.Format = await TextAsync().NoSync(); break;
					case (DateTimeField d, properties.precision): d.Precision = Enum.Parse<TimePrecision>(await TextAsync().NoSync()); break;
					case (TimeField t, properties.precision): t.Precision = Enum.Parse<TimePrecision>(await TextAsync().NoSync()); break;
					case (EndField e, properties.direction): e.Direction = Enum.Parse<Directions>(await TextAsync().NoSync()); break;
					case (EndField e, properties.multiplicity): e.Multiplicity = Multiplicity.Parse(await TextAsync().NoSync()); break;
					case (LinkField l, properties.entity): l.EntityName = await TextAsync().NoSync(); break;
					case (LinkField l, properties.mixin): l.MixIn = await TextAsync().NoSync(); break;
					case (LinkField l, properties.ancestor): l.Ancestor = await TextAsync().NoSync(); break;
					case (LinkField l, properties.incaption): l.InCaption = await TextAsync().NoSync(); break;
					case (LinkField l, properties.proposal): l.Proposal = await ExprIAsync().NoSync(); break;
					case (LinkField l, properties.byfieldconstraint): l.ByFieldConstraint = await ExprIAsync().NoSync(); break;
					case (LinkField l, properties.byfieldproposal): l.ByFieldProposal = await ExprIAsync().NoSync(); break;

					// other members
					case (IMemberModel m, properties.@override): m.Override = await TextAsync().NoSync(); break;
					case (FilterModel f, properties.@base): f.Base = ModelLink.Shallow<FilterModel>(await TextAsync().NoSync()); break;
					case (FilterModel f, properties.constraint): f.Constraint = await ExprIAsync().NoSync(); break;
					case (FilterModel f, properties.proposal): f.Proposal = await ExprIAsync().NoSync(); break;
					case (FilterModel f, properties.byfieldconstraint): f.ByFieldConstraint = await ExprIAsync().NoSync(); break;
					case (FilterModel f, properties.byfieldproposal): f.ByFieldProposal = await ExprIAsync().NoSync(); break;
					case (Callable c, properties.@base): c.Base = ModelLink.Shallow<Callable>(await TextAsync().NoSync()); break;
					case (Callable c, properties.guard): c.Guard = await ExprIAsync().NoSync(); break;
					case (Function f, properties.expression): f.Expression = await ExprAsync().NoSync(); break;
					case (ActionModel a, properties.hidden): a.Hidden = await ExprAsync().NoSync(); break;
					case (ActionModel a, properties.instruction): a.Instruction = await ExprAsync().NoSync(); break;
					case (ActionModel a, properties.execution): a.Execution = await ExprAsync().NoSync(); break;
					case (StepModel s, properties.entry): s.Entry = await ExprAsync().NoSync(); break;
					case (StepModel s, properties.success): s.Success = await ExprIAsync().NoSync(); break;
					case (StepModel s, properties.behaviour): s.BehaviourExpression = await ExprAsync().NoSync(); break;
					case (Parameter p, properties.constraint): p.Constraint = await ExprIAsync().NoSync(); break;
					case (Parameter p, properties.@default): p.Default = await ExprAsync().NoSync(); break;
					case (QueryModel q, properties.@base): q.Base = ModelLink.Shallow<QueryModel>(await TextAsync().NoSync()); break;
					case (QueryModel q, properties.entities): q.Entities = await ExprAsync().NoSync(); break;
					case (QueryModel q, properties.depth): q.Depth = UInt32.Parse(await TextAsync().NoSync()); break;
					case (QueryModel q, properties.filter): q.Filter = await ExprAsync().NoSync(); break;
					case (QueryModel q, properties.orderby): q.OrderBy = await ExprAsync().NoSync(); break;

					// modifications
					case (Modification m, properties.target): m.TargetReference = await TextAsync().NoSync(); break;
					case (Modification m, properties.renameto): m.RenameTo = await TextAsync().NoSync(); break;
					case (Modification m, properties.replace): m.Replace = await TextAsync().NoSync(); break;
					case (Modification m, properties.moveto): m.MoveToReference = await TextAsync().NoSync(); break;
					case (Modification m, properties.changes):
						var changes = new ChangeReader { ModificationScope = new PermissionReader { modification = m, Expressions = reader } };
						await reader.ReadBlockAsync(changes.TryReadChangeLine).NoSync();
						break;

					default:
						await UnknownPropertyAsync().NoSync();
						break;
				}
			}
			catch (Exception e)
			{
				ReportError($"Cannot set '{lineContext.token}' of {lineContext.DescribeCurrentItem()}: {e.Message}", lineContext.match.Groups["rhs"].Index);
			}

			async Task UnknownPropertyAsync()
			{
				ReportError($"'{lineContext.token}' is not a property of {lineContext.DescribeCurrentItem()}", lineContext.indent.Length);
				await reader.ReadLinesAsync().NoSync(); // skip the value
			}
		}
	}
}
