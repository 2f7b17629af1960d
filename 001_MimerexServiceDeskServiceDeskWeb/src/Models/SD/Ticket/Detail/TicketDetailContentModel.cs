/*
 * Builds the body of a ticket detail view. LoadDetail stores the ticket and has a
 * TicketHeaderDetailModel build the tab list and settle on the active tab. It then creates the
 * model for that one tab. LoadTabDetail reads the ActiveTab and TicketModel that LoadDetail sets,
 * so LoadDetail must run first.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    public class TicketDetailContentModel : DetailBaseContentModel
    {
        public TicketDetailsModel TicketModel { get; set; }

        #region Methods


        public void LoadDetail(TicketDetailsModel ticketModel, string tab, bool newPage)
        {
            this.TicketModel = ticketModel;
            this.Id = ticketModel.iHdTicketId;

            //load header
            TicketHeaderDetailModel header = new TicketHeaderDetailModel();
            header.LoadHeader(ticketModel, tab);

            // The header turns an empty or unknown tab name into "communication", so ActiveTab
            // always names a tab that the header built.
            this.ActiveTab = header.ActiveTab;

            //load tab detail
            this.TabDetail = LoadTabDetail();
            // NewPage is set after creation, so it applies to whichever tab model the switch
            // returned.
            this.TabDetail.NewPage = newPage;
        }

        public override DetailBaseTabDetailModel LoadTabDetail()
        {
            switch (this.ActiveTab)
            {
                case "communication":
                    return new TicketCommunicationTabModel(TicketModel);
                case "general":
                    return new TicketGeneralTabModel(TicketModel);
                case "workflow":
                    return new TicketWorkflowTabModel(TicketModel.iHdTicketId, TicketModel.ShowWorkflowInstructions, TicketModel.liHdTicketHdSectionId);
                case "relations":
                    return new TicketRelationsTabModel(TicketModel);
                case "objects":
                    return new TicketObjectsTabModel(TicketModel);
                case "approvals":
                    return new TicketApprovalsTabModel(TicketModel);
                case "assistant":
                    return new TicketAssistantTabModel(TicketModel);
                default:
                    // Names with no built-in case fall through to here, such as "CustomView-7"
                    // built by the header for custom views. They are resolved for the ticket
                    // entity and this Id.
                    return CustomTabs.GetCustomActiveTab(ActiveTab, API.Common.Model.CustomApps.Entity.tHdTicket, Id);
            }
        }
        #endregion
    }
}
