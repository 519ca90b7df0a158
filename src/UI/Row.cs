/*
 * A table row that maps columns to cell values and is keyed by the index given at construction.
 * Lookups by IColumn cast to Column and return null for an absent cell.
 */
using System.Collections.Generic;

namespace Valsadex.UI;

public class Row: Dictionary<Column,object>, IRow{

   public Row(int key) => Key = key;

   public object Key {get; private set;}

   public object GetValue(IColumn column)
      => base.TryGetValue((Column)column, out object value)? value : null;

   public bool TryGetValue(IColumn column, out object value) => base.TryGetValue((Column)column, out value);
}
