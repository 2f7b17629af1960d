/*
 * Reads, inserts and deletes a set of integer ids, and reads a separate default set; Delete has
 * both a list overload and a parameterless one.
 */
using System.Collections.Generic;
using System.Web;
using Dapper;
using Mimerex.API.Common.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IComputerIdentificationRepository
    {
        IEnumerable<int> Get();

        IEnumerable<int> GetDefaultComputerComponents();

        void Insert(List<int> ids);

        void Delete(List<int> ids);

        void Delete();
    }
}
