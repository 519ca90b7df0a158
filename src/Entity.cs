using System.Globalization;
using System.Text;
using Valsadex.UI;

namespace Valsadex
{
    /// <summary>
    /// A stored <see cref="EntityModel"/> object: an item whose field values are kept by field name, like those of an
    /// <see cref="Instance"/>. Base of <see cref="ContainerEntity"/>, <see cref="Association"/> and <see cref="BlobEntity"/>.
    /// </summary>
    public class Entity : NamedItem, IVirtualMemberAccess, IComplex, IRow
    {
        public override string ToString() => $"{EntityModel?.Name}:{Identity}";

        object IRow.Key => Handle;

        object IRow.GetValue(IColumn column) => column.Field == null ? null : this.SafeGet(column.Field);

        bool IRow.TryGetValue(IColumn column, out object value)
        {
            if (column.Field != null)
            {
                value = this.SafeGet(column.Field, out var none);
                return !none || value != null;
            }
            else
            {
                value = null;
                return false;
            }
        }

        readonly Dictionary<string, object> values = new();

        /// <summary>
        /// The item that <see cref="CreateAsync(EntityModel, Item)"/> created this entity for, until <see cref="InitializeAsync"/> adds it.
        /// </summary>
        [Serializer.Exclude]
        private Item host;

        /// <summary>
        /// The cached title; reset when a value changes.
        /// </summary>
        [Serializer.Exclude]
        protected string title;

        /// <inheritdoc cref="Item.ItemType" />
        public EntityModel EntityModel => (EntityModel)ItemType;

        public IComplexModel ComplexModel => EntityModel;

        /// <summary>
        /// An entity is not owned by another complex: it is an item with a parent.
        /// </summary>
        public Ownership? Ownership => null;

        public IDictionary<string, object> Values => values;

        public object this[string fieldName]
        {
            get
            {
                var val = this.GetValue(fieldName);
                return val is Link link ? link.LazyTargetAsync(Transaction ?? Transaction.Current).Await() : val;
            }
            set => this.SetValue(fieldName, value);
        }

        protected object GetVal([System.Runtime.CompilerServices.CallerMemberName] string fieldName = null) => this.SafeGet(fieldName);
        protected void SetVal(object value, [System.Runtime.CompilerServices.CallerMemberName] string fieldName = null) =>
            this.SetValueInternal(EntityModel.GetField(fieldName), value);

        IEnumerable<Serializer.Accessor> IVirtualMemberAccess.GetAllAccessors() =>
            ComplexModel.AllFields.Select(p => new FieldAccessor(this, p.Name));

        IEnumerable<Serializer.Accessor> IVirtualMemberAccess.GetAccessorsForNotNullValues() =>
            values.Keys.Select(p => new FieldAccessor(this, p));

        public IComplex Clone() => IComplexExtensions.Clone<IComplex>(this, New(EntityModel));

        #region Identity and titles
        /// <summary>
        /// The model name for a single child entity, the handle for an entity identified by handle, else the serialized value of
        /// the identity field or, while there is none, the name given at creation.
        /// </summary>
        public override string Identity =>
            EntityModel is not { } model ? Name :
            !model.IsMultiple ? model.Name :
            model.IdentifiesByHandle ? Handle.Value.ToString(CultureInfo.InvariantCulture) :
            model.IdentityFieldName is string fieldName && values.TryGetValue(fieldName, out var key) && key is not null ?
                (key is Link link ? link.Target?.Identity ?? link.ToString() : key as string ?? Serializer.Serialize(key)) :
            Name ?? Handle.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The values of the identity fields separated by '|', or the model caption for a single child entity.
        /// </summary>
        public virtual string ShortTitle
        {
            get
            {
                if (!EntityModel.IsMultiple)
                    return ComplexModel.Caption;
                var sb = new StringBuilder();
                foreach (var field in EntityModel.IdentityFields)
                {
                    if (sb.Length > 0)
                        sb.Append('|');
                    sb.Append(this.FormatTitleFieldAsync(field).Await());
                }
                return sb.Length > 0 ? sb.ToString() : Identity ?? Handle.FormatValue();
            }
        }

