/*
 * Carries the context for editing one property value across a list of objects, with parent, page
 * and template flags.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class EditPropertyValueHelper
    {
        public int PropertyId { get; set; }
        public List<int> ObjectId { get; set; }
        public bool CanModify { get; set; }
        public int? ParentObjectId { get; set; }
        public bool IsOnNewPage { get; set; }
        public bool IsTemplate { get; set; }
    }
}
