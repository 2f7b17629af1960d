using System.Collections.Generic;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// Values of columns of one entity (EntityId) in one table: the entity's own table (for
    /// example tHdTicket) or its table of custom columns (tHdTicketCust).
    /// </summary>
    public class CustomColumnsModel
    {
        public int EntityId { get; set; }
        public string CustomTableName { get; set; }
        public IEnumerable<ColumnValue> ColumnValues { get; set; }
    }
}
