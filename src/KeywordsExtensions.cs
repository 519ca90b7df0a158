namespace Valsadex;

using System;
using System.Text.RegularExpressions;

/// <summary>Methods that convert between <see cref="Type"/> and <see cref="Keywords.classifiers"/> enumerations,
/// <see cref="Type"/> and <see cref="Keywords.primitives"/> enumerations; the two kinds of enumeration and the
/// <see cref="object"/> types bound by the keywords in the metamodel.</summary>
/// <remarks>Metamodel expert. Hand-written.</remarks>
public static partial class KeywordsExtensions
{
    /// <summary>Tries to convert the specified <paramref name="value"/> into a pair of a list of
    /// <see cref="Keywords.permissions"/> modifying a <see cref="bool"/> <see langword="result"/>.</summary>
    /// <param name="value">The <see cref="string"/> with the list, a <see cref="string"/> <c>by</c> followed by a <c>.NET</c>
    /// <see cref="bool"/> expression. The latter can embed <c>identity</c> and quoted <see cref="string"/> constants delimited
    /// by <see langword="'"/> as arguments of a relational operator <c>like</c>, as well as other arguments referring to the
    /// entity and the caller's <see cref="Member.name">role</see> and <see cref="Entity.name">entity</see>.</param>
    /// <param name="permissionExpression">The <see cref="Permissions"/> pair.</param>
    /// <returns>The result of the conversion.</returns>
    /// <example><c class="language-cs">t.rank == 0</c> || <c class="language-cs">'busybody' like identity.regencode + '%'</c> by <c class="language-sqon">create|update|delete</c></example>
    /// <example><c class="language-cs">c.area.category == 3</c> by <c class="language-sqon">query</c></example>
    /// <remarks>Syntax check provided. No name, type or semantic checks are performed.</remarks>
    public static bool TryParse
    (
        this string value,
        out PermissionExpression permissionExpression
    )
    {
        var elements = value.Split(" by ");

        permissionExpression = default;

        if (elements.Length == 2 && enumerationMatcher.IsMatch(elements[0] ?? string.Empty))
        {
            foreach (var element in elements[0].Split('|'))
            {
                if (char.IsLower(element[0]) && Enum.TryParse<Keywords.permissions>(element, out var permission))
                {
                    permissionExpression.Targets |= (Permissions)permission;
                }
                else
                {
                    return false;
                }
            }

            permissionExpression.Expression = elements[1]?.Trim();

            return true;
        }

        return false;
    }

    #region Classifiers

    /// <summary>Converts the current <paramref name="classifier"/> into a new <see cref="Item"/> of the most derived metamodel type.</summary>
    /// <param name="classifier">The current <see cref="Keywords.classifiers"/>.</param>
    /// <returns>The new <see cref="Item"/> of the most derived metamodel type.</returns>
    public static Item Create(this Keywords.classifiers classifier)
        => classifier switch
        {
            Keywords.classifiers.site => new SiteModel(),
            Keywords.classifiers.library => new Library(),
            Keywords.classifiers.patch => new Patch(),
            Keywords.classifiers.enumeration => new EnumerationModel(),
            Keywords.classifiers.@class => new ClassModel(),
            Keywords.classifiers.entity => new EntityModel(),
            Keywords.classifiers.container => new ContainerModel(),
            Keywords.classifiers.area => new AreaModel(),
            Keywords.classifiers.association => new AssociationModel(),
            Keywords.classifiers.blob => new BlobModel(),
            Keywords.classifiers.modification => new Modification(),
            _ => throw new ArgumentException($"{classifier} is not a classifier")
        };

    /// <summary>Converts the specified <paramref name="type"/> into a <see cref="Keywords.classifiers"/>.</summary>
    /// <param name="type">The <see cref="Item"/> <see cref="Type"/>.</param>
    /// <returns>The value of the classifier enumeration.</returns>
    public static Keywords.classifiers GetClassifier(this Type type)
        => TryGetClassifier(type) ?? throw new ArgumentException($"{type} is not a classifier");

