/*
 * Declares company suggestions from a text sample and a tblCompany lookup by id.
 */
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface ICompanyService
    {
        IEnumerable<dynamic> SuggestCompany(string sample);

        tblCompany GetById(int companyID);
    }
}
