/*
 * Column categories for sections; None is zero and so is the enum default.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public enum ColumnType
    {
        None = 0,
        System = 1,
        Mandatory = 2,
        Common = 3,
        OnlyFormColumn = 4
    }
}
