/*
 * Admin endpoints for security rights on nodes: class suggestions for a picker, a page for one
 * person's or role's node security, and editing and deleting single rights. A suggestion request
 * either searches classes by free text or resolves a delimited list of class ids. Editing is a GET
 * that returns the form partial and a POST that validates the form. A valid POST saves through
 * NodeSecurityRightModel.Execute and answers Json(1); an invalid one returns the form again with
 * its errors. Deletion takes comma-separated right ids and removes each one in the current
 * person's name.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class NodeController : Infrastructure.Controller
    {
        /// <summary>
        /// Binds this controller to the node site id and the admin application id.
        /// </summary>
        public NodeController()
            : base(SiteIds.Node, AppIds.Admin)
        { }

        [HttpPost]
        public JsonResult SuggestClassForSectionObject(SuggestClassModel model)
        {
            // The "suggestion" type treats Query as search text.
            if (model.Type == "suggestion")
            {
                var classes = GetClassesWithTemplateSuggestion(model.Query);

                List<SuggestDictModel> list = new List<SuggestDictModel>();

                // Only the first 50 matches are sent. Items are dynamic, so Id, Name and IconId
                // are resolved at runtime.
                foreach (dynamic c in classes.Take(50))
                {
                    list.Add(new SuggestDictModel()
                    {
                        Id = c.Id,
                        Name = c.Name,
                        IconId = c.IconId
                    });
                }

                return Json(list);
            }
            else if (model.Type == "value")
            {
                // Only the first character of Delimiter splits the query. For example, Query
                // "3,4,5" with Delimiter "," gives the ids 3, 4 and 5, and each piece must parse
                // as an integer.
                var ids = model.Query?.Split(new char[] { model.Delimiter[0] }); //zdelimitovany nazov, napr. "3,4,5"

                List<SuggestDictModel> list = new List<SuggestDictModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    foreach (var id in ids)
                    {
                        dynamic c = GetSpecificClassSuggestion(Int32.Parse(id));

                        // Ids with no matching class are skipped, so the result can be shorter
                        // than the input.
                        if (c != null)
                        {
                            list.Add(new SuggestDictModel()
                            {
                                Id = c.Id,
                                Name = c.Name,
                                IconId = c.IconId
                            });
                        }
                    }
                }

                return Json(list);
            }
            else
            {
                // Any other type is answered with HTTP 400.
                throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
            }
        }

        public ActionResult NodeSecurity(int personId, int roleId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NodeSecurity, 0, null);

            // A roleId of 0 means the page is for a person, titled with the person record's
            // sPerson. Otherwise it is titled with the role's sRole.
            var title = (roleId == 0) ? Models.Database.tPerson.Get(personId).sPerson : Models.Database.tRole.GetById(roleId).sRole;
            var model = new NodeSecurityModel(personId, roleId, title);

            // The help link follows the same test: the users section for a person, the groups
            // section for a role.
            if (roleId == 0)
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/security-object");
            else
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/security-object");

            return View(model);
        }

        public ActionResult EditNodeSecurityRight(int id, int personId, int roleId)
        {
            var model = NodeSecurityRightModel.Get(id, personId, roleId);

            // This action picks the users help page when personId is positive, not by testing
            // roleId.
            ViewBag.HelpUrl = (personId > 0) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/securityobject-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/securityobject-authorization");

            return PartialView("~/Views/Node/_EditNodeSecurityRights.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditNodeSecurityRight(NodeSecurityRightModel model)
        {
            // A node id or a positive class id is required.
            if (model.lintNodeId == null && (model.lintClassId == null || model.lintClassId <= 0))
                ModelState.AddModelError("lintNodeId", Localization.FillInThisField);

            if (model.MemberId <= 0)
                ModelState.AddModelError("MemberId", Localization.FieldIsMandatory2);

            // At least one permission flag must be set, since each flag is nullable.
            if (model.bolRead == null && model.bolWrite == null && model.bolMove == null && model.bolDelete == null && model.CreateObj == null)
                ModelState.AddModelError("bolRead", Localization.SelectAtLeastOnePermission);

            if (ModelState.IsValid)
            {
                // A class id of zero or less is saved as null.
                if (model.lintClassId <= 0)
                    model.lintClassId = null;

                NodeSecurityRightModel.Execute(model);

                // Json(1) marks success; on failure the client receives the form markup instead.
                return Json(1);
            }

            // IsPerson chooses between the users and groups help pages.
            ViewBag.HelpUrl = (model.IsPerson) ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/securityobject-authorization") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/securityobject-authorization");

            return PartialView("~/Views/Node/_EditNodeSecurityRights.cshtml", model);
        }

        [HttpPost]
        public ActionResult DeleteNodeSecurityRight(string ids)
        {
            if (!String.IsNullOrEmpty(ids))
            {
                // ToArray parses every id before any delete runs. For example, "4,7" deletes right
                // 4 and then right 7.
                foreach (var id in ids.Split(',').Select(n => Convert.ToInt32(n)).ToArray())
                {
                    API.AM.ObjectRight.Delete(id, PersonPrincipal.CurrentPersonId);
                }
            }

            // Answers 1 even when ids is empty.
            return Json(1);
        }
    }
}
