/*
 * Holds one column mapping made of four strings: a table column, a key column, a condition and an
 * alias. When no alias is given, the alias falls back to the table column name.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class ExportItem
    {
        public string TableColumn { get; set; }
        public string KeyColumn { get; set; }
        public string Condition { get; set; }
        public string AliasTableColumn { get; set; }

        public ExportItem(string tableColumn, string keyColumn, string condition, string aliasTableColumn = null)
        {
            this.TableColumn = tableColumn;
            this.KeyColumn = keyColumn;
            this.Condition = condition;
            // Only null triggers the fallback, so an empty alias string is kept as given.
            this.AliasTableColumn = aliasTableColumn != null ? aliasTableColumn : tableColumn;
        }
    }
}
