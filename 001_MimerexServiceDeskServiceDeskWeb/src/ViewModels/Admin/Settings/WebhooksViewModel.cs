/*
 * Holds the webhooks grid for the settings list page and creates it on construction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings
{
    public class WebhooksViewModel
    {
        public WebhooksViewModel()
        {
            Grid = new WebhooksGrid();
        }


        public WebhooksGrid Grid { get; set; }
    }
}
