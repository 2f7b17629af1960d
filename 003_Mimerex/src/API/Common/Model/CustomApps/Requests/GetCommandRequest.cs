namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The description of a ticket command.
    /// </summary>
    public class GetCommandRequest
    {
        public int CommandId { get; set; }
    }
}
