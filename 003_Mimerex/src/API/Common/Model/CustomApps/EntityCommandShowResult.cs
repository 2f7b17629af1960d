namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// A command that a custom application adds to the command lists of an entity.
    /// </summary>
    public class EntityCommandShowResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public int Position { get; set; }
        public Entity Entity { get; set; }

        /// <summary>
        /// A ticket command of the service (numbered like the general commands).
        /// </summary>
        public static EntityCommandShowResult CommandDescToShowResult(CommandDesc command)
        {
            return new EntityCommandShowResult
            {
                Id = command.id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = command.name,
                Icon = command.icon,
                Position = command.position,
                Entity = Entity.Ticket
            };
        }
    }
}
