/*
 * Numbers the detail kinds from 1 to 6, so the default value 0 matches no member.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail
{
    public enum DetailType
    {
        Ticket = 1,
        Object = 2,
        Person = 3,
        Document = 4,
        SoftwareLicense = 5,
        Product = 6
    }
}
