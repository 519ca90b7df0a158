using System;
using System.Linq;

namespace Valsadex
{
#pragma warning disable IDE1006
    /// <summary>
    /// Instructs applications to promote the adoption of a certain type or property (<see langword="promoted"/>),
    /// leave it up to the designers of the applications to decide (<see langword="default"/>),
    /// or discourage the adoption from the user interface entirely (<see langword="excluded"/>).
    /// </summary>
    public enum Importance 
    { 
        /// <summary>
        /// Instructs applications to promote the adoption of a certain type or property.
        /// </summary>
        promoted = 1, 
        /// <summary>
        /// Leaves the problem to the designers of the apps to decide.
        /// </summary>
        @default = 0, 
        /// <summary>
        /// Same as <see langword="default"/>, but used in the context of an <see cref="InteractivityAttribute"/> and a method deteminig 
        /// the importance through such attribute, which can receive \null if it was not set.
        /// </summary>
        additional = -1, 
        /// <summary>
        /// Discourages the adoption of a type or property from the context this was set.
        /// </summary>
        excluded = -2 
    }
#pragma warning restore IDE1006
    /// <summary>
    /// Determines where the target of a link is located relative to the linking <see cref="Item"/>.
    /// With <see cref="LinkScopes.Absolute"/>, the <see cref="LinkAttribute.AbsoluteScope"/> value names the location.
    /// </summary>
    public enum LinkScopes
    {
        /// <summary>
        /// The target is located from the root, as named by <see cref="LinkAttribute.AbsoluteScope"/>.
        /// </summary>
        Absolute,
        /// <summary>
        /// The target is located among the siblings of the linking <see cref="Item"/>.
        /// </summary>
        Sibling,
        Parent,
        GrandParent,
        GreatGrandParent
    }

    [Flags]
    public enum ScanModes
    {
        None = 0,
        FindWhiteSpace = 1 << 0,
        BalanceParentheses = 1 << 1,
        BalanceBrackets = 1 << 2,
        BalanceBraces = 1 << 3,
        BalanceScopes = BalanceParentheses | BalanceBrackets | BalanceBraces,
        BalanceQuotes = 1 << 4,
        BalanceScopesAndQuotes = BalanceScopes | BalanceQuotes,
        SkipDelimiters = 1 << 5,
        IncludeEmptySplits = 1 << 6,
        BreakOnSeparator = 1 << 7, IncludeEscapes = 1 << 8, Nested = 1 << 9, Nesting = 1 << 10, SkipAll = 1 << 11, SkipComment = 1 << 12, SkipEmpty = 1 << 13, SkipWhitespace = 1 << 14, Spaces = 1 << 15
    }

    /// <summary>
    /// Two sets of permission flags are available: 1. Operational flags that can be bitwise combined with the 
    /// <see cref="CRUD"/> convenience value and 2. Flags that are orthogonal to the <see langword="CRUD"/> operations:
    /// <see cref="Aggregate"/>, <see cref="View"/>, <see cref="eXecute"/>, <see cref="RemoteLink"/> and <see cref="Export"/>.
    /// </summary>
    [Flags]
    public enum Permissions : ushort
    {
        Create = 1 << 0,
        Read = 1 << 1,
        Update = 1 << 2,
        Delete = 1 << 3,
        Modify = Create | Update | Delete,
        CRUD = Create | Read | Update | Delete,
        Aggregate = 1 << 4,
        View = 1 << 5,
        eXecute = 1 << 6,
        RemoteLink = 1 << 9,
        Export = 1 << 10,
        All = CRUD | Aggregate | View | eXecute | RemoteLink | Export,
        Admin = 1 << 11, Append = 1 << 12, Instantiate = 1 << 13, Schema = 1 << 14, Write = 1 << 15
    }

    public enum NotificationLevels
    {
        Debug = 0,
        Progress = 1,
        Informational = 2,
        Warning = 3,
        Failure = 4
    }

    public delegate bool TryParse<V>(string s, out V value);
}
