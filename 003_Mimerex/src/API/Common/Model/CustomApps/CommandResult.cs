namespace Mimerex.API.Common.Model.CustomApps
{
    public class CommandResult
    {
    }
}
