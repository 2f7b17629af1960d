using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// How a message of a request is sent (Message.Send): its recipients, the work time it costs,
    /// its mark and the state the request moves to.
    /// </summary>
    public class SendMessageSettingsModel
    {
        public API.SD.Model.CostModel Cost { get; set; }

        /// <summary>
        /// Addresses separated by ';'.
        /// </summary>
        public string RecipientsTo { get; set; }
        public string RecipientsCc { get; set; }

        /// <summary>
        /// The person of the first To address; 0 when it is no person.
        /// </summary>
        public int FirstRecipientToId { get; set; }

        public bool WaitForReply { get; set; }

        /// <summary>
        /// The requester sees the message (null: the default of the sending).
        /// </summary>
        public bool? UserRead { get; set; }

        public ActMark.ActMarkId? ActMark { get; set; }

        /// <summary>
        /// The state the request moves to with the message; 0 or null keeps the state.
        /// </summary>
        public int? SelectedNewState { get; set; }
    }
}
