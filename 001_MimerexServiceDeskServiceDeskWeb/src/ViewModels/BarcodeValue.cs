using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    /// <summary>
    /// Source types defining locatable input fields for barcode lookup
    /// </summary>
    public enum BarcodeValue { InventoryNumber = 1, SerialNumber, AssetNumber }
}
