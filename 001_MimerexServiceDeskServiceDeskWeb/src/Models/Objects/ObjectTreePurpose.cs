/*
 * Seven tree purposes numbered implicitly from 0, so Move is the default.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public enum ObjectTreePurpose
    {
        Move,
        Security,
        New,
        Links,
        Default,
        Request,
        Templates
    }
}
