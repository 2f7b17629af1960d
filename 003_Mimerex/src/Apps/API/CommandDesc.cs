namespace Mimerex.Apps.API
{
    /// <summary>
    /// A command that a script offers (ICommand, IGeneralCommand): its unique id, name, position
    /// among the commands and Fabric icon.
    /// </summary>
    public class CommandDesc
    {
        public int id { get; set; }
        public string Name { get; set; }
        public int Position { get; set; }
        public string Icon { get; set; }

        public CommandDesc()
        {
        }

        public CommandDesc(int id, string name, int position, string icon)
        {
            this.id = id;
            Name = name;
            Position = position;
            Icon = icon;
        }
    }
}
