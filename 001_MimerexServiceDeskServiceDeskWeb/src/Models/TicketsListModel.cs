/*
 * Sets up the grid and the title for one of three ticket lists: all tickets, a requester's
 * tickets, or a person's communication. It chooses the person, which may be the current user, and
 * looks up their name for the title.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketsListModel
    {
        #region Model properties

        public TicketsGrid Grid { get; set; }

        public int TicketId { get; set; }

        public int RequesterId { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public TicketsListTypes TicketsListType { get; set; }

        #endregion

        #region Constructors

        public TicketsListModel()
        {

        }

        public TicketsListModel(TicketsListTypes type = TicketsListTypes.All, int? id = null, int? personId = null, string sharedEmail = null) : base()
        {
            TicketsListType = type;
            // The current user is the default only when neither a person nor a shared email is
            // given.
            if (!personId.HasValue && string.IsNullOrEmpty(sharedEmail))
            {
                personId = PersonPrincipal.CurrentPersonId;
            }
            string personName = string.Empty;
            // The name is looked up only for non-All lists; an unknown person gives "".
            if (personId != null && type != TicketsListTypes.All)
            {
                var person = tPerson.Get(personId.Value);
                personName = person == null ? "" : person.sPerson;
            }

            if (type == TicketsListTypes.All)
            {
                Grid = new TicketsGrid();
                Title = Localization.Tickets;
            }

            if (type == TicketsListTypes.RequesterTickets)
            {
                // personId can be null here only when a shared email was given, and then 0 is
                // used.
                RequesterId = personId ?? 0;
                Grid = new RequesterTicketsGrid(RequesterId);
                Grid.LoadState();
                Name = Title = Localization.RequesterTickets + " - " + personName;
            }

            if (type == TicketsListTypes.Communication)
            {
                int person = personId ?? 0;
                Grid = new PersonCommunicationGrid(person, sharedEmail);
                Grid.LoadState();
                // With an empty name the title is just the localized heading, with no " - "
                // suffix.
                Name = Title = Localization.PersonCommunication + (string.IsNullOrEmpty(personName) ? "":" - " + personName);
            }

            // Types other than the three handled leave Grid null; a missing id becomes 0.
            TicketId = id ?? 0;
        }
        

        #endregion
    }
}
