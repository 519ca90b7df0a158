/*
 * Wraps a failure raised while analysing a field's expression, naming the model and field in the
 * message and URL-encoding the expression and full name into HelpLink.
 */
using System;
using System.Net;

namespace Valsadex.UI
{
  public class AnalysisException : ApplicationException
  {
    public AnalysisException(Field field, Exception inner) : base($"Analysing {field.ComplexModel.Name}.{field.Name}.{Keywords.properties.expression}.", inner)
    {
      HelpLink = $"http://model.example/expressionanalysis.html?expression={WebUtility.UrlEncode($"{field.Expression}")}&field={WebUtility.UrlEncode(field.FullName)}";
    }
  }
}
