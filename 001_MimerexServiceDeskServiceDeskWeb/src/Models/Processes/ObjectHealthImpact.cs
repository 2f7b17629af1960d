/*
 * None is 1, not 0, so default(ObjectHealthImpact) has no name.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public enum ObjectHealthImpact
    {
        None = 1,
        Incident = 2,
        Change = 3
    }
}
