/*
 * Keeps a shared cache of issue collections per complex, and builds issues by testing expressions
 * against values. Error and warning checks add an issue when the test fails, information checks
 * when it holds. Each issue message names the broken property in spaced lower-case words and
 * quotes the expression's source, and is reported on the context's owner, or on the value itself
 * when it is a complex.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Valsadex {
    public static class Issues {

        /// <summary>
        /// A plain dictionary, so concurrent use is not synchronized; keys are matched by the
        /// complex's own Equals and GetHashCode.
        /// </summary>
        public static readonly IDictionary<IComplex, ICollection<Issue>> Cache = new Dictionary<IComplex, ICollection<Issue>>();

        public static bool ClearIssues(this IComplex complex) => Cache.Remove(complex);

        public static void SetIssues(this IComplex complex, ICollection<Issue> issues) {
            // Removing first keeps Add from throwing on an existing key, so this replaces any
            // earlier collection.
            complex.ClearIssues();
            Cache.Add(complex, issues);
        }

        public static ICollection<Issue> GetIssues(this IComplex complex) => Cache.TryGetValue(complex, out var issues) ? issues : null;

        /// <summary>
        /// Keeps issues reported on this complex for this field name whose detail is an exception;
        /// null when nothing is cached.
        /// </summary>
        public static IEnumerable<Issue> GetFieldExceptions(this IComplex complex, Field field) =>
            complex.GetIssues()?.Where(i => i.Item == complex && i.Member == field.Name && i.Detail is System.Exception);

        public static Task ErrIfNotAsync(this ICollection<Issue> issues, object value, ExprI expr, 
            object property, IComplexFront context = null, Scope scope = null, bool doCatch = true) =>
                DoTestExprIAsync(issues, value, expr, property, context, scope, doCatch, Issue.Levels.Error);
        
        public static Task WarnIfNotAsync(this ICollection<Issue> issues, object value, ExprI expr, 
            object property, IComplexFront context = null, Scope scope = null, bool doCatch = true) =>
                DoTestExprIAsync(issues, value, expr, property, context, scope, doCatch, Issue.Levels.Warning);
        
        public static Task InformIfAsync(this ICollection<Issue> issues, object value, ExprI expr, 
            Keywords.properties property, IComplexFront context = null, Scope scope = null, bool doCatch = true) =>
                DoTestExprIAsync(issues, value, expr, property, context, scope, doCatch, Issue.Levels.Information, negate: true);
                                
        private static async Task DoTestExprIAsync(ICollection<Issue> issues, object value, ExprI expr,
                object property, IComplexFront context, Scope scope, bool doCatch, Issue.Levels level, bool negate = false)
        {
            // Error and warning pass negate false, adding an issue when the test is false;
            // information passes true, adding one when it holds.
            if (await value.TestExprIAsync(expr, context, scope, doCatch).NoSync() == negate) {
                // A string property is used as is, anything else by its ToString, such as a
                // keyword enum's name; a null property adds no issue.
                var prop = property as string ?? property?.ToString();
                if (prop != null)
                    expr.Src.Add(issues, level, context?.Owner ?? value as IComplex, prop.Break(), value);
            }
        }

        /// <summary>
        /// Whether the body of <paramref name="expr"/> holds for <paramref name="value"/>; true when there is no body, and false when
        /// the evaluation fails and <paramref name="doCatch"/> is set.
        /// </summary>
        public static async Task<bool> TestExprIAsync(this object value, ExprI expr, IComplexFront context, Scope scope, bool doCatch)
        {
            if (!(bool)expr)
                return true;
            try {
                // A fresh scope is used when none is given.
                return await value.IsTrueAsync(expr, context, scope ?? new Scope()).NoSync();
            }
            catch when (doCatch) {
                return false;
            }
        }

        /// <summary>
        /// Adds an issue at <paramref name="level"/> about <paramref name="owner"/>: the property named <paramref name="brokenProperty"/>,
        /// whose source is <paramref name="source"/>, is not fulfilled by <paramref name="value"/>.
        /// </summary>
        public static void Add(this Str source, ICollection<Issue> issues, Issue.Levels level, IComplex owner, string brokenProperty, object value) =>
            issues.Add(Issue.Report(level, $"The {brokenProperty} '{source}' is not fulfilled by {value.FormatValue() ?? "nil"}", owner));

        /// <summary>
        /// Breaks a property name into lower-case words: "modelConstraint" gives "model constraint".
        /// </summary>
        public static string Break(this string propertyName)
        {
            // Example: "IsOK" gives "is o k": the leading capital gets no space, and each later
            // capital gets one unless a space already precedes it.
            var sb = new System.Text.StringBuilder(propertyName.Length + 4);
            foreach (var c in propertyName) {
                if (char.IsUpper(c) && sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
