using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Valsadex.NonAsyncApi;

namespace Valsadex;

public static partial class Engine
{
  /// <summary>Writes the models parsed into <paramref name="cache"/> to <paramref name="dotFile"/> as a Graphviz DOT diagram:
  /// a cluster per model and per area (or container), a node per other classifier (entity, association, class, enumeration),
  /// edges for bases, links, association ends and nesting, and an overview of the models and their references.
  /// Line 3 holds the label with the CLI version and arguments that <see cref="DiagramArgsMatch"/> reads back.</summary>
  private static void Diagram(string dotFile, List<Str> filters, DiagramFlags flags, Connection cache)
  {
    Console.WriteLine("Diagramming:");
    fullNames = (flags & DiagramFlags.FullNames) != 0;
    anyEntity = false;
    var members = (flags & DiagramFlags.Members) != 0;
    var inherited = (flags & DiagramFlags.InheritedMembers) == DiagramFlags.InheritedMembers;
    var descriptions = (flags & DiagramFlags.Description) != 0 || (members && (flags & DiagramFlags.NoDescription) == 0);
    var expand = (flags & DiagramFlags.Expand) != 0;

    using var source = cache.CreateTx();
    var models = source.Items.FindItems<Model>(".*", depth: 1).ToList();
    var classifiers = models.SelectMany(m => m.Descendants).OfType<IClassifierModel>().Where(c => c is not AnyModel).ToList();
    var kept = FilterClassifiers(classifiers, filters).Where(c => !(c is EntityModel e && e.IsAbstract &&
      (e is AssociationModel ? (flags & DiagramFlags.NoAbstractAssociations) != 0 :
        e is not ContainerModel && (flags & DiagramFlags.NoAbstractEntities) != 0))).ToHashSet();

    var sb = new StringBuilder();
    var edges = new StringBuilder();
    var second = "  ";

    void appendLabel(IModelElement mel, int cellBorder)
    {
      var complex = mel as IComplexModel;
      sb.Append("<table border=\"0\" cellborder=\"").Append(cellBorder).Append("\" cellspacing=\"0\" cellpadding=\"4\"><tr><td>");
      if (complex != null)
        sb.AppendLabelContent(complex, inherited);
      else
        sb.Append('«').AppendType(mel).Append("»<br/>").Append(mel.Name);
      sb.Append("</td></tr>");
      if (members && (complex != null || mel is EnumerationModel))
      {
        var start = sb.Length;
        sb.Append("<tr><td align=\"left\" balign=\"left\">");
        var first = true;
        foreach (var option in (mel as EnumerationModel)?.Options ?? Enumerable.Empty<string>())
        {
          if (!first)
            sb.Append("<br/>");
          first = false;
          sb.Append(option);
        }
        foreach (var member in complex == null ? Enumerable.Empty<IMemberModel>() : inherited ? complex.AllMembers : complex.Members)
        {
          if (!first)
            sb.Append("<br/>");
          first = false;
          var l = sb.Length;
          if (member is Field field)
            sb.AppendFieldLabel(field);
          else if (member is ICallable callable)
            sb.AppendText(callable.ToString(), callable.Abstract).AppendParameters(callable, expand ? 0 : l);
          else
            sb.AppendText(member.ToString(), member.Abstract);
        }
        if (first)
          sb.Length = start;
        else
          sb.Append("</td></tr>");
      }
      if (descriptions && mel.Description is Str[] description && !description.All(d => d.IsNullOrWhitespace))
      {
        sb.Append("<tr><td align=\"left\" balign=\"left\">");
        if (expand)
          sb.AppendLines(description, italic: true);
        else
          sb.AppendExpression(((Str)string.Join(' ', description)).ClipTo(StringBuilderExtensions.ClipMultilinePropertiesTo), italic: true);
        sb.Append("</td></tr>");
      }
      sb.Append("</table>");
    }

    bool isInside(IModelElement mel, IModelElement container) => ((Item)mel).FindAncestor<Item>(item => item == container) != null;

    StringBuilder appendEdge(IModelElement from, IModelElement to)
    {
      edges.Append(second).AppendName(from).Append(" -> ").AppendName(to).Append(" [");
      if (from is ContainerModel && !isInside(to, from))
        edges.Append("ltail=cluster").AppendName(from, cluster: true).Append(' ');
      if (to is ContainerModel && !isInside(from, to))
        edges.Append("lhead=cluster").AppendName(to, cluster: true).Append(' ');
      return edges;
    }

    void visitChildren(string indentation, IModelElement parent)
    {
      foreach (var classifier in parent.Children.OfType<IClassifierModel>())
        if (classifier is ContainerModel container)
        {
          if (kept.Contains(container) || container.Descendants.OfType<IClassifierModel>().Any(kept.Contains))
            visitCluster(indentation, container);
        }
        else
        {
          if (kept.Contains(classifier))
          {
            sb.Append(indentation).AppendName(classifier).Append(" [label=<");
            appendLabel(classifier, 1);
            sb.Append('>').AppendHints(classifier).AppendLine("]");
            if (parent is IComplexModel && parent is not ContainerModel && kept.Contains((IClassifierModel)parent))
              appendEdge(parent, classifier).AppendLine("dir=back arrowtail=diamond]");
          }
          visitChildren(indentation, classifier);
        }
    }

    void visitCluster(string indentation, IModelElement mel)
    {
      sb.Append(indentation).Append("subgraph cluster").AppendName(mel, cluster: true).AppendLine(" {");
      var inner = indentation + second;
      sb.Append(inner).Append("graph [label=<");
      appendLabel(mel, 0);
      sb.Append('>').AppendClusterHints(mel).AppendLine("]");
      if (mel is ContainerModel)
        sb.Append(inner).AppendName(mel).AppendLine(" [shape=point style=invis]");
      visitChildren(inner, mel);
      sb.Append(indentation).AppendLine("}");
    }

    sb.Append("digraph \"").Append(Path.GetFileName(dotFile)).AppendLine("\" {");
    sb.Append(second).AppendLine("graph [");
    sb.Append("    compound=true label=<<table border=\"0\"><tr><td>").Append(Label).Append(DiagramArgs)
      .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).AppendLine("</td></tr></table>>");
    if ((flags & DiagramFlags.NoLabel) != 0)
      sb.AppendLine("    label=\"\"");
    sb.Append("    ").AppendLine(SetFont);
    sb.Append(second).AppendLine("]");
    sb.Append(second).Append("node [shape=none margin=0 ").Append(SetFont).AppendLine("]");
    sb.Append(second).Append("edge [").Append(SetFont).AppendLine("]");

