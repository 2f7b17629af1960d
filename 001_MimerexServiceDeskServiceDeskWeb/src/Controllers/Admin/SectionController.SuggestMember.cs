/*
 * Returns JSON suggestions of people or groups to add as section members. A "suggestion" request
 * searches by the typed query and maps each found item to a suggestion model. A "value" request
 * turns a delimited id list back into entries, looked up as persons or roles depending on the
 * person flag. Any other type is rejected as Bad Request.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
	public partial class SectionController : Infrastructure.Controller
	{
		[OverrideAuthorization]
		[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
		public JsonResult SuggestMember(SuggestQueryModel model, bool person, bool hostAllowed = true,
			bool suggestApprovers = false)
		{
			if (model.Type == "suggestion")
			{
				IEnumerable<dynamic> items = EditRightsModel.GetNewSectionMembersComboBoxItems(hostAllowed, model.Query, suggestApprovers);

				List<SuggestUserOrGroupModel> list = new List<SuggestUserOrGroupModel>();
				foreach (var item in items)
				{
					var displ2 = string.IsNullOrEmpty(item.DisplayLine2) ? string.Empty : item.DisplayLine2;
					// The portrait hash is passed only when Person equals 1, and the email falls
					// back to PersonEmail2 when PersonEmail is null or empty.
					list.Add(new SuggestUserOrGroupModel(item.Id, item.DisplayLine1, displ2, item.Person == 1 ? item.PersonPortraitHash : null, 
						!string.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail : item.PersonEmail2, string.Empty, item.Person == 1));
				}
				return Json(list);
			}
			else if (model.Type == "value")
			{
				List<SuggestUserOrGroupModel> list = new List<SuggestUserOrGroupModel>();

				if (!string.IsNullOrEmpty(model.Query))
				{
					// Only the first delimiter character splits, so with "," the query "3,7" gives
					// ids 3 and 7; int.Parse throws on non-numeric text.
					string[] ids = model.Query.Split(model.Delimiter[0]);

					if (person)
					{
						foreach (string item in ids)
						{
							var t = tPerson.SuggestOne(int.Parse(item));
							// Ids with no match are skipped, so the result can hold fewer entries
							// than ids sent.
							if (t != null)
								list.Add(new SuggestUserOrGroupModel(t.PersonId, t.DisplayLine1, string.IsNullOrEmpty(t.DisplayLine2) ? string.Empty : t.DisplayLine2, 
									t.PersonPortraitHash, !string.IsNullOrEmpty(t.PersonEmail) ? t.PersonEmail : t.PersonEmail2, string.Empty, person));
						}
					}
					else
					{
						foreach (string item in ids)
						{
							var t = tRole.SuggestOne(int.Parse(item));

							// Role entries get no portrait but carry the role's Description.
							if (t != null)
								list.Add(new SuggestUserOrGroupModel(t.Id, t.DisplayLine1, string.IsNullOrEmpty(t.DisplayLine2) ? string.Empty : t.DisplayLine2, null, 
									!string.IsNullOrEmpty(t.PersonEmail) ? t.PersonEmail : t.PersonEmail2, t.Description, person));
						}
					}
				}

				return Json(list);
			}
			else
				throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
		}
	}
}