        /// <summary>
        /// The <see cref="ShortTitle"/> followed by the values of the extra title fields, separated by '|'.
        /// </summary>
        public virtual string Title
        {
            get
            {
                if (title is not null)
                    return title;
                var sb = new StringBuilder(ShortTitle);
                foreach (var field in EntityModel.ExtraTitleFields)
                    sb.Append('|').Append(this.FormatTitleFieldAsync(field).Await());
                while (sb.Length > 0 && sb[^1] == '|')
                    sb.Length -= 1;
                var t = sb.ToString();
                if (IsAsRead)
                    title = t;
                return t;
            }
        }

        /// <summary>
        /// The title computed from the set values only, without loading linked entities.
        /// </summary>
        public virtual string SyncTitle
        {
            get
            {
                if (title is not null)
                    return title;
                if (!EntityModel.IsMultiple)
                    return ComplexModel.Caption;
                var parts = EntityModel.IdentityFields.Select(f => values.TryGetValue(f.Name, out var v) ?
                    v is Link link ? link.Target is Entity e ? e.SyncTitle : link.Handle.FormatValue() : f.FormatValue(v) : string.Empty);
                var t = string.Join("|", parts);
                return t.Length > 0 ? t : Identity;
            }
        }

        /// <summary>
        /// The title preceded by the <see cref="Extent"/>, if any.
        /// </summary>
        public virtual string Path => Extent is { Length: > 0 } extent ? extent + ">" + Title : Title;

        /// <summary>
        /// The path of the entity that contains this one, if any.
        /// </summary>
        public virtual string Extent => FindAncestor<Entity>()?.Path ?? string.Empty;

        /// <summary>
        /// The title followed by the caption suffix of the model.
        /// </summary>
        public string FullTitle => Title + EntityModel.CaptionSuffix;
        #endregion

        #region State
        /// <summary>
        /// Whether the entity is not (yet) stored under a parent.
        /// </summary>
        public bool IsTemporary => Parent is null;

        /// <summary>
        /// Whether the current user may edit the entity.
        /// </summary>
        public bool CanBeEdited => !IsDeleted && (Parent is null || DoesParentAllow(Permissions.Update));

        /// <summary>
        /// Whether the model's locked expression holds for this entity.
        /// </summary>
        public virtual async Task<bool> IsLockedAsync() =>
            (bool)EntityModel.Locked && await this.IsTrueAsync(EntityModel.Locked, new Scope()).NoSync();

        /// <summary>
        /// Whether the entity cannot be edited or the model's read-only expression holds for it.
        /// </summary>
        public async Task<bool> IsReadOnlyAsync() =>
            !CanBeEdited || (bool)EntityModel.ReadOnly && await this.IsTrueAsync(EntityModel.ReadOnly, new Scope()).NoSync();

        /// <summary>
        /// Whether <paramref name="other"/> is this entity or one of its ancestors.
        /// </summary>
        protected virtual bool IsInDefaultScope(Entity other) =>
            ReferenceEquals(other, this) || other is not null && other.IsAnscestor(uint.MaxValue, this);

        /// <summary>
        /// The items aliased with this entity.
        /// </summary>
        public IEnumerable<Item> Aliases => FindAliasesAsync().Await();

        /// <summary>
        /// This entity as committed: read in a new transaction of the same connection.
        /// </summary>
        public async Task<Entity> GetInCommittedTransactionAsync()
        {
            var transaction = await Transaction.Connection.CreateTransactionAsync().NoSync();
            return await Link.To(this).LookupItemAsync(transaction).NoSync() as Entity;
        }

        public bool IsAliasedWith(Entity other) => other is not null && Aliases.Contains(other);
        #endregion

        #region Creation
        /// <summary>
        /// Builds an entity of the runtime type of <paramref name="model"/>, without adding it.
        /// </summary>
        public static Entity New(EntityModel model)
        {
            var entity = (Entity)Activator.CreateInstance(model.EntityType ?? typeof(Entity))!;
            entity.ItemType = model;
            return entity;
        }

        /// <summary>
        /// Builds an entity of <paramref name="model"/> for <paramref name="parent"/>; <see cref="InitializeAsync"/> adds it there.
        /// </summary>
        public static Task<Entity> CreateAsync(EntityModel model, Item parent)
        {
            var entity = New(model);
            entity.host = parent ?? throw new ArgumentNullException(nameof(parent));
            return Task.FromResult(entity);
        }

