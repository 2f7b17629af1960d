/*
 * Builds the default page from an optional sender email address. When an address is given, it is
 * converted to a mail address and matched to a person, and up to five of that sender's
 * communication tickets are loaded. Up to five of the current user's last displayed tickets are
 * then loaded, and the sender list is passed along when it has items.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{

    public class DefaultPageModel
    {
        public List<TicketsTileModel> SendersCommunication { get; protected set; }
        public List<TicketsTileModel> LastDispaledTickets { get; protected set; }
        public bool ShowSendersCommunication { get; protected set; }
        public bool ShowLastDispaledTickets { get; protected set; }
        public Rebex.Mime.Headers.MailAddress SharedEmail { get; protected set; }
        public int PersonId { get; protected set; }
        public DefaultPageModel(string senderEmail)
        {
            SharedEmail = null;
            PersonId = 0;
            if (senderEmail != null)
                SharedEmail = (Rebex.Mime.Headers.MailAddress)senderEmail;

            ShowSendersCommunication = false;

            //get senders communication
            if ((object)SharedEmail != null)
            {
                tPerson tPerson = tPerson.GetUnique(SharedEmail.Address);

                // An address with no matching person keeps PersonId at 0, and the ticket lookup
                // below still receives the raw address.
                if (tPerson != null)
                    PersonId = tPerson.iPersonId;
                else
                    PersonId = 0;

                SendersCommunication = tHdTicket.GetSendersCommunicationTickets(PersonId, SharedEmail.Address, null, 5);
                ShowSendersCommunication = true;
            }

            // SendersCommunication is read only when the flag is set, because without a sender it
            // was never assigned and is still null.
            LastDispaledTickets = tHdTicket.GetLastDisplayedTickets(PersonPrincipal.CurrentPersonId, ShowSendersCommunication && SendersCommunication.Any() ? SendersCommunication : null, 5);
            ShowLastDispaledTickets = LastDispaledTickets.Any();
        }
    }


}
