/*
 * Declares icon handling. Icons are read by id, by ids, by system uid or by name, with an optional
 * showBMP flag. Several icons can be downloaded as bytes, and create-or-update returns an id. It
 * also deletes icons, edits icon bytes after conversion, and returns cancellable asynchronous
 * suggestions.
 */
using Mimerex.API.Common.Model.Database;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IIconService
    {
        tblIcon GetById(int iconId, bool showBMP = false);

        IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds, bool showBMP=false);

        tblIcon GetSystemByUid(int iconUid);

        tblIcon GetByName(string name);

        byte[] Download(IEnumerable<int> ids);

        int CreateOrUpdate(tblIcon icon);

        void Delete(IEnumerable<int> iconsIds);

        byte[] EditIconAfterConversion(byte[] icon);

        Task<IEnumerable<SuggestIconModel>> SuggestIconAsync(string query, CancellationToken token);
    }
}
