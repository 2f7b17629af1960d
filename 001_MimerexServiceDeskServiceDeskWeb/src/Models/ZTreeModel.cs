/*
 * Describes one node of a tree, with its own id, an optional parent id and a recursive children
 * list. The properties after children carry per-node display and check state such as level, open,
 * hover and check flags.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ZTreeModel
    {
        public int id { get; set; }
        /// <summary>
        /// Nullable, so a node can have no parent id.
        /// </summary>
        public int? pId { get; set; }
        public bool hasChildren { get; set; }
        public string name { get; set; }
        public int order { get; set; }
        public List<ZTreeModel> children { get; set; }

        public int level { get; set; }
        public string tId { get; set; }
        public string parentTId { get; set; }
        public bool open { get; set; }
        public bool zAsync { get; set; }
        public bool isFirstNode { get; set; }
        public bool isLastNode { get; set; }
        public bool isAjaxing { get; set; }
        public bool nocheck { get; set; }
        public bool chkDisabled { get; set; }
        public bool halfCheck { get; set; }
        public int check_Child_State { get; set; }
        public bool check_Focus { get; set; }
        public bool isHover { get; set; }
        public bool editNameFlag { get; set; }
    }
}
