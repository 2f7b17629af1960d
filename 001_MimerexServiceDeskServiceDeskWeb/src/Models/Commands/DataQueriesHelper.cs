/*
 * Holds query selection state; ShowNew starts true while the other flags start false.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class DataQueriesHelper
    {
        public bool ShowNew { get; set; } = true;
        public int? QueryId { get; set; }
        public bool Enabled { get; set; }
        public int SelectedCount { get; set; }
    }
}
