/*
 * Renders a model or a complex model as indented text for tests. Each complex prints its own text,
 * then all its fields one per line, then its classifier children recursively one indentation level
 * deeper. AnyModel entries are skipped at every level, and non-complex classifiers print only
 * their own text.
 */
using System.Linq;
using System.Text;

namespace Valsadex.TestExtensions {
  public static class ModelTestExtensions {
    public static string TestDump(this IComplexModel complex)
    =>    new StringBuilder().DoTestDump(complex, string.Empty).ToString();

    static StringBuilder DoTestDump(this StringBuilder sb,IComplexModel complex, string indentation) {
      if (complex is AnyModel)
        return sb;
      sb.Append(indentation).Append(complex.ToString());
      indentation = Indentation.Indent(indentation);
      foreach (Field f in complex.AllFields)
        sb.AppendLine().Append(indentation).Append(f.ToString());
      DoTestDumpChildren(sb, complex, indentation);
      return sb;
    }

    static StringBuilder DoTestDumpChildren(this StringBuilder sb, IModelElement element, string indentation) {
      foreach (IClassifierModel cm in element.Children.OfType<IClassifierModel>())
        if (!(cm is AnyModel)) {
          // The line break is written before each child, so the dump never ends with a trailing
          // newline.
          sb.AppendLine();
          if (cm is IComplexModel cmp)
            sb.DoTestDump(cmp, indentation);
          else
            sb.Append(indentation).Append(cm.ToString());
        }
      return sb;
    }

    public static string TestDump(this Model model)    
    =>    DoTestDumpChildren(new StringBuilder().Append(model.ToString()),model, Indentation.First).ToString();
  }
}
