/*
 * Special column roles; Common is zero and is therefore the default value.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public enum SpecificColumnType
    {
        Common = 0,
        RequestName = 1,
        Objects = 2,
        SLA = 3,
        RequestedFor = 4
    }
}
