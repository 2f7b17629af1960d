namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    public class GetGeneralCommandRequest
    {
    }
}