    foreach (var model in models.Where(m => m.Descendants.OfType<IClassifierModel>().Any(kept.Contains)))
    {
      Console.WriteLine($"    {model}");
      visitCluster(second, model);
    }

    foreach (var complex in classifiers.OfType<IComplexModel>().Where(kept.Contains))
    {
      if (complex.Base is IComplexModel @base && kept.Contains(@base) && !complex.Hints().Contains(DiagramHints.NoBaseLink) &&
        !((flags & DiagramFlags.NoAbstractBaseLinks) != 0 && @base.IsAbstract()) &&
        !((flags & DiagramFlags.NoStereotypeBaseLinks) != 0 && @base.DeclaresStereotype))
        appendEdge(@base, complex).AppendLine("dir=back arrowtail=empty]");
      foreach (var link in complex.Members.OfType<LinkField>())
        if (link is EndField || (flags & DiagramFlags.Links) != 0)
          foreach (var target in link.ImmediateTargets.Where(t => t is AnyModel || kept.Contains(t)))
          {
            appendEdge(complex, target);
            if (link is EndField)
              edges.Append("arrowhead=none ");
            if (link.Hints().Contains(DiagramHints.XLabel))
              edges.Append('x');
            edges.AppendLink(link, link is EndField end ? end.Multiplicity : link.IsList ? Multiplicity.Any : null).AppendLine("]");
          }
    }

