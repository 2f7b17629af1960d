/*
 * Backs the workflow administration page of a process: the id constructor gathers the process
 * name, its live states, a diagram model and the user's list-or-diagram preference. Static helpers
 * work directly on the TicketState table to check and soft-delete states, rewrite their Order
 * values and load them. Column builds the per-state column list with mandatory flags. Each helper
 * opens its own ConnectionScope and passes its Transaction to every query.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class WorkflowModel
    {
        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public bool ShowList { get; set; }

        public WorkflowStatesListModel StatesList { get; set; } = new WorkflowStatesListModel();

        public WorkflowDiagramModel StatesDiagram { get; set; }
        public WorkflowModel()
        {            
        }      
        /// <summary>
        /// GetStates and the diagram constructor each run their own queries here, so building this
        /// model takes several database round trips.
        /// </summary>
        public WorkflowModel(int id)
        {
            ProcessName = ProcessModel.GetProcessName(id);
            StatesList.States = GetStates(id);
            StatesDiagram = new WorkflowDiagramModel(id);
            ProcessId = id;
            ShowList = CurrentUserSettings.AdminProcessesListOrDiagram.Value;
        }

        /// <summary>
        /// Returns the names of other live approval states that use this state as any of their four
        /// outcome targets, each in double quotes and joined by commas, for example "Review",
        /// "Audit". An empty string means no approval state refers to it.
        /// </summary>
        public static string CanDeleteState(int id)
        {
            string states = "";
            using (var scopeInfo = ConnectionScope.Get())
            {
                foreach (var state in scopeInfo.Connection.Query<string>(
                    @"select '""' + TicketState + '""' TicketState from TicketState where @Id in (OnApprovalStateId, OnRejectedStateId, OnCanceledStateId, OnExpiredStateId) and id != @Id and IsApprovalState = 1 and Removed IS NULL;"
                             , new { Id = id }, scopeInfo.Transaction))
                {
                    if (string.IsNullOrEmpty(states))
                        states = state;
                    else
                        states += ", " + state;
                }
            }
            return states;          
        }

        /// <summary>
        /// Soft-deletes the state in one batch. It clears outcome references from other states and
        /// deletes its required columns and its relations in either direction. Only then is the row
        /// flagged TransitToAllStates and stamped Removed, so the row itself stays in TicketState.
        /// </summary>
        public static void DeleteState(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Query(
                    @"
update TicketState set OnApprovalStateId = null where OnApprovalStateId = @Id;
update TicketState set OnRejectedStateId = null where OnRejectedStateId = @Id;
update TicketState set OnCanceledStateId = null where OnCanceledStateId = @Id;
update TicketState set OnExpiredStateId = null where OnExpiredStateId = @Id;
delete from TicketStateRequiredColumn where TicketStateId = @Id;
delete from TicketStateRelation where BeginTicketStateId = @Id OR EndTicketStateId = @Id;
update TicketState set TransitToAllStates = 1 where id = @Id;
update TicketState set Removed = getutcdate() where id = @Id;"
    , new { Id = id }, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Writes consecutive Order values in the sequence the states are enumerated; for example,
        /// startOrder 10 with three states gives 10, 11 and 12. Null or empty input does nothing,
        /// and any exception ends the loop silently, keeping the updates already issued.
        /// </summary>
        public static void Sort(IEnumerable<WorkflowState> states, int startOrder)
        {
            if (states == null || states.Any() == false)
                return;

            try
            {
                for (var i = 0; i < states.Count(); i++)
                {
                    var order = startOrder + i;

                    using (var scopeInfo = ConnectionScope.Get())
                    {
                        scopeInfo.Connection.Query($"update TicketState set [Order]= @order WHERE id = @id;",
                        new { id = states.ElementAt(i).Id, order = order }, scopeInfo.Transaction);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the live states of the process with no ORDER BY, so callers cannot rely on their
        /// order. HasRelatedTicketRules is 1 when at least one RelatedTicketRule on the state
        /// points to a template whose RemovedDate is null.
        /// </summary>
        public static List<WorkflowState> GetStates(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<WorkflowState>(
                    @"
                    select id as Id, [Order], IsApprovalState, CloseAfterSolution, SendNotificationForRequester, TicketState, TicketTypeId, PauseSla,
                        HasRelatedTicketRules = case when exists(
                                                        select top 1 1 from RelatedTicketRule RTR
                                                        join TicketTemplate TT on TT.id = RTR.TicketTemplateId and TT.RemovedDate is null
                                                        where RTR.TicketStateId = TicketState.id) 
                                                    then 1 else 0 end
                    from TicketState 
                    where TicketTypeId = @id and Removed is null", new { id }, scopeInfo.Transaction).ToList();
            }
        }

        /// <summary>
        /// True when a live state has Order strictly between 1000 and 2000; with no such row the
        /// query returns nothing and FirstOrDefault yields false.
        /// </summary>
        public static bool IsThereStateBetweenResolvedAndClosed(int typeId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<bool>(
                   @"select TOP 1 1 from TicketState where TicketTypeId = @id and  [Order] > @resolved and [Order] < @closed and Removed is null", 
                   new { id = typeId, resolved = 1000, closed = 2000 }, scopeInfo.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Renumbers the states with Order strictly between 1000 and 2000 so they follow the
        /// highest Order below 1000. For example, if that maximum is 5 and there are two such
        /// states, they get 6 and 7. A null typeId does nothing, and any exception is swallowed.
        /// </summary>
        public static void MoveStatesBetweenResolvedAndClosed(int? typeId)
        {
            if (typeId != null) {
                try
                {
                    var states = GetStates(typeId.Value);
                    var unusual = states.Where(x => x.Order > 1000 && x.Order < 2000).ToList();
                    var usual = states.Where(x => x.Order < 1000).Max(y => y.Order);
                    for (int i = 0; i <= usual + unusual.Count; i++)
                    {
                        var order = usual + i + 1;
                        using (var scopeInfo = ConnectionScope.Get())
                        {
                            scopeInfo.Connection.Query($"update TicketState set [Order]= @order WHERE id = @id;",
                            new { id = unusual[i].Id, order = order }, scopeInfo.Transaction);
                        }
                    }
                }
                catch { }
            }
        }
    }
    /// <summary>
    /// A column that can be shown for a state; Order comes from the column's nOrder, and Mandatory
    /// marks columns the state requires.
    /// </summary>
    public class Column
    {
        public int ColumnId { get; set; }
        public string Title { get; set; }
        public double Order { get; set; }
        public bool Mandatory { get; set; }
        /// <summary>
        /// With stateId 0 it returns all live columns of the process plus the deadline column, none
        /// of them mandatory. For a real state, the optional part leaves out columns the state
        /// already requires and four fixed system columns. It includes the deadline and
        /// InternalTarget columns only when the state's behavior id is not 1, then appends the
        /// state's required columns with Mandatory set. mandatoryColumnsPreview joins the mandatory
        /// titles with commas, or is empty.
        /// </summary>
        public static List<Column> GetColumns(int processId, int stateId, out string mandatoryColumnsPreview)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query;
                if (stateId == 0)
                {
                    query = @"
SELECT ColumnId, sTitle, nOrder, CAST(0 AS BIT) AS Mandatory 
FROM (
	SELECT TTC.ColumnId, C.sTitle, C.nOrder
	FROM TicketTypeColumn AS TTC
	JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
	WHERE TTC.TicketTypeId = @processId AND C.Removed IS NULL
	UNION 
	SELECT iColumnId AS ColumnId, sTitle, nOrder 
	FROM tColumn 
	WHERE Removed IS NULL AND sTable = 'tHdTicket' AND sColumn = ('dHdTicketDeadline')
) AS t 
ORDER BY nOrder, sTitle";
                }
                else
                {
                    query = @"
SELECT ColumnId, sTitle, nOrder, CAST(0 AS BIT) AS Mandatory 
FROM (
	SELECT TTC.ColumnId, C.sTitle, C.nOrder
	FROM TicketTypeColumn AS TTC
	JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
	WHERE TTC.TicketTypeId = @processId AND C.Removed IS NULL AND 
	    C.sColumn != 'InternalTarget'
	UNION 
	SELECT iColumnId AS ColumnId, sTitle, nOrder 
	FROM tColumn 
	WHERE Removed IS NULL AND sTable = 'tHdTicket' AND (  
		sColumn = ('dHdTicketDeadline') AND (SELECT [TicketStateBehaviorId] FROM [TicketState] WHERE id = @stateId) <> 1
	) 
	UNION 
	SELECT TTC.ColumnId, C.sTitle, C.nOrder 
	FROM TicketTypeColumn AS TTC 
	JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
	WHERE TTC.TicketTypeId = @processId AND C.Removed IS NULL 
	AND C.sColumn = 'InternalTarget' AND (SELECT [TicketStateBehaviorId] FROM [TicketState] WHERE id = @stateId) <> 1 
) AS t 
WHERE ColumnId NOT IN  
		(SELECT ColumnId FROM TicketStateRequiredColumn AS TSRC WHERE TSRC.TicketStateId = @stateId
		UNION SELECT iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn IN ('sHdTicketGroup', 'Impact', 'Urgency', 'iHdTicketSolverOrder'))
UNION ALL
SELECT C.iColumnId AS ColumnId, C.sTitle, C.nOrder, CAST(1 AS BIT) as Mandatory
FROM tColumn AS C
WHERE C.iColumnId IN (SELECT ColumnId FROM TicketStateRequiredColumn AS TSRC WHERE TSRC.TicketStateId = @stateId) AND C.Removed IS NULL
ORDER BY nOrder, sTitle";
                }

                // Rows come back untyped, so the property names read below must match the query's
                // aliases ColumnId, sTitle, nOrder and Mandatory.
                var columns = scopeInfo.Connection.Query(query,
                    new { processId, stateId }, scopeInfo.Transaction);

                var columnsView = new List<Column>();
                mandatoryColumnsPreview = "";

                foreach (var item in columns)
                {
                    columnsView.Add(new Column
                    {
                        ColumnId = item.ColumnId,
                        Title = item.sTitle,
                        Order = item.nOrder,
                        Mandatory = item.Mandatory
                    });
                }

                var mandatoryColumns = columnsView.Where(x => x.Mandatory).Select(x => x.Title).ToArray();
                mandatoryColumnsPreview = string.Join(", ", mandatoryColumns);

                return columnsView;
            }
        }
    }
}
