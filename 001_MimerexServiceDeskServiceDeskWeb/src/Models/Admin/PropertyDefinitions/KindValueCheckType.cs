/*
 * Three value-check modes, with Optional as the zero default.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public enum KindValueCheckType
    {
        Optional = 0,
        AllRequired = 1,
        SomeRequired = 2
    }
}