    if ((flags & DiagramFlags.NoReferences) == 0)
      foreach (var model in models)
      {
        sb.Append(second).AppendName(model).Append(" [label=<");
        sb.Append("<table border=\"0\" cellborder=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr><td>«")
          .AppendType(model).Append("»<br/>").Append(model.Name).Append("</td></tr>");
        if ((flags & DiagramFlags.Index) != 0)
        {
          sb.Append("<tr><td align=\"left\" balign=\"left\">");
          var first = true;
          foreach (var classifier in model.Descendants.OfType<IClassifierModel>().Where(kept.Contains))
          {
            if (!first)
              sb.Append("<br/>");
            first = false;
            sb.AppendType(classifier).Append(' ').Append(classifier.Name);
          }
          sb.Append("</td></tr>");
        }
        sb.AppendLine("</table>>]");
        foreach (var reference in model.References)
          if (reference.ResolvedTarget is Model target && models.Contains(target))
            appendEdge(model, target).AppendLine("style=dashed arrowhead=open label=<references>]");
      }

    if (anyEntity)
      sb.Append(second).Append(AnyModel.Any).AppendLine(" [label=<<table border=\"0\" cellborder=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr><td>«entity»<br/><i>any</i></td></tr></table>>]");
    sb.Append(edges).AppendLine("}");

    Console.WriteLine($"writing {dotFile} ...");
    File.WriteAllText(dotFile, sb.ToString());
  }

  /// <summary>Keeps the classifiers selected by the <c>-filter:</c> segments <c>[!]&lt;namepart&gt;[$][-[b][d][s][t][a]]</c>
  /// (all of them when there are none). A segment matches the classifiers whose full name contains the namepart (ends with it
  /// when <c>$</c> follows); those are selected themselves, together with their bases (<c>b</c>), derived classifiers
  /// (<c>d</c>) and associates through links and associations (<c>a</c>). With <c>t</c> the namepart names a stereotype: the
  /// classifiers with that stereotype are selected, and the stereotype itself only with <c>s</c>. Segments starting with
  /// <c>!</c> remove their selection from the union of the others (or from all classifiers if all segments start with <c>!</c>).</summary>
  private static IEnumerable<IClassifierModel> FilterClassifiers(List<IClassifierModel> classifiers, List<Str> filters)
  {
    if (filters == null)
      return classifiers;
    var included = new HashSet<IClassifierModel>();
    var excluded = new HashSet<IClassifierModel>();
    var including = false;
    foreach (string segment in filters)
    {
      var exclude = segment.StartsWith('!');
      var namepart = exclude ? segment[1..] : segment;
      var relations = string.Empty;
      var dash = namepart.LastIndexOf('-');
      if (dash >= 0 && namepart[(dash + 1)..].All("bdsta".Contains))
        (namepart, relations) = (namepart[..dash], namepart[(dash + 1)..]);
      var atEnd = namepart.EndsWith('$');
      if (atEnd)
        namepart = namepart[..^1];
      bool matches(IModelElement mel) => mel != null && (atEnd ? mel.FullName.EndsWith(namepart) : mel.FullName.Contains(namepart));

      var selection = exclude ? excluded : included;
      including |= !exclude;
      var anchors = classifiers.Where(matches).ToList();
      if (relations.Contains('s') || !relations.Contains('t'))
        selection.UnionWith(anchors);
      if (relations.Contains('t'))
        selection.UnionWith(classifiers.Where(c => c is IComplexModel complex && matches(complex.GetStereotype())));
      foreach (var anchor in anchors.OfType<IComplexModel>())
      {
        if (relations.Contains('b'))
          for (var @base = anchor.Base; @base != null; @base = @base.Base)
            selection.Add(@base);
        if (relations.Contains('d'))
          selection.UnionWith(classifiers.OfType<IComplexModel>().Where(c => c != anchor && c.IsOrInherits(anchor)));
        if (relations.Contains('a'))
          foreach (var complex in classifiers.OfType<IComplexModel>())
            foreach (var link in complex.AllFields.OfType<LinkField>())
              if (complex == anchor)
                selection.UnionWith(link.ImmediateTargets);
              else if (link.ImmediateTargets.Any(t => (object)t == anchor))
              {
                selection.Add(complex);
                if (complex is AssociationModel association && link is EndField)
                  selection.UnionWith(association.AllEnds.SelectMany(e => e.ImmediateTargets));
              }
      }
    }
    return (including ? included : (IEnumerable<IClassifierModel>)classifiers).Where(c => c is not AnyModel && !excluded.Contains(c));
  }
}
