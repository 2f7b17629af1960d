/*
 * Pairs an object id with a list of tHdSection records for a new ticket form; it only holds data.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class NewTicketObjectsViewModel
    {
        public int ObjectId { get; set; }

        public List<tHdSection> SectionList { get; set; }
    }
}
