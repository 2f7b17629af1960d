namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// Runs an entity command (by the id it was offered with) for the person.
    /// </summary>
    public class RunCustomEntityCommandRequest
    {
        public int EntityId { get; set; }
        public string CommandId { get; set; }
        public int PersonId { get; set; }
    }
}
