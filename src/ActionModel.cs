/*
 * Describes an action member of a model, holding execution, hidden and instruction expressions
 * plus autocommit and destructive flags, each kept in a nullable local field. Most getters use the
 * local field when it is set, then the inherited Fallback action, then Str.Null or false.
 * ComputeChanges, ApplyChanges and AppendProperties first let Callable handle its own fields and
 * then visit the same five local fields, so diffing, patching and printing cover the same set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valsadex;

public class ActionModel: Callable
{
   #region Expr
   Expr? ex;
   protected override Expr Expr => Execution;
   public Expr Execution
   { get => ex ?? Fallback?.Execution ?? Str.Null; set => ex = value; }
   #endregion
   public override string ToString() => $"{Keywords.primitives.action} {Name}";

   #region AutoCommit
   bool? ac;
   /// <summary>
   /// AutoCommit does not consult Fallback, so an action reads false unless its own field is true.
   /// </summary>
   public bool AutoCommit { get => ac == true; set => ac = value; }
   #endregion
   /// <summary>
   /// The cast throws InvalidCastException if the resolved fallback is some other kind of Callable.
   /// </summary>
   public override ActionModel? Fallback => (ActionModel?)base.Fallback;
   #region IsDestructive
   bool? id;
   public bool IsDestructive
   { get => id ?? Fallback?.IsDestructive ?? false; set => id = value; }
   #endregion
   #region Hidden
   Expr? hx;
   public Expr Hidden
   { get => hx ?? Fallback?.Hidden ?? Str.Null; set => hx = value; }
   #endregion
   /// <summary>
   /// Any parameter makes the action hidden, whatever Hidden says.
   /// </summary>
   public bool IsHidden => Parameters.Any() || Hidden.Body == BooleanField.True;

   #region Instruction
   Expr? isx;
   public Expr Instruction
   { get => isx ?? Fallback?.Instruction ?? Str.Null; set => isx = value; }
   #endregion
   /// <summary>
   /// For example, an action with one parameter, or with a Hidden body equal to BooleanField.True,
   /// is left out.
   /// </summary>
   public bool IncludeInPresentation => !Abstract
      && Parameters.Length == 0
      && !IsHidden;

   #region ComputeChanges
   public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
   {
      foreach (var change in base.ComputeChanges(newMel)) yield return change;
      var newAction = (ActionModel)newMel;

      // Raw fields are compared rather than resolved properties, so a value only inherited through
      // Fallback never produces a change.
      if (ac != newAction.ac)
         yield return Modification.CreateModifierChange(Keywords.modifiers.autocommit, ac, newAction.ac);
      if (id != newAction.id)
         yield return Modification.CreateModifierChange(Keywords.modifiers.destructive, id, newAction.id);
      if (hx != newAction.hx)
         yield return Modification.CreatePropertyChange(Keywords.properties.hidden, hx, newAction.hx);
      if (isx != newAction.isx)
         yield return Modification.CreatePropertyChange(Keywords.properties.instruction, isx, newAction.isx);
      if (ex != newAction.ex)
         yield return Modification.CreatePropertyChange(Keywords.properties.execution, ex, newAction.ex);
   }
   #endregion
   #region ApplyChanges
   public override bool ApplyChanges(Modification modification)
   {
      // The non-short-circuiting | makes every Apply run even after an earlier one returns true,
      // and the result is true if any of them applied.
      return base.ApplyChanges(modification)
         | modification.Apply(Keywords.modifiers.autocommit, ref ac)
         | modification.Apply(Keywords.modifiers.destructive, ref id)
         | modification.Apply(Keywords.properties.hidden, ref hx)
         | modification.Apply(Keywords.properties.instruction, ref isx)
         | modification.Apply(Keywords.properties.execution, ref ex);
   }
   #endregion
   #region AppendProperties
   public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
   {
      // Raw fields are passed rather than resolved properties, so inherited values are not written
      // out as if this action declared them.
      return base.AppendProperties(sb, indentation)
         .AppendModifier(indentation, Keywords.modifiers.autocommit, ac)
         .AppendModifier(indentation, Keywords.modifiers.destructive, id)
         .AppendProperty(indentation, Keywords.properties.hidden, hx)
         .AppendProperty(indentation, Keywords.properties.instruction, isx)
         .AppendProperty(indentation, Keywords.properties.execution, ex);
   }
   #endregion
}
