/*
 * Holds how a command's icon is given: as an image URL, as a Fabric icon name, or as an icon class
 * string. The constants list the Fabric icon names in use, so callers can write new
 * CommandIcon(CommandIcon.Save) rather than a bare string.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CommandIcon
    {
        public string IconUrl { get; set; }
        public string FabricIconName { get; set; }
        public string IconClass { get; set; }

        /// <summary>
        /// IconClass defaults to an empty string rather than null, and the other two constructors
        /// chain here, so every CommandIcon has IconClass "" unless a caller passes a value.
        /// </summary>
        public CommandIcon(string iconUrl, string fabricIconName = null, string iconClass = "")
        {
            IconUrl = iconUrl;
            FabricIconName = fabricIconName;
            IconClass = iconClass;
        }

        /// <summary>
        /// An icon given by its Fabric icon name only (the constants below name the ones in use).
        /// </summary>
        public CommandIcon(string IconName) : this(null, IconName)
        {
        }

        /// <summary>
        /// No icon.
        /// </summary>
        public CommandIcon() : this(null, null)
        {
        }

        /// <summary>
        /// Each constant's value is its own name. For a single string argument, C# overload
        /// resolution picks the one-parameter constructor over this three-parameter one. So new
        /// CommandIcon(Accept) yields IconUrl null, FabricIconName "Accept" and IconClass "".
        /// </summary>
        public const string Accept = "Accept";
        public const string AddLink = "AddLink";
        public const string AddTo = "AddTo";
        public const string Attach = "Attach";
        public const string Blocked = "Blocked";
        public const string ChartTemplate = "ChartTemplate";
        public const string CheckMark = "CheckMark";
        public const string CirclePlus = "CirclePlus";
        public const string CodeEdit = "CodeEdit";
        public const string Completed = "Completed";
        public const string ContextMenu = "ContextMenu";
        public const string Delete = "Delete";
        public const string Edit = "Edit";
        public const string Export = "Export";
        public const string Import = "Import";
        public const string IntersectShape = "IntersectShape";
        public const string Link = "Link";
        public const string Save = "Save";
        public const string UserRemove = "UserRemove";
        public const string View = "View";
        public const string VisioDiagram = "VisioDiagram";
    }
}
