/*
 * Icon storage contract: read by id, by a list of ids, by name or by system uid, create and update
 * single icons, and delete several by id in one call.
 */
using Mimerex.API.Common.Model.Database;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IIconRepository
    {
        tblIcon GetById(int iconId);

        IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds);

        tblIcon GetSystemByUid(int iconUid);

        void Delete(IEnumerable<int> iconsIds);

        tblIcon GetByName(string name);

        void Create(tblIcon icon);

        void Update(tblIcon icon);
    }
}
