using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Mimerex.API.Common.Model.Database.Portal;
using DbModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM
{
    /// <summary>
    /// Empty view model with only a parameterless constructor; it carries no data.
    /// </summary>
    public class ProductViewModel
    {
        public ProductViewModel()
        {
        }
    }
}
