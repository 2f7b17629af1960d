/*
 * Describes one transition in a workflow diagram: the state name, the begin and end state ids, its
 * Order and its kind. IsApproval is true only for the four approval outcomes (Approved, Rejected,
 * Canceled, Expired). ToString lists every property except RelationType.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class WorkflowDiagramRelationsModel
    {
        public string TicketState { get; set; }
        public int BeginTicketStateId { get; set; }
        public int EndTicketStateId { get; set; }
        public int Order { get; set; }
        public RelationsType RelationType { get; set; }
        /// <summary>
        /// Normal, ToALL, HappyPath and AutoClose relations are not approval relations.
        /// </summary>
        public bool IsApproval() => RelationType == RelationsType.Approved
                                    || RelationType == RelationsType.Canceled
                                    || RelationType == RelationsType.Expired
                                    || RelationType == RelationsType.Rejected;
        public enum RelationsType
        {
            Normal,
            Rejected,
            Approved,
            Canceled,
            Expired,
            ToALL,
            HappyPath,
            AutoClose
        }

        public enum StateType
        {
            NewOrClose,
            Common,
            Uncommon
        }

        public override string ToString()
        {
            return $"State: {TicketState}, BeginTicketStateId: {BeginTicketStateId}, EndTicketStateId: {EndTicketStateId}, Order: {Order};";
        }
    }
}
