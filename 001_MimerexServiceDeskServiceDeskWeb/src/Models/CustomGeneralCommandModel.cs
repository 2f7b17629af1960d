/*
 * Wraps one general custom command as a command description plus the result of its last run.
 * Constructing with a command id loads the description through CustomApps.GetGeneralCommand.
 * Execute then runs that command as the current person and stores the result.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class CustomGeneralCommandModel
    {
        public CommandDesc CommandDesc { get; set; }
        public CommandResult CommandResult { get; set; }

        public CustomGeneralCommandModel()
        {
            this.CommandDesc = new CommandDesc();
            this.CommandResult = new CommandResult();
        }

        public CustomGeneralCommandModel(int commandId)
        {
            this.CommandDesc = CustomApps.GetGeneralCommand(new GetGeneralCommandRequest() { CommandId = commandId });
            this.CommandResult = new CommandResult();
        }

        public void Execute()
        {
            // Sends the id of the description loaded by the constructor. It overwrites any earlier
            // CommandResult with the new run's result.
            this.CommandResult = CustomApps.RunCustomGeneralCommand(new RunCustomGeneralCommandRequest() { CommandId = this.CommandDesc.id, PersonId = PersonPrincipal.CurrentPersonId, });
        }
    }
}
