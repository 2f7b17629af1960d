namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    /// <summary>
    /// What the views of a grid may offer.
    /// </summary>
    public class GridViewOptions
    {
        /// <summary>
        /// Views may browse the relations of the rows (expand a row to its related rows).
        /// </summary>
        public bool AllowRelationsBrowsing { get; set; }

        /// <summary>
        /// Browsing of relations is on.
        /// </summary>
        public bool RelationsBrowsing { get; set; }

        /// <summary>
        /// How many views may show their count of unread rows; 0: none.
        /// </summary>
        public int AllowedUnreadTicketsCount { get; set; }
    }
}
