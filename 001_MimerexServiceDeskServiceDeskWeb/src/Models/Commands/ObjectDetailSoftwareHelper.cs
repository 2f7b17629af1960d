/*
 * Sets up command state for an object's software view: one object and its class, no context-menu
 * commands, and license actions where only assigning starts enabled, while moving, unassigning and
 * removing an installation start disabled.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailSoftwareHelper : ObjectDetailHelper
    {
        public ObjectDetailSoftwareHelper() { }
        public ObjectDetailSoftwareHelper(int objectId, int? classId, bool isOnNewPage)
        {
            ObjectIds = new List<int> { objectId };
            ParentObjectId = null;
            CopiedObjectId = 0;
            // A null class id is kept as 0, so ClassIds has one element.
            ClassIds = new List<int> { classId ?? 0 };
            ShowCommandsInContextMenu = false;
            IsOnNewPage = isOnNewPage;
            CommandsForDetail = false;
            AssignLicense = true;
            MoveLicense = false;
            UnassignLicense = false;
            RemoveInstallation = false;
        }
        public bool AssignLicense { get; set; }
        public bool MoveLicense { get; set; }
        public bool UnassignLicense { get; set; }
        public bool RemoveInstallation { get; set; }
    }
}
