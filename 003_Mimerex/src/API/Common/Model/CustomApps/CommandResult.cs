namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// The outcome of a custom command.
    /// </summary>
    public class CommandResult
    {
        public MessageType MessageType { get; set; }
        public string MessageText { get; set; }
        public string NavigateToUrl { get; set; }
    }
}
