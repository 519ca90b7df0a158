using System.Collections;
using Valsadex.Modeling;

namespace Valsadex
{
    public abstract partial class Field
    {
        /// <summary>The class that declares the field, or <c>null</c> when an entity (or another complex) declares it.</summary>
        public ClassModel Class => Complex as ClassModel;

        /// <summary>The complex and field name, e.g. <c>Order.Quantity</c>.</summary>
        public string QualifiedName => $"{Complex?.Name}.{Name}";

        /// <summary>How a null value is completed by navigation. The modeling language declares no navigation, so it is
        /// always <see cref="Navigation.None"/>.</summary>
        public Navigation Navigation => Navigation.None;

        /// <summary>Whether the field must have a value: <c>true</c> when it has a <see cref="Constraint"/>.</summary>
        public Expr Required => (bool)Constraint ? BooleanField.True : Str.Null;

        /// <summary>Whether the field may hold no value: it is not <see cref="Required"/>.</summary>
        public bool IsNullable => !(bool)Required;

        /// <summary>Gets the field as it is seen by <paramref name="complex"/>: the member with this name in the model of the
        /// complex (which may override this one), or this field.</summary>
        public Field GetComplexField(IComplex complex) => complex.ComplexModel.TryGetField(Name) ?? this;

        /// <summary>Whether <paramref name="value"/> can be assigned: the field is not read-only, and the value is of the
        /// field's type (or null).</summary>
        public bool MayAssign(object value) => !IsReadOnly && (value is null || RuntimeType is not Type t || t.IsInstanceOfType(value) || ValidateCopy(value));

        bool ValidateCopy(object value)
        {
            try
            {
                ValidateElement(ref value);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Gets the ancestors of a complex through a reflexive relationship of <paramref name="type"/>. As no field
        /// navigates reflexively (<see cref="Navigation"/>), there are none.</summary>
        public IEnumerable<IComplex> GetReflexiveAncestors(object type) => Enumerable.Empty<IComplex>();

        /// <summary>Gets the value that the field initially has in <paramref name="complex"/> (its <c>initialization:</c> or default
        /// initialization), or <c>null</c>.</summary>
        public Task<object> GetInitialValueAsync(IComplex complex) => DefinesDefaultValue && (bool)Default ? complex.EvaluateAsync(this, Default, new Scope(), null) : complex.GetInitialValueAsync(this);

        /// <summary>Validates <paramref name="value"/> for this field and returns it in the form the field holds it (e.g. a
        /// <see cref="Link"/> for an entity, a list of validated elements for a list field), recorded as observed in <paramref name="request"/>.</summary>
        /// <exception cref="ArgumentException">The value (or one of its elements) cannot be assigned to the field.</exception>
        public Task<object> ValidateAsync(IComplex complex, object value, object unknown, Observation.Request request)
        {
            if (IsList && value is IEnumerable elements and not string)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
                foreach (var element in elements)
                {
                    var e = element;
                    if (e is not null)
                        ValidateElement(ref e);
                    if (e is not null)
                        list.Add(e);
                }
                value = list;
            }
            else if (value is not null)
                ValidateElement(ref value);
            request?.CollectValue(complex, this, value);
            return Task.FromResult(value);
        }

        /// <summary>Returns the issue with the value of the field in <paramref name="complex"/> (or with <paramref name="value"/>,
        /// if given): a value that does not fit the field, or a violated <see cref="Constraint"/>; <c>null</c> if there is none.</summary>
        public async Task<Issue?> GetValueValidationAsync(IComplex complex, object value)
        {
            if (value is not null)
            {
                try
                {
                    await ValidateAsync(complex, value, null, null).NoSync();
                }
                catch (ArgumentException ex)
                {
                    return Issue.Error(ex.Message, complex, Name);
                }
            }
            if ((bool)Constraint && !await complex.IsTrueAsync(Constraint, new Scope()).NoSync())
                return Issue.Error(await complex.GetInstructionAsync(Constraint).NoSync()
                    ?? $"{Caption} does not fulfill {Keywords.properties.constraint} '{Constraint.Body}'.", complex, Name);
            return null;
        }

        /// <summary>Gets the member that this field takes its settings from (<c>base:</c>), as a <typeparamref name="T"/>.</summary>
        protected async Task<T> GetBaseAsync<T>() where T : class, IMemberModel => await MemberModelExtensions.GetBaseAsync(this).NoSync() as T;

        /// <summary>Gets the inherited member that this field overrides, as a <typeparamref name="T"/>.</summary>
        protected async Task<T> GetOverrideAsync<T>() where T : class, IMemberModel => await MemberModelExtensions.GetOverrideAsync(this).NoSync() as T;
    }
}
