/*
 * Serves a member-picker box as JSON, in one of two modes chosen by the query type. In
 * "suggestion" mode it searches candidate users and groups by the typed text. In "value" mode it
 * turns a delimited list of ids back into display entries, reading them as persons or as groups
 * according to the person flag. Both modes build SuggestUserOrGroupModel lists.
 */
using Mimerex.Context;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using AutoMapper;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class SectionController : Controller
    {
        /// <summary>
        /// OverrideAuthorization sets aside authorization filters from the controller and global
        /// levels, so only the AccessAuthorize check below decides access.
        /// </summary>
        [System.Web.Mvc.OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public System.Web.Mvc.JsonResult SuggestMember(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SuggestQueryModel model, bool person, bool hostAllowed = true, bool suggestApprovers = false)
        {
            if (model.Type == "suggestion")
            {
                var suggestItems = EditRightsModel.GetNewSectionMembersComboBoxItems(hostAllowed, model.Query, suggestApprovers);
                var result = new List<SuggestUserOrGroupModel>();

                // Items are dynamic, so member names are bound at run time; the e-mail falls back
                // to PersonEmail2 when PersonEmail is empty, and only persons (Person == 1) carry
                // a portrait hash.
                foreach (dynamic item in suggestItems)
                {
                    result.Add(new SuggestUserOrGroupModel(
                        item.Id,
                        item.DisplayLine1,
                        string.IsNullOrEmpty(item.DisplayLine2) ? string.Empty : item.DisplayLine2,
                        item.Person == 1 ? item.PersonPortraitHash : null,
                        string.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail2 : item.PersonEmail,
                        string.Empty,
                        item.Person == 1));
                }

                return Json(result);
            }
            else if (model.Type == "value")
            {
                var result = new List<SuggestUserOrGroupModel>();

                // A null or empty Query returns an empty list rather than an error.
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used, e.g. Query "3,7" with
                    // Delimiter "," gives ids "3" and "7"; int.Parse below throws on any piece
                    // that is not a number, including an empty piece from "3,,7".
                    var ids = model.Query.Split(model.Delimiter[0]);

                    if (person)
                    {
                        foreach (var id in ids)
                        {
                            dynamic person1 = tPerson.SuggestOne(int.Parse(id));
                            // Ids with no match are skipped, so the result can be shorter than the
                            // id list.
                            if (person1 != null)
                            {
                                result.Add(new SuggestUserOrGroupModel(
                                    person1.PersonId,
                                    person1.DisplayLine1,
                                    string.IsNullOrEmpty(person1.DisplayLine2) ? string.Empty : person1.DisplayLine2,
                                    person1.PersonPortraitHash,
                                    string.IsNullOrEmpty(person1.PersonEmail) ? person1.PersonEmail2 : person1.PersonEmail,
                                    string.Empty,
                                    person));
                            }
                        }
                    }
                    else
                    {
                        foreach (var id in ids)
                        {
                            dynamic group = tRole.SuggestOne(int.Parse(id));
                            if (group != null)
                            {
                                // Groups carry no portrait but do pass their Description, and the
                                // last argument is false here because person is false in this
                                // branch.
                                result.Add(new SuggestUserOrGroupModel(
                                    group.Id,
                                    group.DisplayLine1,
                                    string.IsNullOrEmpty(group.DisplayLine2) ? string.Empty : group.DisplayLine2,
                                    null,
                                    string.IsNullOrEmpty(group.PersonEmail) ? group.PersonEmail2 : group.PersonEmail,
                                    group.Description,
                                    person));
                            }
                        }
                    }
                }

                return Json(result);
            }
            else
                throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }
    }
}
