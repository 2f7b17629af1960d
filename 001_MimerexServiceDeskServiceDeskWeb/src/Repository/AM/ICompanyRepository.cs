/*
 * Suggests companies by a text sample as dynamic rows and loads one tblCompany by id.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface ICompanyRepository
    {
        IEnumerable<dynamic> SuggestCompany(string sample);
        tblCompany GetById(int companyId);
    }
}
