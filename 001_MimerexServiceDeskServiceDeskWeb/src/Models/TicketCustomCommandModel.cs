/*
 * Runs a custom command against one ticket. It reuses the base class's description and result
 * properties, but loads the description with CustomApps.GetCommand and sends the ticket id with
 * the run request.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketCustomCommandModel : CustomGeneralCommandModel
    {
        public int TicketId { get; set; }

        public TicketCustomCommandModel() : base()
        {
            this.TicketId = 0;
            base.CommandDesc = new CommandDesc();
            base.CommandResult = new CommandResult();
        }

        /// <summary>
        /// With no explicit base call, the base parameterless constructor runs first, and the empty
        /// objects it creates are replaced here.
        /// </summary>
        public TicketCustomCommandModel(int commandId, int ticketId)
        {
            this.TicketId = ticketId;
            base.CommandDesc = CustomApps.GetCommand(new GetCommandRequest() { CommandId = commandId });
            base.CommandResult = new CommandResult();
        }

        /// <summary>
        /// This method hides the base Execute rather than overriding it. A call made through a
        /// CustomGeneralCommandModel reference therefore runs the general command, not the ticket
        /// one.
        /// </summary>
        public void Execute()
        {
            base.CommandResult = CustomApps.RunTicketCustomCommand(new RunCustomTicketCommandRequest()
            {
                CommandId = base.CommandDesc.id,
                PersonId = PersonPrincipal.CurrentPersonId,
                TicketId = this.TicketId
            });
        }

    }
}
