using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Valsadex {
    public static class Issues {

        public static readonly IDictionary<IComplex, ICollection<Issue>> Cache = new Dictionary<IComplex, ICollection<Issue>>();

        public static bool ClearIssues(this IComplex complex) => Cache.Remove(complex);

        public static void SetIssues(this IComplex complex, ICollection<Issue> issues) {
            complex.ClearIssues();
            Cache.Add(complex, issues);
        }

        public static ICollection<Issue> GetIssues(this IComplex complex) => Cache.TryGetValue(complex, out var issues) ? issues : null;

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
            if (await value.TestExprIAsync(expr, context, scope, doCatch).NoSync() == negate) {
                var prop = property as string ?? Attribute.Frame<Attribute.Property>(property, doCatch)?.Key;
                if (prop != null)
                    expr.Src.Add(issues, level, context.Owner, prop.Break(), value);
            }
        }
    }
}
