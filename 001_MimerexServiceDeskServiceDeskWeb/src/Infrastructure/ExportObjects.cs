/*
 * Describes the nodes and links of a workflow process diagram and turns their relation and state
 * types into display labels and style class names for a renderer. ProcessDiagramEdge reads its
 * Type and Order to choose a label and style. Its static GetEdgeType can promote a relation to
 * HappyPath when the relation follows the given vertex sequence. ProcessDiagramVertex combines its
 * state Type with the Approval flag to pick a style, and can add an icon to its name. The labels
 * and names can contain HTML tags, so the renderer must interpret markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class ProcessDiagramEdge : DiagramEdge
    {
        public override string ToString()
        {
            return $"SourceId: {SourceId}, TargetId: {TargetId};";
        }

        public WorkflowDiagramRelationsModel.RelationsType Type { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Normal, HappyPath, ToALL and any unlisted type give an empty string, so those edges are
        /// drawn without text. For AutoClose, spaces become &lt;br /&gt; tags, so a two-word text
        /// is shown on two lines.
        /// </summary>
        public string Label
        {
            get
            {
                switch (Type)
                {
                    case WorkflowDiagramRelationsModel.RelationsType.Approved:
                        return Resources.Localization.Approved;
                    case WorkflowDiagramRelationsModel.RelationsType.Canceled:
                        return Resources.Localization.Canceled;
                    case WorkflowDiagramRelationsModel.RelationsType.Expired:
                        return Resources.Localization.Expired;
                    case WorkflowDiagramRelationsModel.RelationsType.Rejected:
                        return Resources.Localization.Rejected;
                    case WorkflowDiagramRelationsModel.RelationsType.AutoClose:
                        return Resources.Localization.AutoTransit.Replace(" ", "<br />");
                    case WorkflowDiagramRelationsModel.RelationsType.Normal:
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// For Approved edges the style depends on Order: Order 2500 gives "normalEdge" and Order
        /// 1500 gives "approvedEdge". Rejected, Canceled and Expired all share "approvalEdge".
        /// </summary>
        public string Style
        {
            get
            {
                switch (Type)
                {
                    case WorkflowDiagramRelationsModel.RelationsType.Approved:
                        if (Order >= 2000)
                            return $"normalEdge";
                        return $"approvedEdge";
                    case WorkflowDiagramRelationsModel.RelationsType.Rejected:
                    case WorkflowDiagramRelationsModel.RelationsType.Canceled:
                    case WorkflowDiagramRelationsModel.RelationsType.Expired:
                        return $"approvalEdge";
                    case WorkflowDiagramRelationsModel.RelationsType.Normal:
                        return $"normalEdge";
                    case WorkflowDiagramRelationsModel.RelationsType.ToALL:
                        return $"allEdge";
                    case WorkflowDiagramRelationsModel.RelationsType.HappyPath:
                        return $"happyEdge";
                    case WorkflowDiagramRelationsModel.RelationsType.AutoClose:
                        return $"autoClose";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Returns HappyPath when the relation's end state is the entry right after its begin state
        /// in the ordered vertices list. Otherwise it returns the relation's own RelationType
        /// unchanged. For example, with vertices [3, 7, 9], a relation from 7 to 9 becomes
        /// HappyPath, while a relation from 7 to 3 keeps its type.
        /// </summary>
        internal static WorkflowDiagramRelationsModel.RelationsType GetEdgeType(WorkflowDiagramRelationsModel current, List<int> vertices)
        {
            var index = vertices.IndexOf(x => x == current.BeginTicketStateId);

            // Only relations with Order up to 1000 that are not approvals can be promoted. Higher
            // orders and approval relations always keep their stored type.
            if (current.Order <= 1000 && !current.IsApproval())
            {
                // Makes sure the next position exists. A begin state that is the last vertex
                // therefore keeps its own type.
                if (vertices.Count > index + 1)
                {
                    // AutoClose is left out so automatic transitions keep their own look even when
                    // they go to the next state in sequence.
                    if (vertices[index + 1] == current.EndTicketStateId && current.RelationType != WorkflowDiagramRelationsModel.RelationsType.AutoClose)
                        return WorkflowDiagramRelationsModel.RelationsType.HappyPath;
                    else
                        return current.RelationType;
                }
            }

            return current.RelationType;
        }
    }

    public class ProcessDiagramVertex : DiagramVertex
    {
        public WorkflowDiagramRelationsModel.StateType Type { get; set; }
        public int ProcessId { get; set; }
        public bool ToAllStates { get; set; }
        public bool Approval { get; set; }

        public string StyledName
        {
            get
            {
                // When ToAllStates is set, adds a line break and an icon div after the name, with
                // the localized transit text as its tooltip.
                if (ToAllStates)
                {
                    return Name + @"<br/><div class=""workflow-diagram-icon fabric-icon__black ms-Icon ms-Icon--IOT"" title=""" + Resources.Localization.TransitToAllStates + @"""></div>";
                }
                else
                {
                    return Name;
                }
            }
        }

        public int Order { get; set; }

        public string Style
        {
            get
            {

                // Each state type has a plain style and an approval style, chosen by the Approval
                // flag. For example, a Common state with Approval set gives
                // "commonApprovalStateStyle". Unknown types give an empty string.
                switch (Type)
                {
                    case WorkflowDiagramRelationsModel.StateType.NewOrClose:
                        if (Approval)
                            return $"endApprovalStateStyle";
                        return $"endStateStyle";
                    case WorkflowDiagramRelationsModel.StateType.Common:
                        if (Approval)
                            return $"commonApprovalStateStyle";
                        return $"commonStyle";
                    case WorkflowDiagramRelationsModel.StateType.Uncommon:
                        if (Approval)
                            return $"uncommonApprovalStateStyle";
                        return $"uncommonStyle";
                    default:
                        return "";
                }
            }
        }

        public override string ToString()
        {
            return $"Id: {Id}, Name: {Name};";
        }
    }

    public class NodePersonObject
    {
        public int NodeId { get; set; }
        public string NodeUser { get; set; }
    }
}