    /// <summary>Tries to convert the specified <paramref name="itemType"/> into a <see cref="Keywords.classifiers"/>.</summary>
    /// <param name="itemType">The <see cref="Item"/> <see cref="Type"/>.</param>
    /// <returns>The value of the classifier enumeration, null otherwise.</returns>
    public static Keywords.classifiers? TryGetClassifier(this Type itemType)
    {
        if (itemType.IsAssignableTo(typeof(SiteModel)))
        {
            return Keywords.classifiers.site;
        }

        if (itemType.IsAssignableTo(typeof(Library)))
        {
            return Keywords.classifiers.library;
        }

        if (itemType.IsAssignableTo(typeof(Patch)))
        {
            return Keywords.classifiers.patch;
        }

        if (itemType.IsAssignableTo(typeof(EnumerationModel)))
        {
            return Keywords.classifiers.enumeration;
        }

        if (itemType.IsAssignableTo(typeof(ClassModel)))
        {
            return Keywords.classifiers.@class;
        }

        if (itemType.IsAssignableTo(typeof(AssociationModel)))
        {
            return Keywords.classifiers.association;
        }

        if (itemType.IsAssignableTo(typeof(AreaModel)))
        {
            return Keywords.classifiers.area;
        }

        if (itemType.IsAssignableTo(typeof(ContainerModel)))
        {
            return Keywords.classifiers.container;
        }

        if (itemType.IsAssignableTo(typeof(BlobModel)))
        {
            return Keywords.classifiers.blob;
        }

        if (itemType.IsAssignableTo(typeof(EntityModel)))
        {
            return Keywords.classifiers.entity;
        }

        if (itemType.IsAssignableTo(typeof(Modification)))
        {
            return Keywords.classifiers.modification;
        }

        return null;
    }

    /// <summary>Converts the specified <paramref name="item"/> into a <see cref="Keywords.classifiers"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the classifier enumeration.</returns>
    public static Keywords.classifiers GetClassifier(this Item item)
        => item.TryGetClassifier() ?? throw new ArgumentException($"{item} is not a classifier");

    /// <summary>Tries to convert the specified <paramref name="item"/> into a <see cref="Keywords.classifiers"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the classifier enumeration, null otherwise.</returns>
    public static Keywords.classifiers? TryGetClassifier(this Item item)
        => item switch
        {
            SiteModel => Keywords.classifiers.site,
            Library => Keywords.classifiers.library,
            Patch => Keywords.classifiers.patch,
            EnumerationModel => Keywords.classifiers.enumeration,
            ClassModel => Keywords.classifiers.@class,
            AssociationModel => Keywords.classifiers.association,
            AreaModel => Keywords.classifiers.area,
            ContainerModel => Keywords.classifiers.container,
            BlobModel => Keywords.classifiers.blob,
            EntityModel => Keywords.classifiers.entity,
            Modification => Keywords.classifiers.modification,
            _ => null
        };

    #endregion

    #region Primitives

    /// <summary>Converts the current <paramref name="primitive"/> into a new <see cref="Item"/> of the most derived metamodel type.</summary>
    /// <param name="primitive">The current <see cref="Keywords.primitives"/>.</param>
    /// <returns>The new <see cref="Item"/> of the most derived metamodel type.</returns>
    public static Item Create(this Keywords.primitives primitive)
        => primitive switch
        {
            Keywords.primitives.text => new TextField(),
            Keywords.primitives.boolean => new BooleanField(),
            Keywords.primitives.character => new CharacterField(),
            Keywords.primitives.integer => new IntegerField(),
            Keywords.primitives.guid => new GuidField(),
            Keywords.primitives.@decimal => new DecimalField(),
            Keywords.primitives.real => new RealField(),
            Keywords.primitives.date => new DateField(),
            Keywords.primitives.datetime => new DateTimeField(),
            Keywords.primitives.time => new TimeField(),
            Keywords.primitives.link => new LinkField(),
            Keywords.primitives.end => new EndField(),
            Keywords.primitives.step => new StepModel(),
            Keywords.primitives.query => new QueryModel(),
            Keywords.primitives.filter => new FilterModel(),
            Keywords.primitives.function => new Function(),
            Keywords.primitives.action => new ActionModel(),
            Keywords.primitives.parameter => new Parameter(),
            Keywords.primitives.property => new Property(),
            _ => throw new ArgumentException($"{primitive} is not a primitive")
        };

