/*
 * Builds an object tree for a requester or device and returns the _NodesTree partial view. After
 * NodesTreeModel creates the nodes, each node's icon value is used as the id of the Object
 * controller's Icon action and replaced by that URL. The URL carries CacheParams.ObjectIcons as
 * its version, so a new icon version changes the URL.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	[AccessAuthorize]
	public class ObjectsTreeController : Infrastructure.Controller
	{
		public ObjectsTreeController() : base(SiteIds.Node, AppIds.Admin)
		{
		}


		public ActionResult Index(
			int? requesterId,
			int? currentDeviceId,
			ObjectTreePurpose objectsTreePurpose,
			string inputTargetId = "")
		{
			var virtualTreeModel = new NodesTreeModel(
				requesterId,
				currentDeviceId,
				inputTargetId, objectsTreePurpose);

			foreach (var node in virtualTreeModel.nodes)
				node.icon = Url.DefaultAction("Icon", "Object", new { id = node.icon, version = Infrastructure.CacheParams.ObjectIcons.Value });

			return PartialView("_NodesTree", virtualTreeModel);
		}
	}
}
