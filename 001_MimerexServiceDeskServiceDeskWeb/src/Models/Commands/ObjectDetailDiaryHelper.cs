/*
 * Sets up command state for an object's diary view, with no attachments, no context-menu commands
 * and an optional type string.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailDiaryHelper : ObjectDetailHelper
    {
        public ObjectDetailDiaryHelper() { }

        public ObjectDetailDiaryHelper(int objectId, int? classId, bool isOnNewPage, string type = "")
        {
            ObjectIds = new List<int> { objectId };
            ParentObjectId = null;
            CopiedObjectId = 0;
            ClassIds = new List<int> { classId ?? 0 };
            ShowCommandsInContextMenu = false;
            IsOnNewPage = isOnNewPage;
            HasAttachments = false;
            CommandsForDetail = false;
            // Type is kept as given; an omitted argument leaves an empty string, not null.
            Type = type;
        }
        public bool HasAttachments { get; set; }
        public string Type { get; set; }
    }
}
