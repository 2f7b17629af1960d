/*
 * Factory methods that build ActModel records tied to a ticket and a sending person, either
 * through object references or through raw ids. The note factories fix the kind to NoteActKindId,
 * while the act factories take it from a tActKind.ActKind value. A createdBy of -1 (the default)
 * is replaced with the person id read from PersonPrincipal.Current, so omitting it depends on a
 * current principal being available.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class ActModel : tAct
	{
		private const int NoteActKindId = 8;

		/// <summary>
		/// Sets the Ticket and ActFromPerson objects rather than their ids; the creator follows the
		/// -1 substitution.
		/// </summary>
		public static ActModel NewNote(tHdTicket ticket, tPerson fromPerson, bool useTicketAsSubject, int createdBy = -1)
		{
			ActModel result = new ActModel
			{
				Ticket = ticket,
				ActFromPerson = fromPerson,
				liActKindId = NoteActKindId,
				CreatedByPersonId = createdBy == -1 ? PersonPrincipal.Current.LocalIdentity.Details.iPersonId : createdBy
			};

			// SetTicketSubject is called only after the initializer has assigned the ticket, so
			// the ticket is already in place when it runs.
			if (useTicketAsSubject) result.SetTicketSubject();

			return result;
		}

		/// <summary>
		/// This id-based overload assigns only liActHdTicketId and liActFromPersonId and leaves
		/// Ticket and ActFromPerson unset.
		/// </summary>
		public static ActModel NewNote(int ticketId, int fromPersonId, bool useTicketAsSubject, int createdBy = -1)
		{
			ActModel result = new ActModel
			{
				liActHdTicketId = ticketId,
				liActFromPersonId = fromPersonId,
				liActKindId = NoteActKindId,
				CreatedByPersonId = createdBy == -1 ? PersonPrincipal.Current.LocalIdentity.Details.iPersonId : createdBy
			};

			if (useTicketAsSubject) result.SetTicketSubject();

			return result;
		}

		/// <summary>
		/// The enum value is cast to int, so liActKindId stores the ActKind member's underlying
		/// number.
		/// </summary>
		public static ActModel NewAct(tHdTicket ticket, tPerson fromPerson, bool useTicketAsSubject, tActKind.ActKind type, int createdBy = -1)
		{
			ActModel result = new ActModel
			{
				Ticket = ticket,
				ActFromPerson = fromPerson,
				liActKindId = (int)type,
				CreatedByPersonId = createdBy == -1 ? PersonPrincipal.Current.LocalIdentity.Details.iPersonId : createdBy
			};

			if (useTicketAsSubject) result.SetTicketSubject();

			return result;
		}

		public static ActModel NewAct(int ticketId, int fromPersonId, bool useTicketAsSubject, tActKind.ActKind type, int createdBy = -1)
		{
			ActModel result = new ActModel
			{
				liActHdTicketId = ticketId,
				liActFromPersonId = fromPersonId,
				liActKindId = (int)type,
				CreatedByPersonId = createdBy == -1 ? PersonPrincipal.Current.LocalIdentity.Details.iPersonId : createdBy
			};

			if (useTicketAsSubject) result.SetTicketSubject();

			return result;
		}
	}
}
