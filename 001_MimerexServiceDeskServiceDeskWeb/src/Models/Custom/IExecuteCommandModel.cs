/*
 * Declares a model that runs a command through Execute and exposes a settable CommandResult.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom
{
    public interface IExecuteCommandModel
    {
        void Execute();

        CommandResult CommandResult { get; set; }
    }
}
