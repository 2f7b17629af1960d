/*
 * Bundles a template grid set up for one person with a warning flag and two ids, all settable by
 * callers.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates
{
    public class UseTicketTemplateModel
    {
        public TicketTemplatesListGrid Grid;

        public int PersonId { get; set; }

        public bool ShowWarningBeforeOk { get; set; }

        public int LinkedTicketId { get; set; }

        public int RelCompositeId { get; set; }

        /// <summary>
        /// Leaves Grid null; only the other constructor builds and loads it.
        /// </summary>
        public UseTicketTemplateModel()
        {
        }

        public UseTicketTemplateModel(int personId, bool selectAllTemplates = false)
        {
            Grid = new TicketTemplatesListGrid();
            Grid.SelectAllTemplates = selectAllTemplates;
            Grid.LoadState();
            // Assigned after LoadState, so the passed-in person id is the value the grid ends up
            // holding.
            Grid.PersonId = personId;
        }
    }
}
