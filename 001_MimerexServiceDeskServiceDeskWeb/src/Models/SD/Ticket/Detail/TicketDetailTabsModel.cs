/*
 * Defines the models for the ticket detail page tabs. Each sets Path to its partial view, exposes
 * a TabName constant, and loads its data in its constructor. Most tabs take the already loaded
 * TicketDetailsModel. The workflow tab instead takes a ticket id, a flag and a section id.
 * Grid-backed tabs build their grid from the ticket id and call LoadState before the view renders.
 * Some constructors read ambient request state: the communication tab wraps HttpContext.Current,
 * and the workflow tab uses the current person id.
 */
using Mimerex.API;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    /// <summary>
    /// Struktura dat zakladek v detailu
    /// </summary>
    public class TicketDetailBaseTabModel : DetailBaseTabDetailModel
    {
        /// <summary>
        /// Adds nothing to DetailBaseTabDetailModel and serves as the common type for the ticket
        /// tabs.
        /// </summary>
        public TicketDetailBaseTabModel()
            : base()
        { }
    }

    public class TicketCommunicationTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "communication";

        public TicketLogModel TicketLogModel { get; set; }

        public int TicketId { get; set; }

        public TicketCommunicationTabModel(TicketDetailsModel ticketModel)
            : base()
        {
            this.TicketId = ticketModel.iHdTicketId;
            // Wraps the current request context for TicketLogModel, so this tab can only be built
            // during an active HTTP request.
            this.TicketLogModel = new TicketLogModel(ticketModel, new HttpContextWrapper(HttpContext.Current));
            this.Path = "~/Views/Ticket/Detail/_Communication.cshtml";
        }
    }

    public class TicketGeneralTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "general";

        public TicketDetailsModel Ticket { get; set; }

        public TicketGeneralTabModel(TicketDetailsModel ticketModel)
            : base()
        {
            this.Ticket = ticketModel;
            this.Path = "~/Views/Ticket/Detail/_General.cshtml";
        }
    }

    public class TicketWorkflowTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "workflow";

        public int TicketId { get; set; }

        public bool IsInSolverTeam { get; set; }

        public TicketWorkflowModel WorkflowModel { get; set; }

        public int KbArticlesCount { get; set; }

        public int SectionId { get; set; }

        public TicketWorkflowTabModel(int ticketId, bool showInstructions, int sectionId)
            : base()
        {
            this.TicketId = ticketId;
            // One flag drives both the solver-team marker and whether the workflow model includes
            // instructions.
            this.IsInSolverTeam = showInstructions;
            this.WorkflowModel = TicketWorkflowModel.GetTicketWorkflowModel(ticketId, showInstructions);
            this.Path = "~/Views/Ticket/Detail/_Workflow.cshtml";
            this.SectionId = sectionId;
            KnowledgeBaseService knowledge = new KnowledgeBaseService();
            // The knowledge base count is scoped to both the section and the current person, so it
            // can differ between users viewing the same ticket.
            this.KbArticlesCount =
                knowledge.GetKnowledgeCountForSpecificService(sectionId, PersonPrincipal.CurrentPersonId);
        }
    }

    public class TicketRelationsTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "relations";

        public TicketDetailsModel Ticket { get; set; }

        public TicketRelationsGrid Grid { get; private set; }

        public TicketRelationsTabModel(TicketDetailsModel ticketModel)
            : base()
        {
            this.Ticket = ticketModel;
            this.Grid = new TicketRelationsGrid(ticketModel.iHdTicketId);
            // Grid state is loaded right after construction, so the view receives a grid that is
            // already initialised; the objects and approvals tabs follow the same order.
            this.Grid.LoadState();
            this.Path = "~/Views/Ticket/Detail/_Relations.cshtml";
        }
    }

    public class TicketObjectsTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "objects";

        public TicketDetailsModel Ticket { get; set; }

        public TicketObjectsGrid Grid { get; private set; }

        public TicketObjectsTabModel(TicketDetailsModel ticketModel)
            : base()
        {
            this.Ticket = ticketModel;
            this.Grid = new TicketObjectsGrid(ticketModel.iHdTicketId);
            this.Grid.LoadState();
            this.Path = "~/Views/Ticket/Detail/_Objects.cshtml";
        }
    }

    public class TicketApprovalsTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "approvals";

        public TicketDetailsModel Ticket { get; set; }

        public TicketApprovalsGrid Grid { get; private set; }

        public TicketApprovalsTabModel(TicketDetailsModel ticketModel)
            : base()
        {
            this.Ticket = ticketModel;
            this.Grid = new TicketApprovalsGrid(ticketModel.iHdTicketId);
            this.Grid.LoadState();
            this.Path = "~/Views/Ticket/Detail/_Approvals.cshtml";
        }
    }

    public class TicketAssistantTabModel : TicketDetailBaseTabModel
    {
        public const string TabName = "assistant";

        public TicketDetailsModel Ticket { get; set; }

        public AssistantTicketTabModel Data { get; set; }

        /// <summary>
        /// Relies on the implicit parameterless base constructor, which is the same call the other
        /// tabs make explicitly.
        /// </summary>
        public TicketAssistantTabModel(TicketDetailsModel ticketModel)
        {
            this.Ticket = ticketModel;
            // Fetches the assistant data by ticket id at construction, as every other tab does.
            this.Data = Assistant.GetModel(ticketModel.iHdTicketId);
            // Points at the assistant's own view rather than a partial under the ticket detail
            // folder.
            this.Path = "~/Views/ServiceDeskAIAssistant/Index.cshtml";
        }
    }
}
