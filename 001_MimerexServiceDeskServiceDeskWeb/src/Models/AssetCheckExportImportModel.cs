/*
 * Holds one row of an asset check as exchanged with Excel, and passes export and import straight
 * to a new AssetCheckService on each call. Export is an instance method that returns the workbook
 * as a MemoryStream. Import is static, reads a stream into the given asset pack and reports the
 * outcome as a bool.
 */
#region Using

using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Web;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckExportImportModel
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string InventoryNumber { get; set; }
        public string AssetNumber { get; set; }
        public string SerialNumber { get; set; }
        public string User { get; set; }
        public string UserEmployeeId { get; set; }
        public string Place { get; set; }
        public string Centre { get; set; }
        public string NoteForAdministrator { get; set; }
        public DateTime? Date { get; set; }
        public string Class { get; set; }
        public string ResponsibleUser { get; set; }
        public int ObjectId { get; set; }

        /// <summary>
        /// The row's own properties are not used here; the whole stream comes from the service for
        /// the given pack and barcode choice.
        /// </summary>
        public System.IO.MemoryStream ExportToExcel(int assetPackId, BarcodeValue barcode)
        {
            IAssetCheckService assetService = new AssetCheckService();
            return assetService.ExportAsset(assetPackId, barcode);
        }

        public static bool ImportFromExcel(System.IO.Stream file, int assetPackId)
        {
            IAssetCheckService assetService = new AssetCheckService();
            return assetService.ImportAsset(file, assetPackId);
        }
    }
}
