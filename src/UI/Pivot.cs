/*
 * Builds a cross-tab of one field's expression from a drill-down. The distinct values of one
 * dimension become columns and those of another become rows. The constructor only lays out the
 * grid, adding a subtotal column and a total row when there is more than one value. FillInAsync
 * must run afterwards to compute the cells, yielding each cell's coordinates as it is set so a
 * view can update as it goes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Valsadex;
using Valsadex.Modeling;
using static Valsadex.Observation;

namespace Valsadex.UI;

public class Pivot{

   private Entity entity;
   private readonly Field field;
   private readonly IDimension columnizer;
   private readonly IDimension rowizer;
   private readonly List<Row> rows = new();
   private readonly List<Column> columns = new();
   private readonly HashSet<object> columnValues = new();
   private readonly HashSet<object> rowValues = new();

   public Pivot(Entity entity, Field field, DrillDown drill, Zup zup){
      if(entity==null) throw new ArgumentNullException(nameof(entity));
      if(field==null) throw new ArgumentNullException(nameof(field));
      if(!(bool)field.Expression) throw new ArgumentNullException("field.Expression");
      if(drill==null) throw new ArgumentNullException(nameof(drill));
      // Both dimensions are looked up by caption among the drill's columns. A caption that matches
      // no dimension column throws here, so the later casts to Column succeed.
      columnizer = drill.Columns.FirstOrDefault(c => c is IDimension && c.Caption==zup.Columnizer) as IDimension 
         ?? throw new ArgumentException("Unknown columnizer", "zup.Columnizer");
      rowizer = drill.Columns.FirstOrDefault(c => c is IDimension && c.Caption==zup.Rowizer) as IDimension
         ?? throw new ArgumentException("Unknown rowizer", "zup.Rowizer");
      // Column 0 holds each row's label and is captioned and formatted like the row dimension
      // rather than the pivot field.
      var totalColumn = new Pillar(this, ((Column)rowizer).Caption){
         ValueField = rowizer.Field
      };
      columns.Add(totalColumn);
      var rowIx = -1;
      foreach(var r in  drill.Rows){
         object value = r.GetValue((Column)columnizer);
         // HashSet.Add returns false for repeats, so each distinct non-null value adds exactly one
         // column or row, in first-seen order; null values are skipped.
         if(value != null && columnValues.Add(value)) columns.Add(new Pillar(this, columnizer, value));
         value = r.GetValue((Column)rowizer);
         if(value != null && rowValues.Add(value)) {
            // The row key equals its index in rows, which FillInAsync relies on when it addresses
            // rows by position.
            rows.Add(new(++rowIx));
            rows[rowIx][totalColumn] = value;
         }
      }
      // With column values a and b, columns end as [label, a, b, totalling]. A single column value
      // gets no subtotal column, and a single row value gets no total row.
      if(columnValues.Count>1) columns.Add(new Pillar(this, Totalling));
      if(rowValues.Count>1){
         rows.Add(new(++rowIx));
         rows[rowIx][totalColumn] = Totalling;
      }
      this.entity = entity;
      this.field = field;
   }

   public async IAsyncEnumerable<(int rowIx, int columnIx)> FillInAsync(Session session){
      entity = await(session.RefreshAsync(entity)).NoSync();
      var columnLookup = columnizer.LookupExpression;
      var rowLookup = rowizer.LookupExpression;
      var pivotModel = rowizer.LookupModel;
      var totalColumn = (Pillar)columns[0];
      // The subtotal column sits right after the value columns: with 3 column values it is
      // columns[4].
      var subTotalColumn = columnValues.Count>1? (Pillar)columns[columnValues.Count+1] : null;
      for(int rowIx=0; rowIx<rowValues.Count; ++rowIx){
         var byRow = rows[rowIx][totalColumn];
         for(int columnIx=1; columnIx<=columnValues.Count; ++columnIx){
            var byColumn = ((Pillar)columns[columnIx]).Value;
            // Entities of the row dimension's lookup model must match both this column's value and
            // this row's value; entities of other models are not filtered out.
            var filter = async (Entity e, int _) => {
               if(e.EntityModel.IsOrInherits(pivotModel) && !ExpressionEngine.AreEqual(await e.EvaluateAsync(columnLookup).NoSync(), byColumn)) return false;
               if(e.EntityModel.IsOrInherits(pivotModel) && !ExpressionEngine.AreEqual(await e.EvaluateAsync(rowLookup).NoSync(), byRow)) return false;
               return true;
            };
            rows[rowIx][columns[columnIx]] = await ExpressionEngine.EvaluateAsync(entity, (Str)field.Expression, new(), new CollectRequest(entity){AsyncFilter = filter}).NoSync();
            // Yielding after every cell lets a caller redraw that cell while the rest are still
            // being evaluated.
            yield return (rowIx, columnIx);
         }
         if(subTotalColumn!=null){
            // For the row subtotal only the row value is matched, so every column value counts.
            var filter = async (Entity e, int _) => { return !(e.EntityModel.IsOrInherits(pivotModel) && !ExpressionEngine.AreEqual(await e.EvaluateAsync(rowLookup).NoSync(), byRow)); };
            rows[rowIx][subTotalColumn] = await ExpressionEngine.EvaluateAsync(entity, (Str)field.Expression,
                  new(), new CollectRequest(entity){AsyncFilter = filter}).NoSync();
            yield return (rowIx, columnValues.Count+1);
         }
      }
      if(rowValues.Count>1){
         // The total row was appended last in the constructor, at index rowValues.Count.
         var rowIx = rowValues.Count;
         for(int columnIx=1; columnIx<=columnValues.Count; ++columnIx) {
            var byColumn = ((Pillar)columns[columnIx]).Value;
            var filter = async (Entity e, int _) => { return !(e.EntityModel.IsOrInherits(pivotModel) && !ExpressionEngine.AreEqual(await e.EvaluateAsync(columnLookup).NoSync(), byColumn)); };
            rows[rowIx][columns[columnIx]] = await ExpressionEngine.EvaluateAsync(entity, (Str)field.Expression,
                  new(), new CollectRequest(entity){AsyncFilter = filter}).NoSync();
            yield return (rowIx, columnIx);
         }
         if(subTotalColumn!=null){
            // Unlike every other cell, the grand-total cell passes no collect request, so no
            // filter is supplied here.
            rows[rowIx][subTotalColumn] = await ExpressionEngine.EvaluateAsync(entity, (Str)field.Expression, new(), null).NoSync();
            yield return (rowValues.Count, columnValues.Count+1);
         }
      }
   }

   public class Pillar: Column{

      readonly Pivot pivot;
      readonly string caption;
      readonly object value;

      public Pillar(Pivot pivot, IDimension columnizer, object value){
	 this.pivot = pivot;
	 this.value = value;
	 // A value column's caption is its value formatted by the column dimension.
	 caption = ((Column)columnizer).Format(value);
      }

      public Pillar(Pivot pivot, string caption){
	 this.pivot = pivot;
	 this.caption = caption;
      }
      public override string MyCaption => caption;
      public object Value => value;
      Field valueField;
      /// <summary>
      /// Falls back to the pivot's field when no ValueField was given, so value and subtotal
      /// columns format cells with the pivot field.
      /// </summary>
      public Field ValueField {get => valueField ?? pivot.field; init => valueField = value; }

      public override string Format(object value) => ValueField.FormatValue(value, false);
      public override bool IncludeInPresentation => Caption!=null;
      public override bool HasNumericData => ValueField is INumberField;
   }

   public IReadOnlyList<IRow> Rows => rows;
   public IReadOnlyList<IColumn> Columns => columns;
   public const string Totalling = "totalling";
   public struct Zup{
      public string Columnizer;
      public string Rowizer;
   }
}
