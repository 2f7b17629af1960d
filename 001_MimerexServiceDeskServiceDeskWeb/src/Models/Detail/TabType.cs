/*
 * Numbers the tab kinds from 1 to 3, so the default value 0 names none of them.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail
{
    public enum TabType
    {
        Common = 1,
        Divider = 2,
        Function = 3
    }
}
