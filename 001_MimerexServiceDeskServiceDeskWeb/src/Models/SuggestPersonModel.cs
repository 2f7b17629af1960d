namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SuggestPersonModel
    {
    }
}
