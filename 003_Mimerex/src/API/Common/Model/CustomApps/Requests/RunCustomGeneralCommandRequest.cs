namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// Runs a general command for the person.
    /// </summary>
    public class RunCustomGeneralCommandRequest
    {
        public int CommandId { get; set; }
        public int PersonId { get; set; }
    }
}
