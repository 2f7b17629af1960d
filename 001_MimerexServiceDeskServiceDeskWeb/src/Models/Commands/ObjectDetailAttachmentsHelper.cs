/*
 * Sets up command state for an object's attachments view: one object, its class, no selection and
 * no context-menu commands, plus the object and document-folder change permissions passed in by
 * the caller.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailAttachmentsHelper : ObjectDetailHelper
    {
        public ObjectDetailAttachmentsHelper() { }

        public ObjectDetailAttachmentsHelper(int objectId, int? classId, bool isOnNewPage, bool hasObjectChangePermission, bool hasAnyDocumentFolderChangePermission)
        {
            ObjectIds = new List<int> { objectId };
            ParentObjectId = null;
            CopiedObjectId = 0;
            // A missing class id is stored as 0, so the list still holds one entry.
            ClassIds = new List<int> { classId ?? 0 };
            ShowCommandsInContextMenu = false;
            IsOnNewPage = isOnNewPage;
            CommandsForDetail = false;
            AnySelection = false;
            HasObjectChangePermission = hasObjectChangePermission;
            HasAnyDocumentFolderChangePermission = hasAnyDocumentFolderChangePermission;
        }

        public bool AnySelection { get; set; }
        public bool HasObjectChangePermission { get; set; }
        public bool HasAnyDocumentFolderChangePermission { get; set; }
    }
}
