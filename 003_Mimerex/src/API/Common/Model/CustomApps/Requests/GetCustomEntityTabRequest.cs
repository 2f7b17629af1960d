namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The tabs that custom applications add to the detail of the entity for the person.
    /// </summary>
    public class GetCustomEntityTabRequest
    {
        public Entity Entity { get; set; }
        public int EntityId { get; set; }
        public int PersonId { get; set; }
    }
}
