/*
 * Base state shared by the object-detail helpers: the objects and classes in view, parent and
 * copied object ids, and flags for how and where commands appear.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailHelper
    {
        public List<int> ObjectIds { get; set; }
        public int? ParentObjectId { get; set; }
        public int? CopiedObjectId { get; set; }
        public List<int> ClassIds { get; set; }
        public bool ShowCommandsInContextMenu { get; set; }
        public bool IsDetailOpened { get; set; }
        public bool MultipleSelection { get; set; }
        public bool IsOnNewPage { get; set; }
        public bool CommandsForDetail { get; set; }
        public bool IsTemplate { get; set; }
        public bool TicketList { get; set; }
    }
}
