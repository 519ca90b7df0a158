namespace Valsadex;

/// <summary>Extension methods for arrays.</summary>
public static class ArrayExtensions
{
    /// <summary>Concatenates two arrays, either of which may be <c>null</c>; <c>null</c> if both are.</summary>
    /// <remarks>Without this overload, <c>array.Chain(otherArray)</c> binds to <see cref="LinqExtensions.Chain{T}(T, T[])"/>
    /// with <c>T</c> the array type, giving a sequence of arrays.</remarks>
    public static IEnumerable<T>? Chain<T>(this T[]? first, T[]? second) =>
        first is null ? second : second is null ? first : first.Concat(second);
}
