namespace Mimerex.API.Common.Model.Database
{
    public class Webhook
    {
    }
}
