/*
 * Holds three settings strings for the hardware request form: catalog path, categories and
 * currency.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardHwRequestForm
{
    public struct HwFormConfig
    {
        public string RequestForHwCatalogPath;
        public string RequestForHwCategories;
        public string RequestForHwCurrency;
    }
}
