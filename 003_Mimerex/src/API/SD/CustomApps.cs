using System.Collections.Generic;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;

namespace Mimerex.API.SD
{
    /// <summary>
    /// The service desk operations of the custom applications web service (ticket commands and
    /// views, general commands, and the notices of changed tickets and acts), called as
    /// Mimerex.API.Common.CustomApps calls the service.
    /// </summary>
    public static class CustomApps
    {
        public static List<CommandDesc> CustomGeneralCommands(CustomGeneralCommandsRequest request)
        {
            return Common.CustomApps.Call<List<CommandDesc>>("CustomGeneralCommands", request) ?? new List<CommandDesc>();
        }

        public static CommandDesc GetGeneralCommand(GetGeneralCommandRequest request)
        {
            return Common.CustomApps.Call<CommandDesc>("GetGeneralCommand", request);
        }

        public static CommandResult RunCustomGeneralCommand(RunCustomGeneralCommandRequest request)
        {
            return Common.CustomApps.Call<CommandResult>("RunCustomGeneralCommand", request) ?? new CommandResult();
        }

        public static List<CommandDesc> TicketCustomCommands(GetCustomTicketCommandsRequest request)
        {
            return Common.CustomApps.Call<List<CommandDesc>>("TicketCustomCommands", request) ?? new List<CommandDesc>();
        }

        public static CommandDesc GetCommand(GetCommandRequest request)
        {
            return Common.CustomApps.Call<CommandDesc>("GetCommand", request);
        }

        public static CommandResult RunTicketCustomCommand(RunCustomTicketCommandRequest request)
        {
            return Common.CustomApps.Call<CommandResult>("RunTicketCustomCommand", request) ?? new CommandResult();
        }

        public static List<CustomViewDesc> GetTicketCustomViews(GetCustomTicketViewRequest request)
        {
            return Common.CustomApps.Call<List<CustomViewDesc>>("GetTicketCustomViews", request) ?? new List<CustomViewDesc>();
        }

        public static void OnTicketChanged(OnTicketChangedRequest request)
        {
            Common.CustomApps.Call<object>("OnTicketChanged", request);
        }

        public static void OnActChanged(OnActChangedRequest request)
        {
            Common.CustomApps.Call<object>("OnActChanged", request);
        }

        public static void OnActRemoved(OnActRemovedRequest request)
        {
            Common.CustomApps.Call<object>("OnActRemoved", request);
        }
    }
}
