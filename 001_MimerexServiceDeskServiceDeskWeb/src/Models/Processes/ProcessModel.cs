/*
 * Reads and deletes processes (ticket types) directly with Dapper on the shared connection scope.
 * GetProcess assembles a display model from the type row plus its column titles and workflow state
 * names. GetProcessType and GetProcessName each answer one question about a type. DeleteProcess
 * removes a type together with its column links, state rules and states.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class ProcessModel : TicketType
    {
        /// <summary>
        /// Hides the inherited TicketType member with a string, which Dapper fills from the
        /// TicketType column of the row.
        /// </summary>
        public new string TicketType { get; set; }
        public List<string> TicketColumns { get; set; }
        public List<string> Workflow { get; set; }
        public static ProcessModel GetProcess(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var result = scope.Connection.Query<ProcessModel>(
                        @"select * from TicketType where id = @Id;",
                        new { Id = id }, scope.Transaction).SingleOrDefault();

                if (result != null)
                {
                    // Only columns not marked Removed are listed, sorted by title.
                    result.TicketColumns = scope.Connection.Query<string>(
                        @"select col.sTitle from TicketTypeColumn as tt join tColumn as col on tt.ColumnId=col.iColumnId where tt.TicketTypeId=@Id and col.Removed is null order by col.sTitle;",
                        new
                        {
                            Id = id
                        }, scope.Transaction).ToList();

                    // State names follow the workflow Order, and id breaks ties between equal
                    // Order values.
                    result.Workflow = scope.Connection.Query<string>(
                        @"select ts.TicketState from TicketState ts join TicketStateBehavior tsb on ts.TicketStateBehaviorId = tsb.id where ts.TicketTypeId = @Id and Removed is null order by ts.[Order], ts.id;",
                        new
                        {
                            Id = id
                        }, scope.Transaction).ToList();
                }
                else
                {
                    // A missing id still yields a usable model. The name shows the localized
                    // not-found text, and both lists are empty rather than null, so views can
                    // render it.
                    result = new ProcessModel();
                    result.TicketType = Localization.RecordDoesNotExist;
                    result.TicketColumns = new List<string>();
                    result.Workflow = new List<string>();
                }
                return result;
            }
        }
        public static string GetProcessType(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // If the row is missing, SingleOrDefault returns 0, which falls into the system
                // branch.
                int behavior = scope.Connection.Query<int>(
                        @"select TicketTypeBehaviorId from TicketType where id = @Id;",
                        new
                        {
                            Id = id
                        }, scope.Transaction).SingleOrDefault();

                // Only behavior 1 counts as custom. A custom type is "used" when at least one
                // tHdSection points to it; for example, a count of 3 gives CustomTicketTypeUsed.
                if (behavior != 1)
                    return "SystemTicketType";
                else
                {
                    bool used = scope.Connection.Query<int>(
                        @"select count(*) from tHdSection where TicketTypeId = @Id;",
                        new
                        {
                            Id = id
                        }, scope.Transaction).SingleOrDefault() > 0;
                    return used ? "CustomTicketTypeUsed" : "CustomTicketTypeUnused";                        
                }
            }
        }
        public static string GetProcessName(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Returns null when no such type exists.
                return scope.Connection.Query<string>(
                        @"select TicketType from TicketType where id = @Id;",
                        new
                        {
                            Id = id
                        }, scope.Transaction).SingleOrDefault();
            }
        }

        public static void DeleteProcess(int id, bool useDefaultProcess = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // With the flag set, sections that use this process are first moved to process id
                // 1. Without it, their TicketTypeId is left as it is.
                if (useDefaultProcess)
                {
                    scope.Connection.Query(
                        @"update tHdSection set TicketTypeId=1 where TicketTypeId = @Id;",
                        new
                        {
                            Id = id
                        }, scope.Transaction);
                }
                // The statements run as one batch in this order. Required columns and state
                // relations are found through TicketState.TicketTypeId, so they must be removed
                // before the update that clears that link. States are only marked Removed and
                // detached, not deleted, and then the type row itself is deleted.
                scope.Connection.Query(
                    @"delete from TicketTypeColumn where TicketTypeId = @Id;
delete from TicketStateRequiredColumn where TicketStateId in (select id from TicketState where TicketTypeId = @Id);
delete from TicketStateRelation where BeginTicketStateId in (select id from TicketState where TicketTypeId = @Id) or EndTicketStateId in (select id from TicketState where TicketTypeId = @Id);
update TicketState set Removed = getutcdate(), TicketTypeId = null where TicketTypeId = @Id;
delete from TicketType where id = @Id;",
                    new
                    {
                        Id = id
                    }, scope.Transaction);
            }

        }
    }
}
