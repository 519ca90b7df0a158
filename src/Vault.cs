/*
 * A Container named after V whose permission expressions come from a static Access field that V
 * itself declares. The constructor reads that field by reflection, and the list cannot be replaced
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Valsadex;

public class Vault<V> : Container where V : Vault<V>, new()
{
    public new string Name { get => base.Name; }

    [Serializer.Exclude]
    private readonly List<PermissionExpression> access;

    protected Vault() {
        base.Name = typeof(V).Name;
        // GetDeclaredField looks only at the runtime type itself. The constructor throws if the
        // field is missing, null, non-static or not a List<PermissionExpression>.
        var field = GetType().GetTypeInfo().GetDeclaredField("Access");
        var value = field is { IsStatic: true } ? field.GetValue(null) : null;
        if (field is null || value is null || field.FieldType != typeof(List<PermissionExpression>) || !field.IsStatic)
            throw new NotImplementedException($"The vault, '{typeof(V).Name}', misses an initialized 'static List<PermissionExpression> Access' field.");
        access = (List<PermissionExpression>)value;
    }

    public override List<PermissionExpression> PermissionExpressions {
        get => access;
        // Replacing the list always throws.
        set => throw new NotSupportedException();
    }
}
