/*
 * Declares App create, read, update and delete, plus name lookups. The nullable id lets
 * IsNameAlreadyUsed be called without an app id.
 */
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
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
