namespace Mimerex.API.Common.Exceptions
{
    public class MissingPermissionException : System.Exception
    {
    }
}
