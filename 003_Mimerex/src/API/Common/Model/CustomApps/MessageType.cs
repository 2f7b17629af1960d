namespace Mimerex.API.Common.Model.CustomApps
{
    public enum MessageType
    {
    }
}
