namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class EmailModel
    {
    }
}
