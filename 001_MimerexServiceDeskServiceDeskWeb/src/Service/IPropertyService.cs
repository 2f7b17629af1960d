/*
 * Declares one lookup that returns a tblProperty for an integer property id.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IPropertyService
    {
        tblProperty GetById(int propertyId);
    }
}
