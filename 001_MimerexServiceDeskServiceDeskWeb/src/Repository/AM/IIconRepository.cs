/*
 * Declares icon data access on tblIcon: lookups by id, by several ids, by system uid and by name.
 * It also covers create with an int result, update, bulk delete, and an asynchronous suggestion
 * search that takes a CancellationToken.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IIconRepository
    {
        tblIcon GetById(int iconId);
        IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds);
        tblIcon GetSystemByUid(int iconUid);
        void Delete(IEnumerable<int> iconsIds);
        tblIcon GetByName(string name);
        int Create(tblIcon icon);
        void Update(tblIcon icon);
        Task<IEnumerable<SuggestIconModel>> SuggestIconAsync(string query, CancellationToken cancellationToken);
    }
}