        /// <summary>
        /// Creates, initializes and adds a child entity of the nested model named <paramref name="entityModelName"/>.
        /// </summary>
        public async Task<Entity> CreateAsync(string entityModelName, params (string FieldName, object Value)[] values)
        {
            var model = EntityModel.GetAllNested().OfType<EntityModel>().FirstOrDefault(m => m.Name == entityModelName)
                ?? throw new ArgumentException($"{EntityModel} does not contain an entity model named '{entityModelName}'.");
            var entity = await CreateAsync(model, await GetEntityParentAsync(model).NoSync()).NoSync();
            entity.InitValues(values);
            await entity.InitializeAsync().NoSync();
            return entity;
        }

        /// <summary>
        /// Sets the identity from <paramref name="key"/>, adds the entity to the item it was created for, initializes the fields
        /// that have no value, exercises the invariant and starts the behaviour.
        /// </summary>
        public async Task InitializeAsync(object key = null)
        {
            if (key is not null)
            {
                if (EntityModel.IdentityFieldName is string fieldName)
                    this.InitializeValue(EntityModel.GetField(fieldName), key);
                else
                    Name = key as string ?? Serializer.Serialize(key);
            }
            if (Parent is null && host is not null)
            {
                await host.AddAsync(this).NoSync();
                host = null;
            }
            await this.InitializeFieldsAsync().NoSync();
            await this.ExerciseInvariantAsync().NoSync();
            if (EntityModel.Behaviour is not null && Parent is not null && await FindBehaviourAsync().NoSync() is null)
                await (await AddAsync(new EntityBehaviour()).NoSync()).AdvanceAsync(new Scope()).NoSync();
        }
        #endregion

        #region Children
        /// <summary>
        /// This entity or the nearest ancestor entity whose model contains <paramref name="childModel"/>.
        /// </summary>
        public Task<Entity> FindEntityHostAsync(EntityModel childModel)
        {
            for (var entity = this; entity is not null; entity = entity.FindAncestor<Entity>())
                if (childModel.ParentModel is EntityModel parentModel && entity.EntityModel.IsOrInherits(parentModel))
                    return Task.FromResult(entity);
            return Task.FromResult<Entity>(null);
        }

        /// <summary>
        /// The item under which entities of <paramref name="childModel"/> are stored: this entity for a single child, else the
        /// collection named after the model, which is added when missing.
        /// </summary>
        public async Task<Item> GetEntityParentAsync(EntityModel childModel)
        {
            if (!childModel.IsMultiple)
                return this;
            if (await FindAsync(childModel.CollectionName).NoSync() is Item collection)
                return collection;
            return EntityModel.GetType() != typeof(EntityModel) ?
                await AddAsync(new Collection { Name = childModel.CollectionName }).NoSync() :
                await AddAsync(new ChildCollection { Name = childModel.CollectionName }).NoSync();
        }

        /// <summary>
        /// Returns the child of <paramref name="childModel"/> having <paramref name="key"/>, or the single child, synthesizing it
        /// (stored only when realized) when it does not exist.
        /// </summary>
        public async Task<Entity> SynthesizeChildAsync(EntityModel childModel, bool realize = false, object key = null, FilterMember[] presets = null)
        {
            var parent = await GetEntityParentAsync(childModel).NoSync();
            var identity = !childModel.IsMultiple ? childModel.Name : key is null ? null : key as string ?? Serializer.Serialize(key);
            if (identity is not null && await parent.FindAsync<Entity>(identity).NoSync() is Entity existing)
                return existing;
            if (childModel.IsAbstract)
                return null;
            var entity = New(childModel);
            entity.IsSynthesized = !realize;
            if (presets is not null)
                entity.InitValues(presets);
            if (key is not null && childModel.IsMultiple)
            {
                if (childModel.IdentityFieldName is string fieldName)
                    entity.InitializeValue(childModel.GetField(fieldName), key);
                else
                    entity.Name = identity;
            }
            await parent.AddAsync(entity).NoSync();
            await entity.InitializeFieldsAsync().NoSync();
            return entity;
        }