    /// <summary>Converts the specified <paramref name="type"/> into a <see cref="Keywords.primitives"/>.</summary>
    /// <param name="type">The <see cref="Item"/> or <see cref="Backus"/> <see cref="Type"/>.</param>
    /// <returns>The value of the primitive enumeration.</returns>
    public static Keywords.primitives GetPrimitive(this Type type)
        => TryGetPrimitive(type) ?? throw new ArgumentException($"{type} is not a primitive");

    /// <summary>Tries to convert the specified <paramref name="type"/> into a <see cref="Keywords.primitives"/>.</summary>
    /// <param name="type">The <see cref="Item"/> or <see cref="Backus"/> <see cref="Type"/>.</param>
    /// <returns>The value of the primitive enumeration, null otherwise.</returns>
    public static Keywords.primitives? TryGetPrimitive(this Type type)
    {
        if (type == typeof(TextField))
        {
            return Keywords.primitives.text;
        }

        if (type == typeof(BooleanField))
        {
            return Keywords.primitives.boolean;
        }

        if (type == typeof(CharacterField))
        {
            return Keywords.primitives.character;
        }

        if (type == typeof(IntegerField))
        {
            return Keywords.primitives.integer;
        }

        if (type == typeof(GuidField))
        {
            return Keywords.primitives.guid;
        }

        if (type == typeof(DecimalField))
        {
            return Keywords.primitives.@decimal;
        }

        if (type == typeof(RealField))
        {
            return Keywords.primitives.real;
        }

        if (type == typeof(DateField))
        {
            return Keywords.primitives.date;
        }

        if (type == typeof(DateTimeField))
        {
            return Keywords.primitives.datetime;
        }

        if (type == typeof(TimeField))
        {
            return Keywords.primitives.time;
        }

        if (type == typeof(LinkField))
        {
            return Keywords.primitives.link;
        }

        if (type == typeof(EndField))
        {
            return Keywords.primitives.end;
        }

        if (type == typeof(StepModel))
        {
            return Keywords.primitives.step;
        }

        if (type == typeof(QueryModel))
        {
            return Keywords.primitives.query;
        }

        if (type == typeof(FilterModel))
        {
            return Keywords.primitives.filter;
        }

        if (type == typeof(Function))
        {
            return Keywords.primitives.function;
        }

        if (type == typeof(ActionModel))
        {
            return Keywords.primitives.action;
        }

        if (type == typeof(Parameter))
        {
            return Keywords.primitives.parameter;
        }

        if (type == typeof(Property))
        {
            return Keywords.primitives.property;
        }

        if (type == typeof(string) || type == typeof(Str))
        {
            return Keywords.primitives.text;
        }

        if (type == typeof(bool))
        {
            return Keywords.primitives.boolean;
        }

        if (type == typeof(char))
        {
            return Keywords.primitives.character;
        }

        if (type == typeof(int))
        {
            return Keywords.primitives.integer;
        }

        if (type == typeof(Guid))
        {
            return Keywords.primitives.guid;
        }

        if (type == typeof(decimal))
        {
            return Keywords.primitives.@decimal;
        }

        if (type == typeof(double))
        {
            return Keywords.primitives.real;
        }

        if (type == typeof(DateOnly))
        {
            return Keywords.primitives.date;
        }

        if (type == typeof(DateTimeOffset))
        {
            return Keywords.primitives.datetime;
        }

        if (type == typeof(TimeSpan))
        {
            return Keywords.primitives.time;
        }

        if (type.IsOrInheritsFrom<Link>())
        {
            return Keywords.primitives.link;
        }

        return null;
    }

    /// <summary>Tries to convert the specified <paramref name="value"/> into a <see cref="Keywords.primitives"/>.</summary>
    /// <param name="value">The <see cref="object"/>value.</param>
    /// <returns>The value of the primitive enumeration, null otherwise.</returns>
    /// <remarks>In case the <paramref name="value"/> is he invalid state of an <see cref="object"/>, an invalid
    /// state of the primitive enumeration may be returned.</remarks>
    public static Keywords.primitives? TryGetPrimitive(this object value)
        => value switch
        {
            string or Str => Keywords.primitives.text,
            bool => Keywords.primitives.boolean,
            char => Keywords.primitives.character,
            int => Keywords.primitives.integer,
            Guid => Keywords.primitives.guid,
            decimal => Keywords.primitives.@decimal,
            double => Keywords.primitives.real,
            DateOnly => Keywords.primitives.date,
            DateTimeOffset => Keywords.primitives.datetime,
            TimeSpan => Keywords.primitives.time,
            Link => Keywords.primitives.link,
            _ => null
        };

