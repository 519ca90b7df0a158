using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex;

/// <summary>
/// Identifies a <see cref="Item"/> that is also capable of defining permissions to expressions formed with <see cref="eXpressionTerms"/>.
/// </summary>
public interface IContainer : IItem
{
    /// <summary>
    /// The <see cref="PermissionExpression"/>s controlling the access to this and other <see cref="Container"/>s using expressions formed with <see cref="eXpressionTerms"/>.
    /// </summary>
    List<PermissionExpression> PermissionExpressions { get; set; }

    /// <summary>
    /// Evaluates this container's expressions for the given permissions on self. It reports
    /// separately whether access can be narrowed and whether it can be broadened.
    /// </summary>
    Task<(bool canNarrow, bool canBroaden)> EvaluatePermissionExpressionsAsync(Permissions permissions, Item self);

    string FormattedPermissions { get; }
}