        /// <summary>
        /// Synthesizes the defaulted children of <paramref name="childModel"/>: the single child, when it is not multiple.
        /// </summary>
        public async Task DeriveChildrenAsync(EntityModel childModel)
        {
            if (childModel.IsDefaulted && !childModel.IsMultiple)
                await SynthesizeChildAsync(childModel).NoSync();
        }

        /// <summary>
        /// Derives the defaulted children and returns the loaded entities that link to this one.
        /// </summary>
        public async Task<IEnumerable<IComplex>> DeriveAndFindIncomingLinksAsync()
        {
            foreach (var childModel in EntityModel.GetAllNested().OfType<EntityModel>())
                await DeriveChildrenAsync(childModel).NoSync();
            return Transaction.GetLoadedItems<Entity>(e => !ReferenceEquals(e, this) && e.GetLinks().Any(l => l.Item2.LinksTo(this))).ToList();
        }

        /// <summary>
        /// The links held by the fields of this entity, with their fields.
        /// </summary>
        public IEnumerable<(LinkField, Link)> GetLinks()
        {
            foreach (var field in EntityModel.AllFields.OfType<LinkField>())
                if (values.TryGetValue(field.Name, out var value))
                    if (value is Link link)
                        yield return (field, link);
                    else if (value is IEnumerable<Link> links)
                        foreach (var l in links)
                            yield return (field, l);
        }
        #endregion

        #region Behaviour
        /// <summary>
        /// The running behaviour of the entity, if any.
        /// </summary>
        public EntityBehaviour Behaviour => FindBehaviourAsync().Await();

        public async Task<EntityBehaviour> FindBehaviourAsync() =>
            (await FindItemsAsync<EntityBehaviour>(".*", 1).NoSync()).FirstOrDefault();
        #endregion

        #region Notifications
        /// <summary>
        /// Invalidates the title and records the update of the entity in its transaction.
        /// </summary>
        internal async Task OnValueUpdatedAsync(Field field)
        {
            title = null;
            if (!IsTemporary && !IsSynthesized && !IsDeleted)
                await UpdateAsync().NoSync();
        }

        /// <summary>
        /// Invalidates the title and lets the behaviour move forward, since its conditions may hold now.
        /// </summary>
        public Task NotifyValueSetAsync(IComplex complex, Field field, object previous, object current)
        {
            title = null;
            RequestMoveForward();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Invalidates the title and lets the behaviour move forward after a change in a collection of <paramref name="childModel"/>.
        /// </summary>
        protected internal virtual Task NotifyCollectionChangedAsync(EntityModel childModel)
        {
            title = null;
            RequestMoveForward();
            return Task.CompletedTask;
        }

        void RequestMoveForward()
        {
            if (!IsTemporary && FindAncestor<Deployment>() is Deployment deployment && Behaviour is EntityBehaviour behaviour)
                deployment.RequestMoveForward(behaviour);
        }
        #endregion

        #region Issues and evaluation
        /// <summary>
        /// Collects the issues of the field values against the rules of their fields, and those of the model's constraint.
        /// </summary>
        protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
        {
            await this.OnCollectIssuesRecursivelyAsync(issues).NoSync();
            if ((bool)EntityModel.Constraint)
                await issues.ErrIfNotAsync(this, EntityModel.Constraint, Keywords.properties.constraint, this.GetFront(), new Scope()).NoSync();
            await base.OnCollectIssuesAsync(issues).NoSync();
        }

        public override Task<object> EvaluateAsync(string expression) =>
            ExpressionEngine.EvaluateAsync(this, expression, this.GetFront(), new Scope(), null, EntityModel);
        #endregion

        /// <summary>
        /// The part of an evaluation context that an entity supplies: the entity as the owner, and the named values of an outer context.
        /// </summary>
        public readonly struct Front : IComplexFront
        {
            private readonly Entity self;
            private readonly IComplexFront context;

            public override string ToString() => self.ToString();

            public Front(Entity entity, IComplexFront context) => (self, this.context) = (entity, context);

            IComplex IComplexFront.Owner => self;

            bool IComplexFront.DefinesField(string fieldName) => context?.DefinesField(fieldName) ?? false;

            object IComplexFront.this[string fieldName]
            {
                get => (context ?? throw new InvalidOperationException())[fieldName];
                set => (context ?? throw new InvalidOperationException())[fieldName] = value;
            }
        }
    }
}
