/*
 * Values run from 1 to 3, so the default 0 names no purpose.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public enum ObjectsSelectionTablePurpose
    {
        Default = 1,
        Computers = 2,
        Users = 3
    }
}
