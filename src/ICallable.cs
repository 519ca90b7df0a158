/*
 * Describes a member model that exposes a guard expression and its parameters as an array.
 */
using Valsadex.Modeling;

namespace Valsadex;

public interface ICallable : IMemberModel
{
    ExprI Guard { get; }
    Parameter[] Parameters { get; }
}
