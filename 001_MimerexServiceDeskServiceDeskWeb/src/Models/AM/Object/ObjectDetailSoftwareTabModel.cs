/*
 * Model for the software tab. It sets the software partial view and builds the software grid for
 * the id it is given, which the content model passes as the computer id. Permissions decides
 * whether the tab is listed and whether it is built.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailSoftwareTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "software";

		public ObjectSoftwareGrid Grid
		{
			get;
			set;
		}

		public ObjectDetailSoftwareTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_Software.cshtml";
			this.Grid = new ObjectSoftwareGrid(objectId);
		}

		/// <summary>
		/// This is evaluated again on every access against the current principal. The five role
		/// flags are combined into one value for a single HaveGlobalRoles call.
		/// </summary>
		public static bool Permissions => PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Models.Database.tPerson.GlobalRoles.SoftwareManager | Models.Database.tPerson.GlobalRoles.AssetAdministrators | Models.Database.tPerson.GlobalRoles.SoftwareLicenseManagers | Models.Database.tPerson.GlobalRoles.AssetManagers | Models.Database.tPerson.GlobalRoles.HwAndSwDetectionsManagers, false);
    }
}
