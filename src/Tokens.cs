/*
 * Vocabulary of runner tokens: attribute names, construct kinds, imperative verbs, branch
 * decorations, control-flow words, and the composition operators for concurrence, sequence and
 * choice. IndexOf scans a Str token list for one of these words.
 */
namespace Valsadex;

public static class Tokens
{
    public enum attributes
    {
        basis, deployment, on, parent, assert, invariant, act,
        onemail, ontextshared, onconfirm, area, entity, template, data,
        expression, execution, constraint,
    }
    public enum constructs { root, dataset, test, entityset, function, action, parameter }
    public enum imperatives { set, add, get, getoradd, delete, alias, unalias, randomseed, fail, confirm, cancel, }
    public const string assertfailure = "assertfailure", @if = "if",
        then = "then", @else = "else", with = "with", @while = "while",
        @foreach = "foreach", @in = "in", @do = "do";
    public const string concurrence = "||", sequence = ";", 
        choice = "|";
    public enum decorations { keeptestbranchonsuccess, stoponfailure }

    /// <summary>
    /// length is an exclusive end index, not a count from start, so start 2 and length 5 check
    /// entries 2 to 4; -1 means not found.
    /// </summary>
    public static int IndexOf(this IList<Str> list, string token, int start = 0, int? length = null)
    {
        for (int i = start; i < (length ?? list.Count); i++) if (list[i] == token) return i;
        return -1;
    }
}
