namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandIcon
    {
        public string IconUrl { get; set; }
        public string FabricIconName { get; set; }
        public string IconClass { get; set; }

        /// <summary>
        /// Defaults leave FabricIconName null but IconClass empty.
        /// </summary>
        public CommandIcon(string iconUrl, string fabricIconName = null, string iconClass = "")
        {
            IconUrl = iconUrl;
            FabricIconName = fabricIconName;
            IconClass = iconClass;
        }
    }
}
