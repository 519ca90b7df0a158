/*
 * Parses a textual behaviour expression into a tree of nodes stored under a step or entity, and
 * exposes that tree for reading. ParseAsync replaces any earlier BehaviourModel on the owner, then
 * ParseToNodeAsync turns the text into tokens, parsing parenthesized groups recursively. It then
 * rewrites the token list in passes: while/do prefixes, with/in prefixes, step calls or imperative
 * expressions, prefix binding, and finally joining operands by operator. Every node is first added
 * directly under the behaviour and later moved into the branch that owns it, so the node left
 * after the last pass is the root. Iterative and indexed nodes look up their child in the item
 * tree, while combined nodes keep links to their operands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valsadex.Modeling;
namespace Valsadex {public sealed class BehaviourModel : SingleChild {
   public static readonly Str Concurrence = "||", Sequence = ";", Choice = "|";
   /// <summary>
   /// The order sets operator precedence in ParseToNodeAsync's last pass: Concurrence binds
   /// tightest, then Choice, then Sequence.
   /// </summary>
   public static readonly Str[] Operators = {Concurrence, Choice, Sequence};
   public override string ToString() => $"{Parent}.{Keywords.properties.behaviour}";
   public abstract class Node : AutoSortedItem {
      /// <summary>
      /// Shared Nil instance, created through the private constructor so no other instance can
      /// exist.
      /// </summary>
      public static readonly BehaviourModel.Nil Nil = BehaviourModel.Nil.CreateInstance();}
   public abstract class Branch : Node {
      public abstract IEnumerable<Node> Children {get;}}
   public abstract class Leaf : Node {}
   public sealed class Nil : Leaf {
      Nil() {}
      internal static Nil CreateInstance() => new();}
   public sealed class IterativeExecution : Branch {
      public Str Condition;
      /// <summary>
      /// Single-or-default of the items FindItemsAsync returns for ".*" and 1, so it is null until
      /// the prefix-binding pass moves an operand under this node; blocks on the async lookup.
      /// </summary>
      public Node Iteratee => FindItemsAsync<Node>(".*", 1).Await().GetSingleOrDefault();
      public override IEnumerable<Node> Children => new[] { Iteratee };
      public override string ToString() => TxStatus + Tokens.@while + " " +  
         Condition + " " + Tokens.@do;}
   public abstract class Operation : Branch {public Str Operator;}
   public sealed class IndexedExecution : Operation {
      public Str IndexName, IndexSequence;
      public Node IndexedOperand => FindItemsAsync<Node>(".*", 1).Await().GetSingleOrDefault();
      public override IEnumerable<Node> Children => new[] { IndexedOperand };
      public override string ToString() => TxStatus + Tokens.with + " " + 
         IndexName + " " + Tokens.@in + " " + IndexSequence + " "+ Operator; }
   public sealed class CombinedExecution : Operation {
      /// <summary>
      /// The list is created on the first append; until then Operands yields an empty sequence.
      /// </summary>
      List<Link<Node>> operands; public IEnumerable<Link<Node>> Operands => (IEnumerable<Link<Node>>)operands ?? Array.Empty<Link<Node>>();
      public override IEnumerable<Node> Children => Operands.Select(o => o.Target);
      /// <summary>
      /// Records a link to the node, then makes this item its parent: a node without a parent is
      /// added here and its added result is returned, while a parented node is moved here.
      /// </summary>
      public async Task<Node> AppendAsync(Node node) {
         (operands ??= new()).Add(Link.To(node));
         if(node.Parent == null) return await AddAsync(node).NoSync();
         await node.MoveToAsync(this).NoSync();
         return node;}
      public override string ToString() => TxStatus + Operator; }
   public sealed class StepExecution : Leaf {
      public Link<StepModel> ModelLink;
      public Str Arguments;
      /// <summary>
      /// Resolves the link lazily within this item's Transaction and blocks until it completes.
      /// </summary>
      public StepModel Model => ModelLink.LazyTargetAsync(Transaction).Await();
      public override string ToString() => TxStatus + ModelLink + "(" + Arguments + ")";}
   public sealed class ImperativeExecution : Leaf {
      public Str Expression;
      public override string ToString() => TxStatus + Expression;}
   /// <summary>
   /// After a successful parse the node returned by ParseToNodeAsync is the only one left directly
   /// under the behaviour, because every other node was moved into a branch.
   /// </summary>
   public async Task<Node> GetRootAsync() =>     
      (await FindItemsAsync<Node>(".*", 1).NoSync()).GetSingle();
   /// <summary>
   /// The owner is the step when one is given, otherwise the entity. Any existing behaviour is
   /// deleted before the blank check, so a null or whitespace expression clears the behaviour and
   /// returns null.
   /// </summary>
   public static async Task<BehaviourModel> ParseAsync(Str expression,
      StepModel step = null, EntityModel entity = null) {var parent = (Item)step??entity;
      var behaviour = await parent.FindAsync<BehaviourModel>().NoSync();
      if(behaviour != null) await behaviour.DeleteAsync().NoSync();
      if(expression.IsNullOrWhitespace) return null;
      behaviour = await parent.AddAsync(new BehaviourModel()).NoSync();
      await ParseToNodeAsync(behaviour, expression, step, entity).NoSync();
      return behaviour;}
   /// <summary>
   /// Runs the same steps as ParseAsync.
   /// </summary>
   public static async Task<BehaviourModel> TestParseAsync(Str expression,
      StepModel step = null, EntityModel entity = null) {var parent = (Item)step??entity;
      var behaviour = await parent.FindAsync<BehaviourModel>().NoSync();
      if(behaviour != null) await behaviour.DeleteAsync().NoSync();
      if(expression.IsNullOrWhitespace) return null;
      behaviour = await parent.AddAsync(new BehaviourModel()).NoSync();
      await ParseToNodeAsync(behaviour, expression, step, entity).NoSync();
      return behaviour;}
   async static Task<Node> ParseToNodeAsync(Item parent, Str expression, 
      StepModel step = null, EntityModel entity = null) {
      // The whole expression is wrapped in parentheses before splitting. A segment equal to Choice
      // is an operator, and two consecutive Choice segments become one Concurrence token.
      Str[] segments = ((Str)"("+expression+")").Split(new[] { Sequence, Choice}, 
            StringSplitOptions.None);
      var tokens = new List<object>();
      for(var i = 0; i < segments.Length; i++)  //Initialization
         if(segments[i] == Choice) 
            if(i + 1 < segments.Length && segments[i + 1] == Choice) {
               tokens.Add(Concurrence); i++;}
            else tokens.Add(Choice);
         else if(segments[i][0] == '(' && segments[i][^1] == ')') {
            var subexpr = ((Str)segments[i][1..^1]).Trim();
            // A parenthesized segment is parsed into a node under the same parent and entity, and
            // that node stands in the token list as one operand.
            tokens.Add(await ParseToNodeAsync(parent, subexpr, null, entity).NoSync());}
         else tokens.Add(segments[i]);
      // The bound guarantees tokens up to i+3 exist: while, condition, do, body.
      for(var i = 0; i < tokens.Count - 3; i++) //Iterations
         if(tokens[i].Equals(Tokens.@while)) {
            var j = i + 2; while(j < tokens.Count - 1 && !tokens[j].Equals(Tokens.@do)) j++;
            // If no do is found, the scan stops on the last token, which is checked here.
            if(!tokens[j].Equals(Tokens.@do)) throw new ArgumentException(
               $"{Tokens.@do} expected after '{Tokens.@while}' in '{expression}'.");
            // The condition spans from the first to the last condition token in the original text,
            // keeping its spacing; e.g. a first token at 10 and a last at 14 with length 3 give
            // length 14+3-10=7.
            var model = new IterativeExecution {Condition = new Str(((Str)tokens[i + 1]).Original,
               ((Str)tokens[i + 1]).Start,
               ((Str)tokens[j - 1]).Start + ((Str)tokens[j - 1]).Length - ((Str)tokens[i + 1]).Start),};
            tokens[i] = await parent.AddAsync(model).NoSync();
            // The first two removals drop the first condition token and the next token; the loop
            // removes the rest up to do. For example, while c1 c2 do body becomes the node
            // followed by body.
            tokens.RemoveAt(++i); tokens.RemoveAt(i);
            while(j-- > i + 1) tokens.RemoveAt(i);}
      // Needs tokens up to i+5: with, name, in, sequence, operator, operand.
      for(var i = 0; i < tokens.Count - 5; i++)
         if(tokens[i].Equals(Tokens.with)) {
         var j = i + 2; while(j < tokens.Count - 1 && !tokens[j].Equals(Tokens.@in)) j++;
         if(!tokens[j].Equals(Tokens.@in)) throw new ArgumentException($"{Tokens.@in} expected after '{Tokens.with}' in '{expression}'.");
         var k = j + 2; 
         while(k < tokens.Count - 1) {
            // The sequence runs from the token after in up to the first operator token.
            if(tokens[k] is Str str && Operators.Contains(str)) break;
            k++;}
         if(tokens[k] is not Str @operator || !Operators.Contains(@operator))
            throw new ArgumentException(
               $"{Concurrence} {Choice} or {Sequence} expected after {Tokens.with} in '{expression}'.");
         var model = new IndexedExecution {
            IndexName = new Str(((Str)tokens[i + 1]).Original, ((Str)tokens[i + 1]).Start,
               ((Str)tokens[j - 1]).Start + ((Str)tokens[j - 1]).Length - ((Str)tokens[i + 1]).Start),
            IndexSequence = new Str(((Str)tokens[j + 1]).Original, ((Str)tokens[j + 1]).Start,
               ((Str)tokens[k - 1]).Start + ((Str)tokens[k - 1]).Length - ((Str)tokens[j + 1]).Start),
            Operator = @operator,};
         tokens[i] = await parent.AddAsync(model).NoSync();
         tokens.RemoveAt(++i); tokens.RemoveAt(i);
         // Removes everything from the name through the operator, which is kept in the model. For
         // example, with n in s ; x becomes the node followed by x.
         while(k-- > i + 1) tokens.RemoveAt(i);}
      for(var i = 0; i < tokens.Count; i++)  //Steps or Actions
         if(tokens[i] is Str expr && !Operators.Contains(expr)) {
            if(expr.EndsWith(')')) {
               var j = expr.IndexOf('(');
               if(j < 0) throw new ArgumentException($"Parentheses mismatch in '{expression}'");
               // The scope is the entity argument or the nearest EntityModel ancestor, and the
               // text before the first '(' names the member. For move(x) the member is move and
               // Arguments is x. Text that names no StepModel falls through to an
               // ImperativeExecution.
               if((entity ?? parent.FindAncestor<EntityModel>()) is EntityModel scope && await scope.FindMemberByNameAsync(expr[..j]).NoSync() is StepModel stepModel) {
                  var stepExecution = new StepExecution {ModelLink = Link.To(stepModel),
                     Arguments = ((Str)expr[(j + 1)..(expr.Length - 1)])
                  };
                  tokens[i] = await parent.AddAsync(stepExecution).NoSync();
                  continue;}}
            tokens[i] = await parent.AddAsync(new ImperativeExecution {Expression = expr}).NoSync();}
      // Runs right to left, so in a chain of prefixes the inner prefix takes its operand first and
      // is then itself taken by the outer one.
      for(int i = tokens.Count - 2; i >= 0; i--) //Indexations
         switch(tokens[i]) {
            case IterativeExecution iterative: 
               if(iterative.Iteratee == null && tokens[i+1] is Node content){
               await content.MoveToAsync(iterative).NoSync(); tokens.RemoveAt(i + 1);}break;
            case IndexedExecution indexed: 
               if(indexed.IndexedOperand == null && tokens[i+1] is Node operand){
               await operand.MoveToAsync(indexed).NoSync(); tokens.RemoveAt(i + 1);}break;}
      // Example: a || b || c ; d. The Concurrence pass builds C(a,b) and extends it with c; the
      // Sequence pass then joins C with d.
      if(tokens.Count > 2)
         foreach(Str op in Operators) 
            for(var i = 1; i < tokens.Count - 1; i++)
               if(tokens[i] is Str str && op.Equals(str)) {
                  var node = (Node)tokens[i + 1];
                  // A left operand that is already a CombinedExecution with this operator,
                  // including one from a parenthesized group, is extended instead of nested.
                  if(tokens[i - 1] is CombinedExecution ce && ce.Operator == op)
                     await ce.AppendAsync(node).NoSync();
                  else {var combined = new CombinedExecution {Operator = op};
                     await parent.AddAsync(combined).NoSync();//passing through parent, 
                     //so CombinedExecutions follow StepExecutions for visualization
                     var lastEntered = (Node)tokens[i - 1];
                     await combined.AppendAsync(lastEntered).NoSync();
                     await combined.AppendAsync(node).NoSync(); tokens[i - 1] = combined;}                        
                  // Removes the operator and right operand; decrementing i rechecks this position
                  // against the next operator.
                  tokens.RemoveAt(i); tokens.RemoveAt(i-- /*same i*/);}
      // Any other count means operands and operators did not reduce to a single node, e.g. a
      // prefix left without an operand.
      if(tokens.Count != 1) throw new ArgumentException($"Cannot parse '{expression}'.");
      return (Node)tokens[0];}
}}
