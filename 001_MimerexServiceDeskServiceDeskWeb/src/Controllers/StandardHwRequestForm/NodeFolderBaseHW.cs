/*
 * Describes one hardware catalog node: id and name, its children as dropdown items and property
 * data, and an image lookup.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardHwRequestForm
{
    public struct NodeFolderBaseHW
    {
        public int nodeId;
        public string nodeName;
        public List<SelectListItem> subNodesSelectList;
        public List<dynamic> subNodesProperties;
        public Dictionary<object, object> imageNodes;
    }
}
