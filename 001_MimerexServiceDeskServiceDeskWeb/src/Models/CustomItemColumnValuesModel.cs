/*
 * Builds the model for editing a custom column's value list. It loads the tColumn row by id,
 * copies its title and builds the value tree. If the column does not yet use column values, it
 * switches that flag on and saves it, so opening the editor changes the database.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CustomItems;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class CustomItemColumnValuesModel
    {
        public int ColumnId { get; set; }

        public string Title { get; set; }
        /// <summary>
        /// Struktura hodnot pro TreeView
        /// </summary>
        public ColumnValuesTreeModel Tree { get; set; }

        /// <summary>
        /// Vytvoří pomocí daného Id (tColumn)
        /// </summary>
        /// <param name="id"></param>
        public CustomItemColumnValuesModel(int id)
        {
            ColumnId = id;
            var dbcolumn = tColumn.GetById(id);
            Title = dbcolumn.sTitle;
            Tree = new ColumnValuesTreeModel(id);

            // The update runs only while the flag is still off, so opening the editor again writes
            // nothing. The change is saved through Dapper.Contrib inside the connection scope's
            // transaction.
            if (!dbcolumn.bUseColumnValue)
            {
                dbcolumn.bUseColumnValue = true;
                using (var scope = ConnectionScope.Get())
                {
                    scope.Connection.Update<tColumn>(dbcolumn, scope.Transaction);
                }
            }
        }
    }
}
