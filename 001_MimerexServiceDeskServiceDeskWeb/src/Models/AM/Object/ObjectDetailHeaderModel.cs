using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Login;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	/// <summary>
	/// Header data: breadcrumb, icon, default template for admins, and health when both modules are
	/// active.
	/// </summary>
	public class ObjectDetailHeaderModel : DetailBaseHeaderInfoModel
	{
		private IObjectService objectService = new ObjectService();

		public int ObjectId
		{
			get;
			set;
		}

		public string ObjectClass
		{
			get;
			set;
		}

		public int? IconId
		{
			get;
			set;
		}

		public bool IsUser
		{
			get;
			set;
		}

		public int DefaultTemplateId
		{
			get;
			set;
		}

		public List<ObjectDetailsModel.ObjectNavigation> Navigation
		{
			get;
			set;
		}

		public ObjectHealthViewModel Health
		{
			get;
			set;
		}

		public ObjectDetailHeaderModel(int id)
		{
			Node node = this.objectService.GetById(id);
			this.ObjectId = id;
			base.Path = "~/Views/AM/Object/Detail/_Header.cshtml";
			base.Name = node.txtName;
			this.ObjectClass = node.LocalizedClassName;
			this.IconId = node.lintIconId;
			// Class id 7 is treated as a user object.
			this.IsUser = (node.lintClassId == 7);
			this.Navigation = this.objectService.GetBreadCrumbNavigation(id, PersonPrincipal.CurrentPersonId, true);
			int? lintClassId = node.lintClassId;
			// The default template is loaded only for AM admins, admins and settings managers;
			// others keep 0.
			if (lintClassId.HasValue && (PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager()))
			{
				int? lintClassId2 = node.lintClassId;
				this.DefaultTemplateId = ObjectType.GetDefaultTemplateId(lintClassId2.Value).GetValueOrDefault();
			}
			if (ActivationHelper.IsConfigurationManagementActivated && ActivationHelper.IsSdActivated)
			{
				IObjectHealthService objectHealthService = new ObjectHealthService();
				ObjectHealthModel objectHealth = objectHealthService.GetObjectHealth(id, PersonPrincipal.CurrentPerson.LocaleId());
				if (objectHealth != null)
				{
					int? healthId = objectHealth.HealthId;
					if (healthId.HasValue)
					{
						healthId = objectHealth.HealthId;
						// Health is shown only when the service returns a health id.
						this.Health = new ObjectHealthViewModel(healthId.Value, objectHealth.Description);
					}
				}
			}
			UrlHelper urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
			// An absolute URL with the current request scheme, so the link can be copied outside
			// the page.
			base.Url = urlHelper.Action("Index", "Object", new
			{
				Id = id
			}, HttpContext.Current.Request.Url.Scheme);
		}
	}
}
