/*
 * MVC controller for asset-management object nodes. It serves JSON lookups for autocomplete
 * inputs, renders the node tree as a partial view, and shows, edits and deletes node security
 * rights for a person or a role. The suggestion actions share one protocol. With Type "suggestion"
 * they return matches for the typed text, and with Type "value" they turn a delimited string of
 * chosen ids back into display items. Any other Type is answered with a 400 through
 * CustomHttpException. The rights pages chain in order: NodeSecurity lists the rights, the GET
 * EditNodeSecurityRight renders the form, the POST validates and saves it, and
 * DeleteNodeSecurityRight removes rights by comma-separated ids.
 */
using Mimerex.API.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action requires the AM module combination unless it overrides authorization, as
    /// NodesTree does.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class NodeController : Infrastructure.Controller
    {
        /// <summary>
        /// The site and application ids handed to the base controller identify this area as the
        /// node section of the admin app.
        /// </summary>
        public NodeController()
            : base(SiteIds.Node, AppIds.Admin)
        { }

        [HttpPost]
        public JsonResult SuggestProperty(NodeEditPropertySuggestQuery model)
        {
            // Only this suggestion branch returns the full result unchanged; the class and node
            // lookups below cap their lists at 50.
            if (model.Type == "suggestion")
            {
                var suggests = NodeEditProperty.SuggestProperty(model.Query, model.NodeId, model.PropertyId, model.ValueKindId, model.GlobalScope, model.KindId);

                return Json(suggests);
            }
            else
            if (model.Type == "value")
            {
                // Value mode does no lookup here: it echoes the query text back as the only item,
                // and an empty query yields an empty JSON array.
                var result = new List<string>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    result.Add(model.Query);
                }

                return Json(result);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        [HttpPost]
        public JsonResult SuggestClass(SuggestClassModel model)
        {
            if (model.Type == "suggestion")
            {
                var suggests = tblDict.GetAllClassesSuggestion(model.Query);

                var result = new List<tblDict.SuggestDictModel>();

                // When a label is supplied, the entry with Id 0 is renamed before copying, so
                // label "All" shows as "<All>". The rename only reaches the client if that entry
                // is among the first 50.
                if (!string.IsNullOrEmpty(model.AllClassesLabel))
                {
                    var item = suggests.AsList<dynamic>().Find(s => s.Id == 0);
                    if (item != null)
                    {
                        item.Name = string.Format("<{0}>", model.AllClassesLabel);
                    }
                }

                foreach (var s in suggests.Take(50))
                {
                    result.Add(new tblDict.SuggestDictModel() { Id = s.Id, Name = s.Name });
                }

                return Json(result);
            }
            else
            if (model.Type == "value")
            {
                var result = new List<tblDict.SuggestDictModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the ids. Each piece goes
                    // through int.Parse, so "3,5," with "," yields an empty last piece and throws
                    // FormatException. Ids whose lookup returns null are skipped silently.
                    var values = model.Query.Split(model.Delimiter[0]);

                    foreach (var value in values)
                    {
                        var item = tblDict.GetSpecificClassSuggestion(int.Parse(value));
                        if (item != null)
                        {
                            // This is the same Id 0 relabelling as in suggestion mode, so a stored
                            // 0 resolves to "<label>" and not to its database name.
                            if (!string.IsNullOrEmpty(model.AllClassesLabel) && item.Id == 0)
                            {
                                item.Name = string.Format("<{0}>", model.AllClassesLabel);
                            }

                            result.Add(new tblDict.SuggestDictModel() { Id = item.Id, Name = item.Name });
                        }
                    }
                }

                return Json(result);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        [HttpPost]
        public JsonResult SuggestClassForSectionObject(SuggestClassModel model)
        {
            if (model.Type == "suggestion")
            {
                // The lookup is limited to classes with a template and also carries IconId. Unlike
                // SuggestClass, it applies no Id 0 relabelling.
                var suggests = tblDict.GetClassesWithTemplateSuggestion(model.Query);

                var result = new List<tblDict.SuggestDictModel>();
                foreach (var s in suggests.Take(50))
                {
                    result.Add(new tblDict.SuggestDictModel() { Id = s.Id, Name = s.Name, IconId = s.IconId});
                }

                return Json(result);
            }
            else
            if (model.Type == "value")
            {
                var result = new List<tblDict.SuggestDictModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    var values = model.Query.Split(model.Delimiter[0]);

                    foreach (var value in values)
                    {
                        var item = tblDict.GetSpecificClassSuggestion(int.Parse(value));
                        if (item != null)
                        {
                            result.Add(new tblDict.SuggestDictModel() { Id = item.Id, Name = item.Name, IconId = item.IconId });
                        }
                    }
                }

                return Json(result);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        [HttpPost]
        public JsonResult SuggestNodeUser(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                var suggests = tblNode.GetNodeUserSuggestion(model.Query);

                var result = new List<tblNode.SuggestNodeModel>();
                foreach (var s in suggests.Take(50))
                {
                    // NameWithPath is filled with the bare node name, while the path travels
                    // separately in Path.
                    result.Add(new tblNode.SuggestNodeModel() { Id = s.intNodeId, Name = s.txtName, Path = s.txtPath, NameWithPath = s.txtName });
                }

                return Json(result);
            }
            else
            if (model.Type == "value")
            {
                var result = new List<tblNode.SuggestNodeModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    var values = model.Query.Split(model.Delimiter[0]);

                    foreach (var value in values)
                    {
                        // Value mode resolves each id through the single-node lookup used for
                        // moving, not through the user-node search of suggestion mode.
                        var item = tblNode.GetSpecificNodeSuggestionForMoving(int.Parse(value));
                        if (item != null)
                        {
                            result.Add(new tblNode.SuggestNodeModel() { Id = item.intNodeId, Name = item.txtName, Path = item.txtPath, NameWithPath = item.txtName});
                        }
                    }
                }

                return Json(result);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
        }

        /// <summary>
        /// OverrideAuthorization drops the controller-level module requirement, and the bare
        /// AccessAuthorize that follows still requires an authorized user.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize]
        public ActionResult NodesTree(int? requesterId, int? currentDeviceId, string inputTargetId = "", bool showAllObjects = false, bool showHidden = false, bool showTreeRootObject = false)
        {
            // Without node rights, a request for hidden nodes is granted only to holders of the
            // AssetAdministrators global role. For example, if node rights are off, showHidden is
            // true and the user is not an admin, showHidden becomes false. With node rights on,
            // the request passes through unchanged.
            showHidden = (!tPerson.UsingNodeRights()) && showHidden
                ? PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators, true)
                : showHidden;

            var model = new NodesTreeModel(requesterId, currentDeviceId, inputTargetId, showAllObjects, showHidden, showTreeRootObject);
            // Each node arrives with an icon id, and the loop replaces it with the URL of the
            // Object/Icon action so the view can render it directly.
            foreach(var obj in model.nodes)
                obj.icon = Url.DefaultAction("Icon", "Object", new { iconId = obj.icon, localizationParameter = CacheParams.ObjectIcons.Value });

            return PartialView("_NodesTree", model);
        }

        public ActionResult NodeSecurity(int personId, int roleId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NodeSecurity, 0);
            // roleId 0 selects person mode, so the title is the person's name; otherwise it is the
            // role's name, and the help page follows the same choice.
            var title = roleId == 0 ? tPerson.Get(personId).sPerson : tRole.GetById(roleId).sRole;
            var model = new NodeSecurityModel(personId, roleId, title);

            if (roleId == 0)
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/security-object");
            else
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/security-object");

            return View(model);
        }

        public ActionResult EditNodeSecurityRight(int id, int personId, int roleId)
        {
            var model = NodeSecurityRightModel.Get(id, personId, roleId);

            // This GET decides person versus group from personId > 0, whereas the POST uses
            // model.IsPerson.
            ViewBag.HelpUrl = (personId > 0)
                ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/securityobject-authorization")
                : Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/securityobject-authorization");

            return PartialView("~/Views/Node/_EditNodeSecurityRights.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditNodeSecurityRight(NodeSecurityRightModel model)
        {
            // A node or a class must be given. The permission check tests HasValue, so a
            // permission explicitly set to false still satisfies "at least one".
            if (!model.lintNodeId.HasValue && !model.lintClassId.HasValue)
            {
                ModelState.AddModelError("lintNodeId", Localization.FillAtLeastOneField);
                ModelState.AddModelError("lintClassId", Localization.FillAtLeastOneField);
            }

            if (model.MemberId <= 0)
            {
                ModelState.AddModelError("MemberId", Localization.FieldIsMandatory2);
            }

            if ((!model.bolRead.HasValue) && (!model.bolWrite.HasValue) && (!model.bolMove.HasValue) &&
                (!model.bolDelete.HasValue) && (!model.CreateObj.HasValue))
            {
                ModelState.AddModelError("bolRead", Localization.SelectAtLeastOnePermission);
            }

            if (ModelState.IsValid)
            {
                // Normalisation runs after validation, so a class id of 0 passes the node-or-class
                // rule but reaches Execute as null.
                if (model.lintClassId.HasValue && (model.lintClassId <= 0))
                    model.lintClassId = null;

                NodeSecurityRightModel.Execute(model);
                // On success the client gets the number 1; on failure it gets the re-rendered form
                // partial with errors, and it tells the two apart by response type.
                return Json(1);
            }
            else
            {
                ViewBag.HelpUrl = model.IsPerson
                    ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/securityobject-authorization")
                    : Help.GetUrl("list-of-windows/mimerex-webapp/administration/groups/detail/securityobject-authorization");

                return PartialView("~/Views/Node/_EditNodeSecurityRights.cshtml", model);
            }
        }

        [HttpPost]
        public ActionResult DeleteNodeSecurityRight(string ids)
        {
            if(!string.IsNullOrEmpty(ids))
            {
                // Convert.ToInt32 throws on a non-numeric piece, and rights deleted before that
                // piece stay deleted. The current person id is passed along with each deletion.
                var idsInt = ids.Split(',').Select(n => Convert.ToInt32(n)).ToArray();

                foreach(var id in idsInt)
                    ObjectRight.Delete(id, PersonPrincipal.CurrentPersonId);
            }

            return Json(1);
        }
    }
}
