/*
 * Manages which ticket columns belong to a process (ticket type) through TicketTypeColumn link
 * rows. Create adds one link row. DeleteColumns removes link rows by their own ids, but first
 * clears the data that depends on those columns within the same process. All statements run on the
 * shared connection scope and its transaction.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class EditTicketColumnModel
    {
        public int id { get; set; }
        public int ProcessId { get; set; }

        public int TicketColumnId { get; set; }

        public string ProcessName { get; set; }

        public static void Create(EditTicketColumnModel model)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Links one column to the process. Nothing here checks whether the same pair
                // already exists.
                scope.Connection.Query<EditProcessModel>(@"insert into TicketTypeColumn (TicketTypeId, ColumnId) values (@TicketTypeId, @ColumnId);",
                        new
                        {
                            TicketTypeId = model.ProcessId,
                            ColumnId = model.TicketColumnId
                        }, scope.Transaction);
            }
        }
        
        /// <summary>
        /// ids holds TicketTypeColumn row ids, not tColumn ids, as a comma-separated string such as
        /// "4,7". The statements below map them to column ids through the link table.
        /// </summary>
        public static void DeleteColumns(int processId, string ids)
        {
            var columnIds = ids.ToIntList(',');
            // With no ids there is nothing to delete, so no statement runs.
            if (columnIds.Count is 0) return;
            
            // Order matters. The first three deletes find ColumnId by looking up these link rows,
            // so the link rows must be deleted last; deleting them first would make the subqueries
            // empty and leave template values, template objects and required-column entries
            // behind. The second delete clears all template object entries of the process whenever
            // the tHdTicket Objects column is among the removed columns.
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                //smaz hodnoty sloupcu v templatech daneho procesu
                scope.Connection.Query(@"delete ttcv
                    from TicketTemplateColumnValue ttcv
                    inner join TicketTemplate tt on tt.id = ttcv.TicketTemplateId
                    inner join tHdSection s on s.iHdSectionId = tt.HdSectionId
                    where s.TicketTypeId = @processId 
                        and ttcv.ColumnId in (select ColumnId from TicketTypeColumn where id in @columnIds)",
                    new
                    {
                        processId = processId,
                        columnIds = columnIds
                    }, scope.Transaction);

                //smaz z templatu zaznamy pro sloupec Objects
                scope.Connection.Query(@"delete ttn
                    from TicketTemplateNode ttn
                    inner join TicketTemplate tt on tt.id = ttn.TicketTemplateId
                    inner join tHdSection s on s.iHdSectionId = tt.HdSectionId
					inner join tColumn c on c.sTable = 'tHdTicket' and c.sColumn = 'Objects'
                    where s.TicketTypeId = @processId 
                        and c.iColumnId in (select ColumnId from TicketTypeColumn where id in @columnIds)",
                    new
                    {
                        processId = processId,
                        columnIds = columnIds
                    }, scope.Transaction);

                ///smaz povinne sloupky ve stavech
                scope.Connection.Query(@"delete tsrc
                    from TicketStateRequiredColumn tsrc
                    join TicketState ts on ts.id = tsrc.TicketStateId
                    where ts.TicketTypeId = @processId
                        and tsrc.ColumnId in (select ColumnId from TicketTypeColumn where id in @columnIds)",
                    new
                    {
                        processId = processId,
                        columnIds = columnIds
                    }, scope.Transaction);
                
                //smaz sloupec v procesu
                scope.Connection.Query<EditProcessModel>(@"delete from TicketTypeColumn where id in @columnIds",
                        new
                        {
                            columnIds = columnIds
                        }, scope.Transaction);
            }
        }
    }
}
