/*
 * Model for the properties tab. After the base constructor loads the object info, it sets the
 * properties partial view and builds the property grid for the object. Its tab name matches the
 * "property" key used by the tab list and by the content switch.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailPropertiesTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "property";

		public PropertiesGrid Grid
		{
			get;
			set;
		}

		public ObjectDetailPropertiesTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_Properties.cshtml";
			this.Grid = new PropertiesGrid(objectId);
		}
	}
}
