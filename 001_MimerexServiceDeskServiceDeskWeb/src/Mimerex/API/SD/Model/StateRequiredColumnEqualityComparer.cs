using System.Collections.Generic;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// Two required columns are the same when they name the same column (id, table and column
    /// name), so that a column missing for two states is listed once.
    /// </summary>
    public class StateRequiredColumnEqualityComparer : IEqualityComparer<StateRequiredColumnModel>
    {
        public bool Equals(StateRequiredColumnModel x, StateRequiredColumnModel y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.ColumnId == y.ColumnId && x.sTable == y.sTable && x.sColumn == y.sColumn;
        }

        public int GetHashCode(StateRequiredColumnModel column)
        {
            if (column == null) return 0;
            return column.ColumnId.GetHashCode() ^ (column.sTable?.GetHashCode() ?? 0) ^ (column.sColumn?.GetHashCode() ?? 0);
        }
    }
}
