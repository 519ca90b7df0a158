/*
 * Models a function member with an expression and a static flag. Both fall back to the resolved
 * Fallback function when unset, and it chains diff, patch and print steps onto Callable.
 */
using System.Collections.Generic;
using System.Text;

namespace Valsadex;

public class Function: Callable
{
   #region Expr
   Expr? ex;
   protected override Expr Expr => Expression;
   public Expr Expression
   { get => ex ?? ((Function?)Fallback)?.Expression ?? Str.Null; set => ex = value; }
   #endregion
   #region Static
   bool? s;
   /// <summary>
   /// Because false is stored as null, setting false on a function whose fallback is static still
   /// reads true.
   /// </summary>
   public bool Static
   { get => s ?? ((Function?)Fallback)?.Static ?? false; set => s = value ? true : null; }
   #endregion

   #region ComputeChanges
   public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
   {
      foreach (var change in base.ComputeChanges(newMel)) yield return change;
      var newFunction = (Function)newMel;

      if (s != newFunction.s)
         yield return Modification.CreateModifierChange(Keywords.modifiers.@static, s, newFunction.s);
      if (ex != newFunction.ex)
         yield return Modification.CreatePropertyChange(Keywords.properties.expression, ex, newFunction.ex);
   }
   #endregion
   #region ApplyChanges
   public override bool ApplyChanges(Modification modification)
   {
      // The non-short-circuiting | runs both Apply calls even if the base already applied the
      // change.
      return base.ApplyChanges(modification)
         | modification.Apply(Keywords.modifiers.@static, ref s)
         | modification.Apply(Keywords.properties.expression, ref ex);
   }
   #endregion
   #region AppendProperties
   public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
   {
      return base.AppendProperties(sb, indentation)
         .AppendModifier(indentation, Keywords.modifiers.@static, s)
         .AppendProperty(indentation, Keywords.properties.expression, ex);
   }
   #endregion
}
