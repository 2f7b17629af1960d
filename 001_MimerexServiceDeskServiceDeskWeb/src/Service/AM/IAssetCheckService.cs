/*
 * Declares export of an asset pack to a MemoryStream using a barcode value, import of a stream
 * into a pack that reports the outcome as a bool, and localized check reasons.
 */
using System.Collections.Generic;
using System.IO;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IAssetCheckService
    {
        MemoryStream ExportAsset(int assetPackId, BarcodeValue barcode);

        bool ImportAsset(Stream file, int assetPackId);
        
        IEnumerable<AssetCheckReason> GetLocalizedReasonList(int localeId);
    }
}
