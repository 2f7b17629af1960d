namespace Mimerex.API.Common.Exceptions
{
    public class CustomAppsWebServiceNotAvailableException : System.Exception
    {
    }
}
