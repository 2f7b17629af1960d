/*
 * Sets up command state for an object's related-tickets view, starting with no ticket chosen and a
 * ticket count of 0.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ObjectDetailRelatedTicketsHelper : ObjectDetailHelper
    {
        public ObjectDetailRelatedTicketsHelper() { }

        public ObjectDetailRelatedTicketsHelper(int objectId, int? classId, bool isOnNewPage)
        {
            ObjectIds = new List<int> { objectId };
            ParentObjectId = null;
            CopiedObjectId = 0;
            // A null class id is stored as 0, so ClassIds still has one element.
            ClassIds = new List<int> { classId ?? 0 };
            ShowCommandsInContextMenu = false;
            IsOnNewPage = isOnNewPage;
            TicketsCount = 0;
            TicketId = 0;
            CommandsForDetail = false;
        }

        public int TicketsCount { get; set; }
        public int TicketId { get; set; }
    }
}
