namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    public class ReceivedMessageRule
    {
    }
}
