/*
 * Holds an optional webhook id, its enabled flag and a selection count.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class WebhooksHelper
    {
        public int? WebhookId { get; set; }
        public bool Enabled { get; set; }
        public int SelectedCount { get; set; }
    }
}
