/*
 * Model for the child objects tab. It points the detail view at the child objects partial and
 * builds the ChildObjectsGrid for the given object id, after the base constructor has loaded the
 * object info.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailChildObjectsTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "childObjects";

		public ChildObjectsGrid Grid
		{
			get;
			set;
		}

		public ObjectDetailChildObjectsTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_ChildObjects.cshtml";
			this.Grid = new ChildObjectsGrid(objectId);
		}
	}
}
