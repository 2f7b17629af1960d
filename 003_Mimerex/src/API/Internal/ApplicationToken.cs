namespace Mimerex.API.Internal
{
    public static class ApplicationToken
    {
    }
}
