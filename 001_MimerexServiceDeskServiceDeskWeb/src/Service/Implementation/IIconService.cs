/*
 * Declares icon management over tblIcon. Icons can be fetched by one id, by several ids, by system
 * uid or by name. Several icons can be downloaded as one byte array. It also offers
 * create-or-update, bulk delete by ids, and an edit step that takes a byte array and returns one.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Drawing.Imaging;
using Dapper;
using System.Security.Cryptography;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Enums.AjaxEnums;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public interface IIconService
    {
        /// <summary>
        /// showBMP defaults to false here and in GetByIds, so a caller must pass true to change it.
        /// </summary>
        tblIcon GetById(int iconId, bool showBMP = false);
        IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds, bool showBMP = false);
        tblIcon GetSystemByUid(int iconUid);
        tblIcon GetByName(string name);
        byte[] Download(IEnumerable<int> ids);
        void CreateOrUpdate(tblIcon icon);
        void Delete(IEnumerable<int> iconsIds);
        byte[] EditIconAfterConversion(byte[] icon);
    }
}
