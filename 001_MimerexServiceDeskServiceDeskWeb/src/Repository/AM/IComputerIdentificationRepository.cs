/*
 * Reads, inserts and deletes lists of int ids, and also reads default computer component ids and
 * has a parameterless Delete overload.
 */
using System.Collections.Generic;
using API = Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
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
