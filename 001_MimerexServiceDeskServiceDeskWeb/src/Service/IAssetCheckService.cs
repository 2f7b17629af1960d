/*
 * Declares the asset check exchange for an asset pack id. ExportAsset writes to a MemoryStream
 * using a chosen BarcodeValue. ImportAsset reads any Stream back and reports the outcome as a
 * bool. A localized list of AssetCheckReasonModel items is also offered.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AssetCheck;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Castle.Core.Internal;
using Dapper;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Collections.Generic;
using System.IO;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IAssetCheckService
    {
        MemoryStream ExportAsset(int assetPackId, BarcodeValue barcode);
        bool ImportAsset(Stream file, int assetPackId);
        IEnumerable<AssetCheckReasonModel> GetLocalizedReasonList();
    }
}
