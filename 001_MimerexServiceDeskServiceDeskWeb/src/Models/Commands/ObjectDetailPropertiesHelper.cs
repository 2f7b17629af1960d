/*
 * Sets up command state for an object's properties view. Unlike the other detail helpers, it marks
 * the detail as opened and disallows multiple selection, and it starts with no property chosen and
 * modification turned off.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailPropertiesHelper : ObjectDetailHelper
    {
        public ObjectDetailPropertiesHelper() : base() { }

        public ObjectDetailPropertiesHelper(int objectId, int? classId, bool isOnNewPage, bool isTemplate = false)
        {
            ObjectIds = new List<int> { objectId };
            ClassIds = new List<int> { classId ?? 0 };
            PropertyId = 0;
            ParentObjectId = null;
            CanModify = false;
            CopiedObjectId = 0;
            ShowCommandsInContextMenu = false;
            IsOnNewPage = isOnNewPage;
            IsDetailOpened = true;
            MultipleSelection = false;
            CommandsForDetail = false;
            // IsTemplate stays false when the caller omits it.
            IsTemplate = isTemplate;
        }

        public int PropertyId { get; set; }
        public bool CanModify { get; set; }
    }
}
