namespace Mimerex.API.Utils
{
    public static class SqlHelpers
    {
    }
}
