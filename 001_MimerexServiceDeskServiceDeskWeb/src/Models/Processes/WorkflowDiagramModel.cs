/*
 * Reads one process's live ticket states and their transitions from the database and renders them
 * as diagram XML made of mxCell elements. The constructor runs the queries at once. It fills
 * Vertices first and then Edges, because classifying an edge needs the list of vertex ids.
 * GenerateDiagramXml only reads those two lists, so it can be called repeatedly and reflects any
 * later changes made to them.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{   
    public class WorkflowDiagramModel
    {
        public int ProcessId { get; set; }
        public List<ProcessDiagramVertex> Vertices { get; set; } = new List<ProcessDiagramVertex>();
        public List<ProcessDiagramEdge> Edges { get; set; } = new List<ProcessDiagramEdge>();
        public WorkflowDiagramModel(int processId)
        {
            ProcessId = processId;
            LoadRelations();
        }

        /// <summary>
        /// Emits all vertices before all edges under one root element. Edges carry no id and point
        /// at vertices only through source and target, which hold the state ids. Every vertex gets
        /// a fixed 200 by 50 geometry and every edge a relative one. The result is a single
        /// unformatted line.
        /// </summary>
        public string GenerateDiagramXml()
        {
            XElement diagram = new XElement("root",
                from v in Vertices
                select new XElement("mxCell",
                    new XAttribute("id", v.Id),
                    new XAttribute("order", v.Order),
                    new XAttribute("processId", v.ProcessId),
                    new XAttribute("value", v.StyledName),
                    new XAttribute("vertex", 1),
                    new XAttribute("style",v.Style),                    
                    new XElement("mxGeometry",
                    new XAttribute("width", 200),
                    new XAttribute("height", 50),
                    new XAttribute("as", "geometry"))),            
                from e in Edges
                select new XElement("mxCell", 
                    new XAttribute("edge", 1), 
                    new XAttribute("source", e.SourceId), 
                    new XAttribute("target", e.TargetId),
                    new XAttribute("label", e.Label), 
                    new XAttribute("style", e.Style),
                    new XElement("mxGeometry",
                    new XAttribute("relative", 1), 
                    new XAttribute("as", "geometry")))
                );

            return diagram.ToString(SaveOptions.DisableFormatting);            
        }

        private void LoadRelations()
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Type is 0 for behavior ids 1 and 11; otherwise it is 1 when Order is below 4000
                // and 2 from 4000 up. ToAllStates is 1 only for transit-to-all states whose
                // behavior id is not 11 and that are not behavior 3 with CloseAfterSolution set.
                // Rows come back sorted by Order.
                Vertices = scopeInfo.Connection.Query<ProcessDiagramVertex>(
                    @"
select 
	id Id, 
	TicketTypeId ProcessId,
	TicketState Name, 
	[Order], 
	IsApprovalState Approval,
	case 
	when TransitToAllStates = 1 and TicketStateBehaviorId != 11 and (TicketStateBehaviorId != 3 or CloseAfterSolution = 0) then 1  
	else 0 end as ToAllStates,
	case 
	when TicketStateBehaviorId = 1 or TicketStateBehaviorId = 11 then 0 
	when [Order] < 4000 then 1  
	else 2 end as Type
	from TicketState where TicketTypeId = @processId and Removed is null 
Order by [Order]
", new { processId = ProcessId }, scopeInfo.Transaction).ToList();

                // Three sources are combined. Stored TicketStateRelation rows get RelationType 7
                // when the begin state closes after solution, else 0. Each transit-to-all state
                // gets generated edges to every other state of the process with Order below 5000,
                // as type 5, or 7 for the behavior 3 to 11 case. The four outcome columns of
                // approval states give types 1 to 4, and UNPIVOT drops NULL targets, so only
                // outcomes that are set become edges.
                foreach (var relation in scopeInfo.Connection.Query<WorkflowDiagramRelationsModel>(@"
select TSR.BeginTicketStateId, TSR.EndTicketStateId, TS.[Order], case when TS.CloseAfterSolution = 1 then 7 else 0 end as RelationType 
from TicketStateRelation TSR 
left join TicketState TS on TS.id = TSR.BeginTicketStateId
where TS.TicketTypeId = @processId and TS.Removed is null and (TS.IsApprovalState != 1 or TS.OnApprovalStateId is NULL) and TS.TransitToAllStates = 0

union all

select TS.id BeginTicketStateId, TS2.id EndTicketStateId, TS.[Order],
case when TS.TicketStateBehaviorId = 3 and TS2.TicketStateBehaviorId = 11 and TS.CloseAfterSolution = 1 then 7 else 5 end as RelationType 
from TicketState TS
right join TicketState TS2 on TS2.TicketTypeId = TS.TicketTypeId  
where TS.TicketTypeId = @processId and TS.TransitToAllStates = 1 and TS.id !=TS2.id and TS.Removed is null and TS.[Order] < 5000 and TS2.[Order] < 5000 and 
TS.TicketStateBehaviorId != 11 and 
((TS2.TicketStateBehaviorId != 11 and TS.TicketStateBehaviorId != 3) or (TS.TicketStateBehaviorId = 3 and TS2.TicketStateBehaviorId = 11 and TS.CloseAfterSolution = 1) or (TS.TicketStateBehaviorId = 3 and TS.CloseAfterSolution = 0))

union all

select TS.BeginTicketStateId, TS.EndTicketStateId, TS.[Order], TS.RelationType from (
	select TicketState, id BeginTicketStateId, endTicketStateId EndTicketStateId, [Order], 
	case 
	when relationType = 'OnRejectedStateId' then 1  
	when relationType = 'OnApprovalStateId' then 2  
	when relationType = 'OnCanceledStateId' then 3  
	when relationType = 'OnExpiredStateId' then 4 end
	RelationType
	from TicketState TS
	unpivot
	(
	  endTicketStateId
	  for relationType in (OnRejectedStateId, OnApprovalStateId, OnCanceledStateId, OnExpiredStateId)
	) unpiv where TicketTypeId = @processId and IsApprovalState = 1  and Removed is null
) TS  
left join TicketState TS2 on TS.EndTicketStateId = TS2.id
Where TS.[Order] < 5000 and TS2.[Order] < 5000
order by [Order]", new { processId = ProcessId }, scopeInfo.Transaction))
                {
                    // GetEdgeType receives the current vertex ids, so Vertices must already be
                    // loaded at this point.
                    var edge = new ProcessDiagramEdge()
                    {
                        SourceId = relation.BeginTicketStateId,
                        TargetId = relation.EndTicketStateId,
                        Order = relation.Order,
                        Type = ProcessDiagramEdge.GetEdgeType(relation, Vertices.Select(x => x.Id).ToList())
                    };

                    // Edges classified as ToALL are not added to Edges, so they never appear in
                    // the generated XML.
                    if(edge.Type != WorkflowDiagramRelationsModel.RelationsType.ToALL)
                        Edges.Add(
                        edge
                        );
                }
            }
        }
    }
}
