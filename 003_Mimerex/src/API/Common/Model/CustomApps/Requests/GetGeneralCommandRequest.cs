namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The description of a general command.
    /// </summary>
    public class GetGeneralCommandRequest
    {
        public int CommandId { get; set; }
    }
}
