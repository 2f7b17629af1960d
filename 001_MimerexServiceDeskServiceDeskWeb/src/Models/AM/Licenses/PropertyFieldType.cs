/*
 * Numbers seven license property fields from 0, so a default value means ActivationKey.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses
{
    public enum PropertyFieldType
    {
        ActivationKey = 0,
        CostCentre = 1,
        InventoryNum = 2,
        ProductName = 3,
        Version = 4,
        Edition = 5,
        Platform = 6
    }
}
