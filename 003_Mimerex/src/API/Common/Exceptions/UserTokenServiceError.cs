namespace Mimerex.API.Common.Exceptions
{
    public class UserTokenServiceError : System.Exception
    {
    }
}
