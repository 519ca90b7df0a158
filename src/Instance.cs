/*
 * Holds one object of a class model as a dictionary of field values keyed by field name, and
 * exposes it as a table row (keyed by its ownership), through an indexer that resolves links on
 * read, and through serializer accessors. The static factories create the model's runtime type by
 * reflection, assign the class model, seed the given values, initialize the remaining fields and
 * then exercise the invariant; the cloning factories skip the invariant. A per-task stack of class
 * models lets the parameterless constructor adopt a model pushed beforehand, so Push and Pop must
 * be paired by the caller. A synthesized instance becomes real through Realize, which writes it
 * into its owning field and realizes the owners above it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valsadex.UI;

namespace Valsadex {
    public class Instance : IVirtualMemberAccess, IComplex, IRow {
        public override string ToString() => $"{ClassModel}{{{this.FormatFields()}}}";

        object IRow.Key => Ownership?.Key;
        
        object IRow.GetValue(IColumn column) => column.Field == null ? null : this.SafeGet(column.Field);
        
        /// <summary>
        /// Reports success when SafeGet found a stored value or still produced a non-null one; a
        /// column with no field gives null and false.
        /// </summary>
        bool IRow.TryGetValue(IColumn column, out object value) {
            if (column.Field != null) {
                value = this.SafeGet(column.Field, out var none);
                return !none || value != null;
            }
            else {
                value = null;
                return false;
            }
        }
        
        [Serializer.Exclude]
        private Ownership? ownership;

        public Ownership? Ownership {
            get => ownership;
            internal set => ownership = value;
        }

        [Serializer.Exclude]
        private bool isSynthesized;

        public bool IsSynthesized {
            get { return isSynthesized; }
            set { isSynthesized = value; }
        }

        /// <summary>
        /// Marks the instance as existing. This is done by setting the value of the owning field to the instance.
        /// </summary>
        public void Realize() {
            // Only synthesized instances act, and the flag is cleared before anything else, so a
            // repeated or re-entrant call reaching this instance returns at once.
            if (!IsSynthesized)
                return;
            isSynthesized = false;
            if (Ownership != null) {
                Ownership.Value.SetValue(this);
                // The owner is realized after this instance is stored in it, so a chain of
                // synthesized owners is realized from the innermost outwards, each writing itself
                // into its own owner.
                Ownership.Value.Owner?.Realize();
            }
        }
        
        private Link<ClassModel> cml;
        
        public ClassModel ClassModel {
            get => cml.Target;
            internal set => cml = Link.To(value);
        }

        /// <summary>
        /// One stack per running task, keyed by Task.CurrentId with 0 used outside any task; the
        /// concurrent dictionary lets several tasks add their stacks at once.
        /// </summary>
        private static  readonly ConcurrentDictionary<int, Stack<ClassModel>> classModels = new();
        private static Stack<ClassModel> ActiveStack => classModels.GetOrAdd(Task.CurrentId ?? 0, _ => new());

        public static void Push(ClassModel classModel) => ActiveStack.Push(classModel);

        public static void Pop() => ActiveStack.Pop();

        readonly Dictionary<string, object> values = new();

        /// <summary>
        /// Adopts the model on top of the current task's stack if any; otherwise ClassModel stays
        /// unset until a factory assigns it.
        /// </summary>
        public Instance() {
            if (ActiveStack.TryPeek(out var classModel))
                ClassModel = classModel;
        }

        /// <summary>
        /// Blocks on CreateAsync with no context.
        /// </summary>
        public static Instance New(ClassModel classModel, params (string FieldName, object Value)[] values) => 
            CreateAsync(classModel, null, values).Await();
        
        public static Instance New(Model model, string identity, params (string FieldName, object Value)[] values) => 
            New(ModelLink.Shallow<ClassModel>(identity).Lookup(model), values);

        /// <summary>
        /// Values are seeded before field initialization so fields already given are present when
        /// the rest are initialized, and the invariant runs last on the complete instance.
        /// </summary>
        public static async Task<Instance> CreateAsync(ClassModel classModel, IComplexFront context, params (string FieldName, object Value)[] values) {
            var self = (Instance) Activator.CreateInstance(classModel.RuntimeType);
            self.ClassModel = classModel;
            self.InitValues(values);
            await self.InitializeFieldsAsync(context).NoSync();
            await self.ExerciseInvariantAsync().NoSync();
            return self;
        }

        public static async Task<Instance> CreateAsync(Ownership? ownership, ClassModel classModel, params (string FieldName, object Value)[] values) {
            var self = (Instance) Activator.CreateInstance(classModel.RuntimeType);
            self.Ownership = ownership;
            self.ClassModel = classModel ?? throw new ArgumentNullException(nameof(classModel));
            self.InitValues(values);
            await self.InitializeFieldsAsync().NoSync();
            await self.ExerciseInvariantAsync().NoSync();
            return self;
        }

        /// <summary>
        /// Seeds only the given values: no field initialization and no invariant, giving Clone an
        /// empty shell to copy state into; CreateForCloningAsync adds field initialization but
        /// still skips the invariant.
        /// </summary>
        public static Instance NewForCloning(Ownership? ownership, ClassModel classModel, params (string FieldName, object Value)[] values) {
            var self = (Instance) Activator.CreateInstance(classModel.RuntimeType);
            self.Ownership = ownership;
            self.ClassModel = classModel ?? throw new ArgumentNullException(nameof(classModel));
            return self.InitValues(values);
        }

        public static Task<Instance> CreateForCloningAsync(Ownership? ownership, ClassModel classModel, params (string FieldName, object Value)[] values) => 
            NewForCloning(ownership, classModel, values).InitializeFieldsAsync();

        /// <summary>
        /// Walks up through nested instance owners to the first entity owner. Example: an entity
        /// whose identity field is Key holds instance A in Key, and A holds B in any field; B asks
        /// A, A matches Key, so both give true. Any other owner or no owner gives false.
        /// </summary>
        public bool IsIdOnOwner => (Ownership?.Owner) switch {
            Instance i => i.IsIdOnOwner,
            Entity e => e.EntityModel.IdentityFieldName == Ownership?.FieldName,
            _ => false
        };

        public IComplexModel ComplexModel => ClassModel;
        public IDictionary<string, object> Values => values;

        public object this[string fieldName] {
            get {
                var val = this.GetValue(fieldName);
                // A stored Link is resolved to its target, blocking on the lookup, in the owning
                // entity's transaction when one is found and the current transaction otherwise;
                // other values are returned as stored.
                return val is Link link ? link.LazyTargetAsync(this.FindOwningEntity()?.Transaction ?? Transaction.Current).Await() : val;
            }
            set => this.SetValue(fieldName, value);
        }
        
        /// <summary>
        /// CallerMemberName lets a property of the runtime type call GetVal() or SetVal(value) and
        /// reach the field named after that property.
        /// </summary>
        protected object GetVal([System.Runtime.CompilerServices.CallerMemberName] string fieldName = null) => this.SafeGet(fieldName);
        protected void SetVal(object value, [System.Runtime.CompilerServices.CallerMemberName] string fieldName = null) => 
            this.SetValueInternal(ClassModel.GetField(fieldName), value);

        IEnumerable<Serializer.Accessor> IVirtualMemberAccess.GetAllAccessors() =>
            ComplexModel.AllFields.Select(p => new FieldAccessor(this, p.Name));
        
        /// <summary>
        /// Yields only keys present in the values dictionary, so fields never set are skipped,
        /// while GetAllAccessors yields every field of the model.
        /// </summary>
        IEnumerable<Serializer.Accessor> IVirtualMemberAccess.GetAccessorsForNotNullValues() => 
            values.Keys.Select(p => new FieldAccessor(this, p));

        public async Task<ICollection<Issue>> CollectIssuesAsync() {
            var issues = new List<Issue>();
            await this.OnCollectIssuesRecursivelyAsync(issues).NoSync();
            return issues;
        }

        public IComplex Clone() => IComplexExtensions.Clone<IComplex>(this, NewForCloning(Ownership, ClassModel));

        /// <summary>
        /// Compares only stored values: equal counts and every key present in both with equal
        /// values, null matching null; ClassModel is not compared.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == null && obj == null)
                return true;
            if (!(obj is Instance r))
                return false;
            if (values.Count != r.values.Count)
                return false;
            foreach (var p in values) {
                if (!r.values.TryGetValue(p.Key, out var v))
                    return false;
                if (!(p.Value?.Equals(v) ?? v == null))
                    return false;
            }
            return true;
        }

        public override int GetHashCode() => HashCode.Combine(ClassModel?.GetHashCode() ?? 0, values.GetHashCode());

        /// <summary>
        /// Pairs an instance with an outer context: DefinesField and the indexer go to the context,
        /// the indexer throws InvalidOperationException without one, and Owner is always the
        /// instance.
        /// </summary>
        public readonly struct Front : IComplexFront {
            
            private readonly Instance self;
            private readonly IComplexFront context;

            public override string ToString() => self.ToString();

            public Front(Instance complex, IComplexFront context) => (self, this.context) = (complex, context);
        
            IComplex IComplexFront.Owner => self;

            bool IComplexFront.DefinesField(string fieldName) => context?.DefinesField(fieldName) ?? false;
        
            object IComplexFront.this[string fieldName] {
                get => (context ?? throw new InvalidOperationException())[fieldName];
                set => (context ?? throw new InvalidOperationException())[fieldName] = value;
            }
        }
    }
}
