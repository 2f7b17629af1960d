namespace Mimerex.API.SD.Model
{
    /// <summary>
    /// A column that a ticket state requires and that the ticket has not filled in yet.
    /// </summary>
    public class StateRequiredColumnModel
    {
        public int ColumnId { get; set; }
        public string sTable { get; set; }
        public string sColumn { get; set; }
        public string sTitle { get; set; }
        public string LocalizedTitle { get; set; }

        public bool IsDeadline => sTable == "tHdTicket" && sColumn == "dHdTicketDeadline";
        public bool AreObjects => sTable == "tHdTicket" && sColumn == "Objects";

        /// <summary>
        /// The title shown in messages that list the missing columns.
        /// </summary>
        public override string ToString()
        {
            return LocalizedTitle ?? sTitle ?? sColumn;
        }
    }
}
