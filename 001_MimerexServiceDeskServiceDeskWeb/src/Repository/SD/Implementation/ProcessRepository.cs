/*
 * Reads and writes TicketType rows, which this code handles as processes, plus their states,
 * localization flags and selectable columns. Each method gets a scope from ConnectionScope.Get(),
 * passes its transaction to Dapper and disposes the scope on return. Creating a process takes two
 * steps: Create returns the new id, and CreateDefaultStates needs that id to copy the template
 * states. On a rename, UpdateLocalizedProcessName compares against the name still stored, so it
 * has to run before Edit writes the new one.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class ProcessRepository : IProcessRepository
    {
        public EditProcessModel Get(int processId)
        {
            // The alias maps TicketTypeNodeHealthImpactId onto the model's ObjectHealthImpact
            // property, because Dapper matches columns to properties by name.
            string sql = $@"select id, TicketType, Description, TicketTypeNodeHealthImpactId ObjectHealthImpact from TicketType where id = @processId";

            using (var scope = ConnectionScope.Get())
            {
                // Returns null when no TicketType row has this id.
                return scope.Connection.QueryFirstOrDefault<EditProcessModel>(
                    sql,
                    new { processId },
                    transaction: scope.Transaction);
            }
        }

        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType GetById(int processId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The column TicketType shares its name with the model class, and a C# member
                // cannot share its enclosing type's name. The extra _TicketType alias fills the
                // renamed property, while select * fills the rest.
                return scope.Connection.QueryFirstOrDefault<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType>(
                    $"select *, TicketType as _TicketType from TicketType where id = @processId",
                    new { processId },
                    transaction: scope.Transaction);
            }
        }

        public TicketType GetBySectionId(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The filter on S.iHdSectionId keeps only the type linked to that section. If the
                // section does not exist, QueryFirstOrDefault returns null.
                var sql = @"select * from TicketType TT 
                               left join tHdSection S on S.TicketTypeId = TT.id where S.iHdSectionId = @sectionId";
                return scope.Connection.QueryFirstOrDefault<TicketType>(
                    sql,
                    new { sectionId },
                    transaction: scope.Transaction);
            }
        }

        public int Create(TicketType process)
        {
            // BackResolveDeadlineHours is fixed at 8 for every new process. scope_identity()
            // returns the identity value created in this batch, and Dapper converts it to int as
            // the new process id.
            string sql = $@"insert into TicketType (TicketType, Description, BackResolveDeadlineHours, TicketTypeNodeHealthImpactId) values(@name, @description, 8, @objectHealthImpact);
                            select scope_identity();";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(
                    sql,
                    new { name = process._TicketType, description = process.Description, objectHealthImpact = process.TicketTypeNodeHealthImpactId },
                    transaction: scope.Transaction);
            }
        }

        public void CreateDefaultStates(int processId)
        {
            // Copies each non-removed global state (TicketTypeId null) whose behavior id is 1, 2,
            // 3 or 11, assigning the copy to the given process. Nothing checks for existing rows,
            // so running it twice for one process inserts every copied state twice.
            string sql = $@"insert into TicketState (TicketState, Description, SolverInstructions, TicketTypeId, TicketStateBehaviorId, [Order], CloseAfterSolution, SendNotificationForRequester)
select TicketState, Description, SolverInstructions, @processId as TypeId, TicketStateBehaviorId, [Order], CloseAfterSolution, SendNotificationForRequester
from TicketState where TicketTypeId is null and TicketStateBehaviorId in (1, 2, 3, 11) and Removed is null";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    sql,
                    new { processId },
                    transaction: scope.Transaction);
            }
        }

        public void Edit(TicketType process)
        {
            string sql = @"update TicketType set TicketType = @name, Description = @description, TicketTypeNodeHealthImpactId = @objectHealthImpact where id = @id";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    sql,
                    new { name = process._TicketType, description = process.Description, objectHealthImpact = process.TicketTypeNodeHealthImpactId, id = process.id },
                    transaction: scope.Transaction);
            }
        }

        public void UpdateLocalizedProcessName(int processId, string processName)
        {
            // Flags the localization row only if the stored name differs from the new one. For
            // example, stored "Incident" and new "Incidents": the subquery yields the id and the
            // row gets NeedsUpdate = 1. With new "Incident" the subquery yields null, iRecordId =
            // null never matches, and nothing changes.
            string sql = $@"update tLocalization set NeedsUpdate = 1 
where (sTable = 'TicketType' and sAttribute = 'TicketType' and iRecordId = (select top 1 id from TicketType where id = @processId and TicketType != @processName))";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    sql,
                    new { processId, processName },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<RelatedTicketRuleColumnViewModel> GetColumnsForRelatedTicketRule(int processId, int templateId, int? ruleId)
        {
            // Candidate columns are those shared by the process and the template's section. The
            // process side is its TicketTypeColumn rows plus form columns of its sections. The
            // template side is the columns of its section's process plus that section's form
            // columns. INTERSECT compares ColumnId and sTitle pairs, and the final UNION always
            // adds the fixed tHdTicket columns, removing duplicates.
            string sql = $@"
                SELECT C.ColumnId, C.sTitle AS Title, CAST(CASE WHEN RTRC.ColumnId IS NULL THEN 0 ELSE 1 END AS BIT) AS ToCopy 
                FROM
                (
	                (
		                SELECT * FROM
		                (
			                SELECT TTC.ColumnId, C.sTitle
			                FROM TicketTypeColumn AS TTC
			                JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
			                WHERE C.Removed IS NULL AND TTC.TicketTypeId = @processId

			                UNION

			                SELECT NTFC.ColumnId, C.sTitle
			                FROM NewTicketFormColumn AS NTFC
			                JOIN tColumn AS C ON C.iColumnId = NTFC.ColumnId
			                WHERE C.Removed IS NULL AND NTFC.SectionId IN (SELECT iHdSectionId FROM tHdSection WHERE TicketTypeId = @processId)
		                ) AS P

		                INTERSECT

		                SELECT * FROM
		                (
			                SELECT TTC.ColumnId, C.sTitle
			                FROM TicketTypeColumn AS TTC
			                JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
			                JOIN TicketTemplate AS TT ON TT.id = @templateId
			                JOIN tHdSection AS S ON S.iHdSectionId = TT.HdSectionId
			                WHERE C.Removed IS NULL AND TTC.TicketTypeId = S.TicketTypeId

			                UNION

			                SELECT NTFC.ColumnId, C.sTitle
			                FROM NewTicketFormColumn AS NTFC
			                JOIN tColumn AS C ON C.iColumnId = NTFC.ColumnId 
			                JOIN TicketTemplate AS TT ON TT.id = @templateId
			                WHERE C.Removed IS NULL AND NTFC.SectionId = TT.HdSectionId
		                ) AS T
	                )

	                UNION

	                SELECT C.iColumnId, C.sTitle
	                FROM tColumn AS C
	                WHERE C.Removed IS NULL AND C.sTable = 'tHdTicket' and C.sColumn in ('liHdTicketSlaId', 'liHdTicketSolverPersonId', 'SolverGroupRoleId', '@Description', '@Attachments')
                ) AS C
                LEFT JOIN RelatedTicketRuleColumn AS RTRC ON RTRC.ColumnId = C.ColumnId AND RTRC.RelatedTicketRuleId = @ruleId
                ORDER BY C.sTitle";

            using (var scope = ConnectionScope.Get())
            {
                // Dapper's Query buffers rows by default, so the results are read before the scope
                // is disposed.
                return scope.Connection.Query<RelatedTicketRuleColumnViewModel>(
                    sql,
                    new { processId, ruleId, templateId },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState> FindStates(string searchQuery, int processId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A null searchQuery returns every non-removed state of the process. Otherwise the
                // LIKE is case- and accent-insensitive under Latin1_General_CI_AI. All rows share
                // one TicketTypeId, so the order is set by [Order].
                return scope.Connection.Query<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState>(
                    $@"
                    select *, TicketState as _TicketState 
                    from TicketState 
                    where TicketTypeId = @processId and Removed is null 
                        and (@searchQuery IS NULL OR TicketState LIKE '%' + @searchQuery + '%' COLLATE Latin1_General_CI_AI)
                    order by TicketTypeId desc, [Order]",
                    new { searchQuery, processId },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType> FindProcesses(string searchQuery)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Same search rule as FindStates: null lists all types, and otherwise the
                // insensitive substring match applies, sorted by name.
                return scope.Connection.Query<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType>(
                    $@"
                    select *, TicketType as _TicketType from TicketType 
                        where @searchQuery IS NULL OR TicketType LIKE '%' + @searchQuery + '%' COLLATE Latin1_General_CI_AI
                    order by TicketType asc",
                    new { searchQuery },
                    transaction: scope.Transaction);
            }
        }
    }
}
