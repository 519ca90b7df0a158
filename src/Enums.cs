/*
 * Declares enumerations for a direction (none, in or out), a time precision, and the Valsadex
 * keyword sets: primitive types, classifiers, property keywords, modifiers and permissions. The
 * keyword enums are nested in the partial static class Keywords. Their member names are lowercase,
 * and those that clash with C# reserved words carry @ so they stay valid identifiers. The
 * permissions enum uses distinct bit values on a ushort base, so its members can be OR-ed
 * together, as modify is.
 */
using System.Resources;
using System.Runtime.CompilerServices;
using Valsadex.Modeling;

namespace Valsadex;

#pragma warning disable SA1623

public enum Directions
{
    /// <summary>
    /// None is 0, so it is the value a Directions field holds before anything is assigned.
    /// </summary>
    None = 0,
    In = 1,
    Out = 2
}

/// <summary>
/// No values are assigned here, so Days is 0 and Full is 6. The values rise as the unit gets finer,
/// which lets a numeric comparison order two precisions.
/// </summary>
public enum TimePrecision
{
    Days,
    Hours,
    Minutes,
    Seconds,
    MilliSeconds,
    MicroSeconds,
    Full
}

/// <summary>
/// Enumerates keywords in Valsadex.
/// </summary>
public static partial class Keywords
{
    /// <summary>
    /// Enumerates all primitive types.
    /// </summary>
    public enum primitives
    {
        any,
        property,
        text,
        boolean,
        character,
        integer,
        guid,
        /// <summary>
        /// The @ only escapes the C# keyword, so the member's name is decimal, and it keeps its
        /// implicit position in the sequence.
        /// </summary>
        @decimal,
        real,
        date,
        datetime,
        time,
        link,
        end,
        query,
        filter,
        step,
        action,
        function,
        parameter
    }

    public enum classifiers
    {
        site,
        library,
        patch,
        enumeration,
        /// <summary>
        /// The name of this member is class. The @ is needed because class is reserved.
        /// </summary>
        @class,
        entity,
        container,
        area,
        association,
        blob,
        modification
    }
 
    /// <summary>
    /// Keywords for property types.
    /// </summary>
    public enum properties
    {
        caption,
        image,
        description,
        modelurl,
        diagramhint,
        modelconstraint,
        type,
        origin,
        version,
        references,
        profiles,
        profilecaptions,
        admin,
        @base,
        @override,
        identity,
        collection,
        mixin,
        alias,
        collectioncaption,
        url,
        scope,
        multiplicity,
        constraint,
        invariant,
        comparison,
        defaultfilter,
        mapkey,
        @readonly,
        hidden,
        locked,
        expression,
        @default,
        initialization,
        propagation,
        permissions,
        options,
        placeholder,
        format,
        precision,
        entities,
        depth,
        orderby,
        entity,
        ancestor,
        byfieldconstraint,
        proposal,
        byfieldproposal,
        head,
        direction,
        incaption,
        guard,
        entry,
        behaviour,
        success,
        instruction,
        importance,
        title,
        summary,
        execution,
        oncreate,
        onrefresh,
        ondelete,
        oncopy,
        onsave,
        filter,
        target,
        renameto,
        moveto,
        replace,
        changes,
        /// <summary>
        /// Members listed on one line still take consecutive implicit values that continue after
        /// changes, so inserting a member above them shifts all their numbers.
        /// </summary>
        category, color, comment, culture, documentation, example, group, height, help, hint, icon, label, order, property, serializer, sortorder, style, tablename, tooltip, unit, width
    }

    /// <summary>
    /// Enumerates all modifiers that can be activated against newly defined or modified members of model elements.
    /// </summary>
    public enum modifiers
    {
        @abstract,
        @private,
        @sealed,
        @static,
        defaulted,
        sealproperties,
        keepfacts,
        profile,
        stereotype,
        singleton,
        byself,
        byancestor,
        owning,
        descending,
        password,
        @short,
        multiline,
        email,
        phone,
        url,
        percent,
        noanalysis,
        link,
        image,
        video,
        audio,
        list,
        delete,
        autoexecute,
        autocommit,
        destructive
    }

    /// <summary>
    /// Enumerates all permissions a class can be augmented with or member can be restricted with.
    /// </summary>
    public enum permissions : ushort
    {
        /// <summary>
        /// The values are single bits (1, 4, 8, 32, 64), so a set of permissions fits in one ushort
        /// and can be tested with bitwise AND.
        /// </summary>
        create = 1,
        delete = 8,
        update = 4,
        /// <summary>
        /// modify combines create, update and delete: 1 | 4 | 8 = 13, so it grants all three at
        /// once.
        /// </summary>
        modify = create | update | delete,
        view = 32,
        execute = 64
    }
}
#pragma warning restore SA1623
