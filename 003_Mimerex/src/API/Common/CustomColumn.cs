namespace Mimerex.API.Common
{
    public static class CustomColumn
    {
    }
}
