namespace Mimerex.API.Internal
{
    public static class UserToken
    {
    }
}
