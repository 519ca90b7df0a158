namespace Valsadex;

/// <summary>
/// A slice of source text (an expression, a line of a test file, a model property) that keeps its original string and its
/// position in it, so that sub-slices can be located in the source. <see cref="Null"/> is the absence of text, unlike an
/// empty slice.
/// </summary>
public readonly struct Str : IEquatable<Str>, IComparable<Str>
{
    /// <summary>The absent text.</summary>
    public static readonly Str Null;

    /// <summary>The string this slice was taken from, or null for <see cref="Null"/>.</summary>
    public string Original { get; }

    /// <summary>The position of the slice in <see cref="Original"/>.</summary>
    public int Start { get; }

    /// <summary>The number of characters in the slice.</summary>
    public int Length { get; }

    public Str(string original) : this(original, 0, original?.Length ?? 0) { }

    public Str(string original, int start) : this(original, start, (original?.Length ?? 0) - start) { }

    public Str(string original, int start, int length)
    {
        if (original is null)
        {
            if (start != 0 || length != 0)
                throw new ArgumentNullException(nameof(original));
        }
        else if (start < 0 || length < 0 || start + length > original.Length)
            throw new ArgumentOutOfRangeException(nameof(start), $"[{start}, {start + length}) is out of the range of '{original}'");
        Original = original;
        Start = start;
        Length = length;
    }

    /// <summary>A slice of <paramref name="str"/> from <paramref name="start"/> (relative to <paramref name="str"/>) to its end.</summary>
    public Str(Str str, int start) : this(str, start, str.Length - start) { }

    /// <summary>A slice of <paramref name="str"/>; <paramref name="start"/> is relative to <paramref name="str"/>.</summary>
    public Str(Str str, int start, int length)
    {
        if (start < 0 || length < 0 || start + length > str.Length)
            throw new ArgumentOutOfRangeException(nameof(start), $"[{start}, {start + length}) is out of the range of '{str}'");
        Original = str.Original;
        Start = str.Start + start;
        Length = length;
    }

    public bool IsNull => Original is null;
    public bool IsEmpty => Length == 0;
    public bool IsNullOrEmpty => Length == 0;
    public bool IsNullOrWhitespace => AsSpan().IsWhiteSpace();

    public ReadOnlySpan<char> AsSpan() => Original is null ? ReadOnlySpan<char>.Empty : Original.AsSpan(Start, Length);

    public char this[int index] => (uint)index < (uint)Length ? Original[Start + index] : throw new IndexOutOfRangeException();

    public Str this[Range range]
    {
        get
        {
            var (offset, length) = range.GetOffsetAndLength(Length);
            return new Str(this, offset, length);
        }
    }

    public Str Trim()
    {
        int start = 0, end = Length;
        while (start < end && char.IsWhiteSpace(this[start]))
            start++;
        while (end > start && char.IsWhiteSpace(this[end - 1]))
            end--;
        return IsNull ? this : new Str(this, start, end - start);
    }

    public bool StartsWith(Str prefix) => !IsNull && AsSpan().StartsWith(prefix.AsSpan(), StringComparison.Ordinal);
    public bool StartsWith(char c) => Length > 0 && this[0] == c;
    public bool EndsWith(Str suffix) => !IsNull && AsSpan().EndsWith(suffix.AsSpan(), StringComparison.Ordinal);
    public bool EndsWith(char c) => Length > 0 && this[Length - 1] == c;

    /// <summary>
    /// Returns the position of the first <paramref name="c"/> that is not enquoted by <paramref name="enquoter"/>, or, when
    /// <paramref name="c"/> is '\0', the position of the first <paramref name="enquoter"/> that is not escaped by a backslash
    /// (the end of a quotation that starts before this slice). Returns -1 when there is none.
    /// </summary>
    public int IndexOf(char c = '\0', char enquoter = '\0')
    {
        if (enquoter == '\0')
            return AsSpan().IndexOf(c);
        var enquoted = false;
        for (var i = 0; i < Length; i++)
        {
            var ch = this[i];
            if (ch == '\\' && enquoter != '\\' && i + 1 < Length)
                i++;
            else if (ch == enquoter)
            {
                if (c == '\0')
                    return i;
                enquoted = !enquoted;
            }
            else if (ch == c && !enquoted)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Splits at every separator character, without regard to nesting or quotes, and leaves out empty parts.
    /// </summary>
    public IEnumerable<Str> Split(params char[] separators) => Split(ScanModes.None, separators);

    /// <summary>
    /// Splits at the <paramref name="splitters"/> that are not nested in parentheses, brackets, braces or quotes, as
    /// <paramref name="modes"/> tells:
    /// <see cref="ScanModes.BalanceParentheses"/>, <see cref="ScanModes.BalanceBrackets"/>, <see cref="ScanModes.BalanceBraces"/> and
    /// <see cref="ScanModes.BalanceQuotes"/> each protect one kind of nesting; <see cref="ScanModes.Nesting"/>, <see cref="ScanModes.Nested"/>,
    /// <see cref="ScanModes.IncludeEscapes"/>, <see cref="ScanModes.SkipAll"/> and <see cref="ScanModes.Spaces"/> protect them all.
    /// A backslash escapes the next character (a splitter or a quote), and the escape is kept in the part.
    /// <see cref="ScanModes.FindWhiteSpace"/> also splits at white space, <see cref="ScanModes.SkipComment"/> ignores the text from a '#'
    /// that is not nested to the end of its line. Parts are trimmed unless no mode is given, and empty parts are left out unless
    /// <see cref="ScanModes.IncludeEmptySplits"/> (without <see cref="ScanModes.SkipEmpty"/>) is given.
    /// </summary>
    public IEnumerable<Str> Split(ScanModes modes, params char[] splitters)
    {
        if (IsNull)
            yield break;
        const ScanModes balanceAll = ScanModes.Nesting | ScanModes.Nested | ScanModes.IncludeEscapes | ScanModes.SkipAll | ScanModes.Spaces;
        var all = (modes & balanceAll) != 0;
        var parentheses = all || modes.HasFlag(ScanModes.BalanceParentheses);
        var brackets = all || modes.HasFlag(ScanModes.BalanceBrackets);
        var braces = all || modes.HasFlag(ScanModes.BalanceBraces);
        var quotes = all || modes.HasFlag(ScanModes.BalanceQuotes);
        var escapes = all || quotes || modes.HasFlag(ScanModes.IncludeEscapes);
        var whitespace = modes.HasFlag(ScanModes.FindWhiteSpace);
        var comments = modes.HasFlag(ScanModes.SkipComment);
        var trim = modes != ScanModes.None;
        var includeEmpty = modes.HasFlag(ScanModes.IncludeEmptySplits) && !modes.HasFlag(ScanModes.SkipEmpty);

        var depth = 0;
        var quote = '\0';
        var from = 0;
        for (var i = 0; i <= Length; i++)
        {
            var atEnd = i == Length;
            var ch = atEnd ? '\0' : this[i];
            var split = atEnd;
            var skipTo = -1;
            if (!atEnd)
            {
                if (escapes && ch == '\\' && i + 1 < Length)
                {
                    i++;
                    continue;
                }
                if (quote != '\0')
                {
                    if (ch == quote)
                        quote = '\0';
                    continue;
                }
                if (quotes && (ch == '"' || ch == '\''))
                {
                    // An apostrophe inside a word ("don't") does not open a quotation.
                    if (ch == '"' || i == 0 || !char.IsLetterOrDigit(this[i - 1]))
                        quote = ch;
                    continue;
                }
                if (parentheses && ch == '(' || brackets && ch == '[' || braces && ch == '{')
                    depth++;
                else if (depth > 0 && (parentheses && ch == ')' || brackets && ch == ']' || braces && ch == '}'))
                    depth--;
                else if (depth == 0)
                {
                    if (comments && ch == '#')
                    {
                        split = true;
                        skipTo = i;
                        while (skipTo < Length && this[skipTo] != '\n')
                            skipTo++;
                    }
                    else
                        split = Array.IndexOf(splitters, ch) >= 0 || whitespace && char.IsWhiteSpace(ch);
                }
            }
            if (!split)
                continue;
            var part = new Str(this, from, i - from);
            if (trim)
                part = part.Trim();
            if (part.Length > 0 || includeEmpty && !(whitespace && char.IsWhiteSpace(ch)))
                yield return part;
            if (skipTo >= 0)
                i = skipTo;
            from = i + 1;
        }
    }

    /// <summary>
    /// Splits a behaviour as <see cref="BehaviourModel"/> reads it: the text inside its outer parentheses into its top-level parts,
    /// each occurrence of a separator being a part of its own and a group in parentheses, brackets, braces or quotes staying whole;
    /// <c>while</c> and <c>with</c> opening a part, and the first <c>do</c> or <c>in</c> after them, are parts of their own too.
    /// Parts are slices of this text, trimmed, and empty ones are left out, whatever the <paramref name="options"/>.
    /// </summary>
    public Str[] Split(Str[] separators, StringSplitOptions options)
    {
        var text = StartsWith('(') && EndsWith(')') ? new Str(this, 1, Length - 2) : this;
        var parts = new List<Str>();
        var awaited = Null;
        var from = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var length = 0;
            if (text[i] == '\\')
                i++;
            else if (text[i] is '(' or '[' or '{')
                i = ExpressionEngine.Closing(text, i);
            else if (text[i] == '"')
                i += new Str(text, i + 1).IndexOf(enquoter: '"') + 1;
            else if (separators.FirstOrDefault(s => new Str(text, i).StartsWith(s)) is { IsNull: false } separator)
                length = separator.Length;
            else if (char.IsLetter(text[i]))
            {
                while (i + length < text.Length && (char.IsLetterOrDigit(text[i + length]) || text[i + length] == '_'))
                    length++;
                var word = new Str(text, i, length);
                if (awaited.IsNull && new Str(text, from, i - from).IsNullOrWhitespace && (word == Tokens.@while || word == Tokens.with) || word == awaited)
                    awaited = word == Tokens.@while ? Tokens.@do : word == Tokens.with ? Tokens.@in : Null;
                else
                {
                    i += length - 1;
                    continue;
                }
            }
            if (length == 0)
                continue;
            Add(new Str(text, from, i - from));
            Add(new Str(text, i, length));
            from = i + length;
            i = from - 1;
        }
        Add(new Str(text, from));
        return [.. parts];

        void Add(Str part)
        {
            if (!part.Trim().IsEmpty)
                parts.Add(part.Trim());
        }
    }

    /// <summary>
    /// Separates the text at the first of the <paramref name="separators"/> that is not nested in parentheses, brackets, braces or
    /// quotes. Returns the text and <see cref="Null"/> when there is no such separator.
    /// </summary>
    public (Str, Str) Separate(params char[] separators)
    {
        var depth = 0;
        var quote = '\0';
        for (var i = 0; i < Length; i++)
        {
            var ch = this[i];
            if (ch == '\\' && i + 1 < Length)
                i++;
            else if (quote != '\0')
            {
                if (ch == quote)
                    quote = '\0';
            }
            else if (ch == '"')
                quote = ch;
            else if (ch is '(' or '[' or '{')
                depth++;
            else if (ch is ')' or ']' or '}')
                depth--;
            else if (depth == 0 && Array.IndexOf(separators, ch) >= 0)
                return (new Str(this, 0, i), new Str(this, i + 1));
        }
        return (this, Null);
    }

    /// <summary>
    /// Returns the words of the text: its parts between white space.
    /// </summary>
    public IEnumerable<Str> AsWords() => Split(ScanModes.FindWhiteSpace);

    public int CompareTo(Str other) => IsNull || other.IsNull ?
        (IsNull ? 1 : 0) - (other.IsNull ? 1 : 0) :
        AsSpan().CompareTo(other.AsSpan(), StringComparison.CurrentCulture);

    public override string ToString() => Original is null ? string.Empty :
        Start == 0 && Length == Original.Length ? Original : Original.Substring(Start, Length);

    public bool Equals(Str other) => IsNull ? other.IsNull : !other.IsNull && AsSpan().SequenceEqual(other.AsSpan());

    public override bool Equals(object obj) => obj switch
    {
        Str str => Equals(str),
        string s => Equals(new Str(s)),
        _ => false
    };

    public override int GetHashCode() => IsNull ? 0 : string.GetHashCode(AsSpan());

    public static bool operator ==(Str a, Str b) => a.Equals(b);
    public static bool operator !=(Str a, Str b) => !a.Equals(b);

    public static Str operator +(Str a, Str b) => a.IsNull ? b : b.IsNull ? a : new Str(a.ToString() + b.ToString());

    public static implicit operator Str(string s) => new(s);
    public static implicit operator string(Str s) => s.IsNull ? null : s.ToString();
}
