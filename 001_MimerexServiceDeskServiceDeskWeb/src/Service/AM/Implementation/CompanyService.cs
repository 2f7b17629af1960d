/*
 * Thin pass-through over a CompanyRepository created with the service: GetById returns one
 * company, and SuggestCompany returns the repository's suggestions for a sample, with no checks or
 * caching added here.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class CompanyService : ICompanyService
    {
        public ICompanyRepository companyRepository = new CompanyRepository();
        public tblCompany GetById(int companyId)
        {
            return companyRepository.GetById(companyId);
        }

        public IEnumerable<dynamic> SuggestCompany(string sample)
        {
            return companyRepository.SuggestCompany(sample);
        }
    }
}
