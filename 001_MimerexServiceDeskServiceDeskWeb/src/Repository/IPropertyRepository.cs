/*
 * Loads one property record by its id.
 */
using Mimerex.API.Common.Model.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IPropertyRepository
    {
        tblProperty GetById(int propertyId);
    }
}
