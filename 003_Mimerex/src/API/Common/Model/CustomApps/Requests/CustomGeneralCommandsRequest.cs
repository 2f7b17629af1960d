namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The general commands (not bound to an entity) offered to the person.
    /// </summary>
    public class CustomGeneralCommandsRequest
    {
        public int PersonId { get; set; }
    }
}
