/*
 * Fetches one tblProperty row by its key through Dapper.Contrib's Get, using the current
 * connection scope's transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Utils.Property;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class PropertyRepository : IPropertyRepository
    {
        public tblProperty GetById(int propertyId)
        {
            using (var connection = ConnectionScope.Get())
            {
                // Returns null when no row has that key.
                return connection.Connection.Get<tblProperty>(propertyId, connection.Transaction);
            }
        }
    }
}
