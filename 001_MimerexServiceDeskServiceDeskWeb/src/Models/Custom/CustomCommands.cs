/*
 * Wraps custom commands so web pages can load a command's description, run it for the current
 * person and show the outcome. CustomGeneralCommandModel and its ticket subclass fetch a
 * CommandDesc in their constructors and store the API's reply in CommandResult when Execute runs.
 * Execute sends CommandDesc.id, so the description has to be loaded before it is called.
 * EntityCustomCommandModel runs an entity command directly by its string id and turns the reply
 * into a CommandExecutedModel. CommandExecutedModel maps the reply's message type to localized
 * header and completion texts.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom
{
    public class CustomGeneralCommandModel : IExecuteCommandModel
    {
        public CommandDesc CommandDesc { get; set; }
        public CommandResult CommandResult { get; set; }

        /// <summary>
        /// Makes no API call; the empty CommandDesc and CommandResult keep both properties non-null
        /// until they are filled in.
        /// </summary>
        public CustomGeneralCommandModel()
        {
            CommandDesc = new CommandDesc();
            CommandResult = new CommandResult();
        }

        public CustomGeneralCommandModel(int commandId)
        {
            // Loads the description through the general-command endpoint, whereas
            // TicketCustomCommandModel uses GetCommand instead.
            CommandDesc = API.SD.CustomApps.GetGeneralCommand(new GetGeneralCommandRequest()
            {
                CommandId = commandId
            });
            CommandResult = new CommandResult();
        }

        public void Execute()
        {
            // Replaces CommandResult with the API's reply for CommandDesc.id run as
            // PersonPrincipal.CurrentPersonId; until this runs, callers see the empty result set
            // by the constructor.
            CommandResult = API.SD.CustomApps.RunCustomGeneralCommand(new RunCustomGeneralCommandRequest()
            {
                CommandId = CommandDesc.id,
                PersonId = PersonPrincipal.CurrentPersonId
            });
        }
    }

    /// <summary>
    /// Tohle je struktura určená pro spouštění custom příkazů nad libovolnými business objekty (box APPS)
    /// </summary>
    public class EntityCustomCommandModel
    {
        public API.Common.Model.CustomApps.Entity Entity { get; set; }
        public int EntityId { get; set; }
        public string CommandId { get; set; }

        public EntityCustomCommandModel()
        {
            EntityId = 0;
        }

        public EntityCustomCommandModel(API.Common.Model.CustomApps.Entity entity, string commandId, int entityId)
        {
            EntityId = entityId;
            CommandId = commandId;
            Entity = entity;
        }

        /// <summary>
        /// Runs the command against EntityId and wraps the reply. Entity is copied onto the result
        /// afterwards because the result constructor reads only the CommandResult, and
        /// GetEntityControllerName depends on Entity.
        /// </summary>
        public Models.Custom.CommandExecutedModel Execute()
        {
            var re = new Models.Custom.CommandExecutedModel(API.Common.CustomApps.RunEntityCustomCommand(new RunCustomEntityCommandRequest()
            {
                EntityId = this.EntityId,
                CommandId = this.CommandId,
                PersonId = PersonPrincipal.CurrentPersonId
            }));

            re.Entity = Entity;
            return re;
        }
    }

    public class CommandExecutedModel
    {
        public string Message { get; set; }
        public string HeaderText { get; set; }
        public string CompletedMessage { get; set; }
        public string NavigateToUrl { get; set; }
        public MessageType MessageType { get; set; }
        public API.Common.Model.CustomApps.Entity Entity { get; set; }

        /// <summary>
        /// Used when there is no CommandResult: the header and completion text default to the error
        /// wording, while Message, NavigateToUrl and Entity stay unset.
        /// </summary>
        public CommandExecutedModel()
        {
            this.HeaderText = Localization.Error;
            this.CompletedMessage = Localization.CustomCommandFail;
        }

        /// <summary>
        /// Example: an Information reply gives the Information header and the completed text. A
        /// Warning reply gives the Warning header but a null CompletedMessage, since
        /// GetCompletedMessage has no Warning case.
        /// </summary>
        public CommandExecutedModel(CommandResult commandResult)

        {
            Message = commandResult.MessageText;
            MessageType = commandResult.MessageType;
            HeaderText = GetHeaderText(commandResult.MessageType);
            CompletedMessage = GetCompletedMessage(commandResult.MessageType);
            NavigateToUrl = commandResult.NavigateToUrl;
        }

        private string GetCompletedMessage(MessageType messageType)
        {
            switch (messageType)
            {
                case MessageType.Information:
                    return Localization.CustomCommandComplete;

                case MessageType.Error:
                    return Localization.CustomCommandFail;

                default: return null;
            }
        }

        private string GetHeaderText(MessageType messageType)
        {
            switch (messageType)
            {
                case MessageType.Information:
                    return Localization.Information;

                case MessageType.Warning:
                    return Localization.Warning;

                case MessageType.Error:
                    return Localization.Error;

                default: return null;
            }
        }

        /// <summary>
        /// Ticket gives "Request", Object gives "Object", and any other Entity value gives null.
        /// </summary>
        internal string GetEntityControllerName()
        {
            switch (Entity)
            {
                case API.Common.Model.CustomApps.Entity.Ticket:
                    return "Request";
                case API.Common.Model.CustomApps.Entity.Object:
                    return "Object";
                default: return null;
            }
        }
    }

    public class TicketCustomCommandModel : CustomGeneralCommandModel, IExecuteCommandModel
    {
        public int TicketId { get; set; }

        public TicketCustomCommandModel()
        {
            TicketId = 0;
            CommandDesc = new CommandDesc();
            CommandResult = new CommandResult();
        }

        /// <summary>
        /// The implicit base() call first creates an empty description and result. Both are then
        /// replaced, with the description coming from GetCommand rather than the general-command
        /// endpoint.
        /// </summary>
        public TicketCustomCommandModel(int commandId, int ticketId)
        {
            TicketId = ticketId;
            CommandDesc = API.SD.CustomApps.GetCommand(new GetCommandRequest()
            {
                CommandId = commandId
            });
            CommandResult = new CommandResult();
        }

        /// <summary>
        /// Hides rather than overrides the base Execute, so a call through a
        /// CustomGeneralCommandModel variable still runs the general command. Because this class
        /// lists IExecuteCommandModel again, a matching interface member maps here. TicketId is
        /// sent along with the command id.
        /// </summary>
        public new void Execute()
        {
            CommandResult = API.SD.CustomApps.RunTicketCustomCommand(new RunCustomTicketCommandRequest()
            {
                CommandId = CommandDesc.id,
                PersonId = PersonPrincipal.CurrentPersonId,
                TicketId = TicketId
            });
        }
    }    
}
