/*
 * Persistence contract for App records: get by id, create, update and delete, a name-uniqueness
 * check whose id may be null, and a name-to-id lookup that can return null.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IAppRepository
    {
        App GetById(int id);

        void Create(App appModel);

        void Update(App appModel);

        void Delete(App appModel);

        bool IsNameAlreadyUsed(int? id, string name);

        int? GetIdByName(string name);
    }
}
