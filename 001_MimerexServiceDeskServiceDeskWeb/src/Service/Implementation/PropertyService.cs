/*
 * Loads a property by id and rejects ids of zero or below with ArgumentOutOfRangeException before
 * the repository is asked; whatever the repository returns, null included, is passed back
 * unchanged.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public class PropertyService : IPropertyService
    {
        public IPropertyRepository propertyRepository = new PropertyRepository();

        public tblProperty GetById(int propertyId)
        {
            if (propertyId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter propertyId must be greater than 0");
            }
            return propertyRepository.GetById(propertyId);
        }
    }
}
