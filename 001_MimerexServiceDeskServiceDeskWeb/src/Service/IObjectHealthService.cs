/*
 * Declares object health reads: every TicketTypeNodeHealthImpact, and an ObjectHealthModel for one
 * object. The caller supplies the locale id for the object read, rather than it being taken from
 * elsewhere.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ObjectHealth;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AssetsManagement.ResourceSheet;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Castle.Components.DictionaryAdapter;
using Dapper;
using System.Collections.Generic;
using System.ServiceModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IObjectHealthService
    {
        IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts();
        ObjectHealthModel GetObjectHealth(int objectId, int localeId);
    }
}
