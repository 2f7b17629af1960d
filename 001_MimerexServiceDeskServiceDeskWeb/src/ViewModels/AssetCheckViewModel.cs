using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Configuration;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    /// <summary>
    /// Settings for checking the assets of one asset pack.
    /// </summary>
    public class AssetCheckViewModel
    {
        public AssetCheckViewModel()
        {
        }

        public AssetCheckViewModel(int assetPackId)
        {
            AssetPackId = assetPackId;
            // A new check reads barcodes as inventory numbers unless the user picks another
            // barcode value.
            BarcodeValue = BarcodeValue.InventoryNumber;
        }

        public int AssetPackId { get; set; }

        public BarcodeValue BarcodeValue { get; set; }
    }
}
