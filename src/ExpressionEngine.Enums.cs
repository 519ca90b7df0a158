/*
 * Declares word lists grouped by kind: prefix and infix operators, constants, general functions,
 * and functions specific to date-times, lists, enumerations and text. Every member is lowercase,
 * and each enum numbers its members from zero in declaration order.
 */
namespace Valsadex
{
    public static partial class ExpressionEngine
    {
        /// <summary>
        /// Operators written before a single operand; only one is declared.
        /// </summary>
        internal enum PrefixOps
        {
            not,
        }

        internal enum Consts
        {
            nil,
        }

        /// <summary>
        /// Word operators placed between two operands; in, else, is and as are C# keywords, so they
        /// carry the @ prefix, which is not part of the member name that ToString or Enum.Parse
        /// sees.
        /// </summary>
        internal enum InfixOps
        {
            and,
            or,
            xor,
            @in,
            @else,
            @is,
            @as
        }

        /// <summary>
        /// Values follow declaration order, so inserting or reordering members shifts the numbers
        /// of all later members, which matters wherever these values are stored or compared
        /// numerically.
        /// </summary>
        internal enum Funcs
        {
            floor,
            ceiling,
            round,
            guid,
            newguid,
            datetime,
            now,
            date,
            today,
            time,
            randomseed,
            random,
            min,
            max,
            list,
            join,
            format,
            @case,
            type,
            stereotype,
            isvalid,
            getissues,
            getaliases,
            isaliasedwith,
            isreadonly,
            hasvalue,
            canexecute,
            get,
            getoradd,
            set,
            evaluate,
            usercount,
            usernames,
            deviceid,
            sitehash,
            hash,
            isabstract,
            model,
            fail,
        }

        internal enum DateTimeFuncs
        {
            monthstart,
            monthend,
            quarterstart,
            quarterend,
            yearstart,
            yearend,
            day,
            month,
            year,
            dayofweek,
            dayofyear,
            addmonths,
            addyears,
            tooffset,
            /// <summary>
            /// format and date also exist in Funcs; the enums are separate types, so the shared
            /// words do not clash.
            /// </summary>
            format,
            date,
            adddays,
            addhours,
            addminutes,
            addseconds,
            addmilliseconds,
        }

        internal enum ListFuncs
        {
            sum,
            min,
            max,
            avg,
            find,
            where,
            any,
            all,
            first,
            last,
            single,
            count,
            orderby,
            orderbydescending,
            reverse,
            take,
            select,
            stdev,
            median,
        }

        internal enum EnumerationFuncs
        {
            options,
        }

        internal enum TextFuncs
        {
            length,
            lowercase,
            uppercase,
            trim,
            isempty,
            isnonwhitespace,
            isidentifier,
            isemail,
            replace,
            startswith,
            endswith,
            contains,
            matches,
            aswords,
            aslines,
        }
    }
}
