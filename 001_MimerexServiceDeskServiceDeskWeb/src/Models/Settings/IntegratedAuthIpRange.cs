namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class IntegratedAuthIpRange
    {
    }
}