    /// <summary>Converts the specified <paramref name="item"/> into a <see cref="Keywords.primitives"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the primitive enumeration.</returns>
    public static Keywords.primitives GetPrimitive(this Item item)
        => item.TryGetPrimitive() ?? throw new ArgumentException($"{item} is not a primitive");

    /// <summary>Tries to convert the specified <paramref name="item"/> into a <see cref="Keywords.primitives"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the primitive enumeration, null otherwise.</returns>
    public static Keywords.primitives? TryGetPrimitive(this Item item)
        => item.GetType().TryGetPrimitive();

    #endregion

    #region Combined

    /// <summary>Converts the current <paramref name="type"/> into a <see cref="Keywords.classifiers"/>
    /// or <see cref="Keywords.primitives"/>.</summary>
    /// <param name="type">The <see cref="Item"/> or <see cref="Backus"/> <see cref="Type"/>.</param>
    /// <returns>The value of the least derived metamodel enumeration.</returns>
    public static object GetClassifierOrPrimitive(this Type type)
        => type.TryGetClassifierOrPrimitive()
            ?? throw new ArgumentException($"{type} is neither a classifier nor a primitive");

    /// <summary>Tries to convert the current <paramref name="type"/> into a <see cref="Keywords.classifiers"/>
    /// or <see cref="Keywords.primitives"/>.</summary>
    /// <param name="type">The <see cref="Item"/> or <see cref="Backus"/> <see cref="Type"/>.</param>
    /// <returns>The value of the least derived metamodel enumeration, null otherwise.</returns>
    public static object? TryGetClassifierOrPrimitive(this Type type)
        => type.TryGetPrimitive() ?? (object?)type.TryGetClassifier();

    /// <summary>Converts the current <paramref name="item"/> into a <see cref="Keywords.classifiers"/>
    /// or <see cref="Keywords.primitives"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the least derived metamodel enumeration.</returns>
    public static object GetClassifierOrPrimitive(this Item item)
        => item.TryGetClassifierOrPrimitive()
            ?? throw new ArgumentException($"{item} is neither a classifier nor a primitive");

    /// <summary>Tries to convert the current <paramref name="item"/> into a <see cref="Keywords.classifiers"/>
    /// or <see cref="Keywords.primitives"/>.</summary>
    /// <param name="item">The <see cref="Item"/>.</param>
    /// <returns>The value of the least derived metamodel enumeration, null otherwise.</returns>
    public static object? TryGetClassifierOrPrimitive(this Item item)
        => item.GetType().TryGetClassifierOrPrimitive();

    #endregion

