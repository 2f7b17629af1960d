/*
 * Holds an object id and a ticket id; the object-id constructor leaves TicketId at 0 until it is
 * set.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using HtmlAgilityPack;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class RelatedTicketsViewModel
    {
        /// <summary>
        /// The parameterless constructor lets the MVC model binder create the instance.
        /// </summary>
        public RelatedTicketsViewModel(){}
        public RelatedTicketsViewModel(int objectId)
        {
            ObjectId = objectId;
        }

        public int TicketId { get; set; }

        public int ObjectId { get; set; }
    }
}
