namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The commands that custom applications offer for the entity to the person.
    /// </summary>
    public class GetCustomEntityCommandRequest
    {
        public Entity Entity { get; set; }
        public int EntityId { get; set; }
        public int PersonId { get; set; }
    }
}
