namespace Mimerex.API.Common.Model.CustomApps
{
    public class CustomViewDesc
    {
    }
}
