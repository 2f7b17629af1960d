/*
 * Holds one part of the person controller, which takes a database repository from its caller and
 * passes fixed site and application identifiers to the base constructor.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using AutoMapper;
using System.Web.Mvc;
using System.Web;

using System.Transactions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        /// <summary>
        /// Set once in the constructor and visible to every part of this partial class.
        /// </summary>
        private readonly IDbRepository dbRepository;
        
        public PersonController(IDbRepository dbRepository)
            : base(SiteIds.TeamManagement, AppIds.SD)
        {
            this.dbRepository = dbRepository;
        }
    }
}
