using System;

namespace Valsadex;

/// <summary>
/// Expresses an <see cref="Item"/> type whose instances are capable of determining a
/// value that may not be externally evident from the <see cref="Item"/> content alone.
/// For example, a quantity structure that overrides <see cref="IGetValue{I, V}.GetValue"/>
/// to return the result of accumulated flows or the like.
/// </summary>
/// <typeparam name="I">Item type that implements this interface.</typeparam>
/// <typeparam name="V">Type of the value that may be retrieved for the item.</typeparam>
public interface IGetValue<I, V> where I : Item
{
    /// <summary>
    /// The <see cref="ITuple"/> (<see langword="bool"/> Handled, <typeparamref name="V"/>) to be called
    /// by code that aims to determine the value of an <see cref="Item"/> that defines this function.
    /// </summary>
    Func<I, (bool Handled, V)> GetValue { get; }
}
