namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// How the outcome of a custom command is shown: as a message of that kind, or (RedirectPage)
    /// by going to its NavigateToUrl.
    /// </summary>
    public enum MessageType
    {
        None = 0,
        Information = 1,
        Warning = 2,
        Error = 3,
        RedirectPage = 4,
    }
}
