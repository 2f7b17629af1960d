/*
 * Common is 0, so any column not set otherwise reads as Common.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor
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
