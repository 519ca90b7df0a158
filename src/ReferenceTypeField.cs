/*
 * Base for fields with class-typed values; null, or a value assignable to RuntimeType, passes
 * without consulting the base check.
 */
using System.Text.Json;

namespace Valsadex;

public abstract class ReferenceTypeField<T> : Field where T : class
{
    public override Type ElementType => typeof(T);

    public override bool ValidateElement(ref object? value)
        => !(value == null || RuntimeType!.IsAssignableFrom(value.GetType())) && base.ValidateElement(ref value);
}
