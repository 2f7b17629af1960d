/*
 * Holds the shell of the ticket detail page: the id, the requested tab, the log mode, the
 * placeholder shown when no ticket is chosen, and the ticket's display name. When an id is given,
 * the ticket is loaded only to take its name. If that ticket does not exist, the constructor
 * throws instead of showing an empty detail.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    public class TicketDetailModel : DetailBaseModel
    {
        public TicketLogMode LogMode { get; set; }

        public TicketDetailModel(int? id, string tab, TicketLogMode logMode)
        {
            // A null id becomes an empty string, because ToString on an empty Nullable<int>
            // returns "".
            Id = id.ToString();
            EmptyDetailIconName = "Boards";
            EmptyDetailText = Localization.ChooseTicketYouWantToWorkWith;
            Type = DetailType.Ticket;
            Tab = tab;
            LogMode = logMode;

            if (id.HasValue)
            {
                var ticket = TicketDetailsModel.Get(id.Value);

                if (ticket == null)
                {
                    throw new InvalidOperationException(string.Format(Localization.TicketDoesntExistsText, id));
                }

                Name = ticket.ToString();
            }
            else
            {
                Name = "";
            }
        }
    }
}
