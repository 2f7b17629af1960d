namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// Options of Ticket.ChangeState.
    /// </summary>
    public class ChangeTicketStateSettingsModel
    {
        /// <summary>Text of the state-change act.</summary>
        public Mimerex.API.Common.Model.HtmlTextModel Message { get; set; }
        public CostModel Cost { get; set; }
        /// <summary>Changes state even while an approval runs.</summary>
        public bool IgnoreApprovalCheck { get; set; }
        public bool IgnoreRights { get; set; }
        public bool IgnoreRequiredColumns { get; set; }
        /// <summary>Writes the change into the ticket's change log.</summary>
        public bool LogChange { get; set; } = true;
        public Mimerex.API.Common.Model.HtmlTextModel ApprovalNoticeModel { get; set; }
        public Mimerex.API.Common.Model.HtmlTextModel RequesterNotice { get; set; }
        public bool IsAfterApproval { get; set; }
        public bool SolverGroupChangeEnabled { get; set; } = true;
        public int? RequesterId { get; set; }
        public bool SolverReopen { get; set; }
        public bool NotifyUserOnReopen { get; set; }
    }
}
