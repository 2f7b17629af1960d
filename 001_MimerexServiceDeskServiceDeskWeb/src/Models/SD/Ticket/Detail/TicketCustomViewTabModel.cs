/*
 * Builds a ticket detail tab for a custom view by copying the view's URL and pointing the tab at
 * the _CustomView partial.
 */
using System.Web;
using Mimerex.API.Common.Model.CustomApps;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    public class TicketCustomViewTabModel : TicketDetailBaseTabModel
    {
        public string Url
        {
            get;
            set;
        }

        /// <summary>
        /// customView must not be null, since its Url is read directly.
        /// </summary>
        public TicketCustomViewTabModel(CustomViewDesc customView)
        {
            Url = customView.Url;
            Path = "~/Views/Ticket/Detail/_CustomView.cshtml";
        }

    }
}
