namespace Mimerex.API.Common
{
    public static class Webhook
    {
    }
}
