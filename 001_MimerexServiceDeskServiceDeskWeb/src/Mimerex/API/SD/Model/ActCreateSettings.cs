using System;

namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// Optional values of an act written by Act.Create.
    /// </summary>
    public class ActCreateSettings
    {
        public CostModel Cost { get; set; }
        public string ActTo { get; set; }
        public string ActCc { get; set; }
        public string MessageId { get; set; }
        public DateTime? ActCreated { get; set; }
        public bool? WaitingForUser { get; set; }
        /// <summary>Whether the requester sees the act; null leaves it to the act kind.</summary>
        public bool? ShowToRequester { get; set; }
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ActMark.ActMarkId? ActMark { get; set; }
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActOperation.ActOperation? ActOperation { get; set; }
        /// <summary>Writes the act without checking that the author may write to the ticket.</summary>
        public bool IgnoreRights { get; set; }
    }
}
