/*
 * Sets up command state for an object's child-objects view, starting with an empty selection and
 * with commands shown in the context menu.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailChildObjectsHelper : ObjectDetailHelper
    {
        public ObjectDetailChildObjectsHelper() { }

        public ObjectDetailChildObjectsHelper(int objectId, int? classId, bool isOnNewPage, bool isTable)
        {
            ObjectIds = new List<int> { objectId };
            ParentObjectId = null;
            CopiedObjectId = 0;
            ClassIds = new List<int> { classId ?? 0 };
            ShowCommandsInContextMenu = true;
            IsOnNewPage = isOnNewPage;
            // The selection lists start empty rather than null, so readers can count them without
            // a null check.
            SelectedObjectIds = new List<int> { };
            SelectedClassIds = new List<int> { };
            SelectedCount = 0;
            ObjectName = string.Empty;
            // IsTree is the inverse of isTable: a table view gives false and any other view gives
            // true.
            IsTree = !isTable;
            CommandsForDetail = false;
        }

        public List<int> SelectedObjectIds { get; set; }
        public List<int> SelectedClassIds { get; set; }
        public int SelectedCount { get; set; }
        public string ObjectName { get; set; }
        public bool IsTree { get; set; }
    }
}
