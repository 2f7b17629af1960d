using System;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// The first act of a ticket that Ticket.Create writes.
    /// </summary>
    public class InitialActSettings
    {
        /// <summary>Author of the act; the ticket's requester when not set.</summary>
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson ActAuthor { get; set; }
        /// <summary>Addressee of the act (a ticket recorded for someone else).</summary>
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson ToPerson { get; set; }
        /// <summary>Kind of the act; an e-mail when not set.</summary>
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind? ActKind { get; set; }
        public CostModel Cost { get; set; }
        public string ActTo { get; set; }
        public string ActCc { get; set; }
        public string MessageId { get; set; }
        public DateTime? ActCreated { get; set; }
        /// <summary>The act is the received e-mail that opened the ticket.</summary>
        public bool StartingMailAct { get; set; }
        /// <summary>Whether the section's own mailbox is dropped from the act's recipients.</summary>
        public bool RemoveServiceMail { get; set; } = true;
    }
}