    /// <summary>Combines the <see cref="Keywords.primitives"/> enumeration <paramref name="p"/> with a <paramref name="value"/>.</summary>
    /// <param name="p">The <see cref="Keywords.primitives"/> enumeration value.</param>
    /// <param name="value">The <see cref="object"/> value.</param>
    /// <returns>The most derived <see cref="Keywords.primitives"/> enumeration value.</returns>
    /// <exception cref="ArgumentException">If the combination is invalid.</exception>
    public static Keywords.primitives CombineWithValue(this Keywords.primitives p, object value)
    {
        switch (value)
        {
            case int:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.integer => Keywords.primitives.integer,
                    Keywords.primitives.@decimal => Keywords.primitives.@decimal,
                    Keywords.primitives.real => Keywords.primitives.real,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            case decimal:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.integer or
                    Keywords.primitives.@decimal => Keywords.primitives.@decimal,
                    Keywords.primitives.real => Keywords.primitives.real,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            case double:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.integer or
                    Keywords.primitives.@decimal or
                    Keywords.primitives.real => Keywords.primitives.real,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            case DateOnly:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.date => Keywords.primitives.date,
                    Keywords.primitives.datetime => Keywords.primitives.datetime,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            case DateTimeOffset:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.date or
                    Keywords.primitives.datetime => Keywords.primitives.datetime,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            case TimeSpan:
                return p switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.time => Keywords.primitives.time,
                    _ => throw new ArgumentException($"{value} does not combine with {p}")
                };
            default:
                throw new ArgumentException($"{value} does not combine with {p}");
        }
    }

    /// <summary>Combines the <see cref="Keywords.primitives"/> enumeration <paramref name="a"/> with the pre-existing value <paramref name="b"/>.</summary>
    /// <param name="a">The <see cref="Keywords.primitives"/> enumeration value .</param>
    /// <param name="b">The predecessor <see cref="Keywords.primitives"/> enumeration value.</param>
    /// <returns>The most derived <see cref="Keywords.primitives"/> enumeration value.</returns>
    /// <exception cref="ArgumentException">If the specified <paramref name="a"/> and <paramref name="b"/> enumeration values do not combine.</exception>
    public static Keywords.primitives Combine(this Keywords.primitives a, Keywords.primitives b)
    {
        if (a == b)
        {
            return a;
        }

        switch (b)
        {
            case Keywords.primitives.integer:
                return a switch
                {
                    Keywords.primitives.any => Keywords.primitives.integer,
                    Keywords.primitives.real or
                    Keywords.primitives.@decimal => a,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            case Keywords.primitives.@decimal:
                return a switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.integer or
                    Keywords.primitives.@decimal => Keywords.primitives.@decimal,
                    Keywords.primitives.real => Keywords.primitives.real,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            case Keywords.primitives.real:
                return a switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.integer or
                    Keywords.primitives.@decimal or
                    Keywords.primitives.real => Keywords.primitives.real,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            case Keywords.primitives.date:
                return a switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.date => Keywords.primitives.date,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            case Keywords.primitives.datetime:
                return a switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.date or
                    Keywords.primitives.datetime => Keywords.primitives.datetime,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            case Keywords.primitives.time:
                return a switch
                {
                    Keywords.primitives.any or
                    Keywords.primitives.time => Keywords.primitives.time,
                    _ => throw new ArgumentException($"{b} does not combine with {a}")
                };
            default:
                throw new ArgumentException($"{b} does not combine with {a}");
        }
    }

    /// <summary>Promotes a specified arithmetic <see cref="Keywords.primitives"/> enumeration to a specified <see cref="object"/> value.</summary>
    /// <param name="p">The <see cref="Keywords.primitives"/> enumeration value.</param>
    /// <param name="value">The value to promote.</param>
    /// <returns>The promoted value.</returns>
    /// <exception cref="ArgumentException">If the promotion is invalid.</exception>
    public static object Promote(this Keywords.primitives p, object value)
    {
        switch (value)
        {
            case int x:
                if (p == Keywords.primitives.integer)
                {
                    return x;
                }
                else if (p == Keywords.primitives.@decimal)
                {
                    return (decimal)x;
                }
                else if (p == Keywords.primitives.real)
                {
                    return (double)x;
                }
                break;
            case decimal x:
                if (p == Keywords.primitives.@decimal)
                {
                    return x;
                }
                else if (p == Keywords.primitives.real)
                {
                    return (double)x;
                }
                break;
            case double x:
                if (p == Keywords.primitives.real)
                {
                    return x;
                }
                break;
            case DateOnly x:
                if (p == Keywords.primitives.date)
                {
                    return x;
                }
                else if (p == Keywords.primitives.datetime)
                {
                    return x.ToDateTimeOffset();
                }
                break;
            case DateTimeOffset x:
                if (p == Keywords.primitives.datetime)
                {
                    return x;
                }
                break;
            case TimeSpan x:
                if (p == Keywords.primitives.time)
                {
                    return x;
                }
                break;
        }

        if (p == Keywords.primitives.any)
        {
            return value;
        }

        throw new ArgumentException($"{value} is not promotable to {p}");
    }

    #region Regex

    /// <summary>Gets the <see cref="Regex"/> matching any <see cref="Keywords.permissions"/> enumerations separated by the <c>|</c> character..</summary>
    /// <returns>The compiled <see cref="Regex"/>.</returns>
    [GeneratedRegex(@"[_a-zA-Z][_\da-zA-Z]*(\s*\|[_a-zA-Z][_\da-zA-Z]*)*\s*")]
    private static partial Regex GetEnumerationMatcherRegex();

    /// <summary>The compiled <see cref="Regex"/> matching any <see cref="Keywords.permissions"/> enumerations separated by the <c>|</c> character.</summary>
    private static readonly Regex enumerationMatcher = GetEnumerationMatcherRegex();

    #endregion
}
