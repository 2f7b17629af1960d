/*
 * Drives the object links diagram: it renders the diagram, saves which relation types a person
 * sees, creates, edits and removes relations, and feeds the object picker and node refresh calls.
 * Reading needs any of the three class-level roles. The actions that change relations replace that
 * check with a manager-only one. Index builds the diagram through ObjectLinkDiagramModel and
 * answers AJAX calls with JSON and other calls with a partial view. The two Edit actions work as a
 * pair: the GET fills the modal form, and the POST either changes an existing relation's type or
 * creates one relation per listed target, returning the edge endpoints as JSON.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.AM;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    /// <summary>
    /// Class-level access requires any of the three asset roles plus the AM and configuration
    /// management modules. The write actions below opt out with OverrideAuthorization and require a
    /// narrower role list without the reader role.
    /// </summary>
    [AccessAuthorize(
        Roles = "AssetAdministrator,AssetRelationsManager,AssetRelationsReader",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
    public class LinkDiagramController : Infrastructure.Controller
    {
        public LinkDiagramController()
          : base(SiteIds.Objects, AppIds.AM)
        {

        }

        #region Actions

        /// <summary>
        /// diagramObjectIds, expandedObjectId and collapsedObjectId go to the model unchanged,
        /// together with the relation types the current user has chosen to show.
        /// </summary>
        public ActionResult Index(int id, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null)
        {
            // A default model is built first, so that after a database timeout there is still a
            // model to flag with Error.
            ObjectLinkDiagramModel model = new ObjectLinkDiagramModel();

            try
            { 
                model = new ObjectLinkDiagramModel(id, CurrentUserSettings.ObjectRelationTypesShown.Value, diagramObjectIds, expandedObjectId, collapsedObjectId);
            }
            catch (SqlException ex)
            {
                // -2 is the SqlClient number for a command timeout. Only that case becomes an
                // error flag; every other SQL failure is rethrown with its stack intact.
                if (ex.Number == -2) 
                {
                    model.Error = true;
                }
                else
                {
                    throw;
                }
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.LinkDiagramIndex);

            if (IsAjaxRequest)
            {
                // AJAX callers get either the diagram JSON or a bare error object. AllowGet is
                // needed because MVC's Json refuses GET requests by default.
                if (!(model.Error))
                {
                    return Json(model.JsonDiagram, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Json(new { error = true }, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/links-diagram");
                return PartialView("~/Views/AM/LinkDiagram/Index.cshtml", model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChangeShownRelations(int id, string showRelationTypeIds)
        {
            IObjectRelationService objectRelationService = new ObjectRelationService();
            objectRelationService.SetUserRelationTypes(PersonPrincipal.CurrentPersonId, showRelationTypeIds);

            return Json(1);
        }

        /// <summary>
        /// Displays content for modal box for adding or editing relation type.
        /// </summary>
        /// <param name="id">Source object id</param>
        /// <param name="relationId">Relation id for editing (use this instead of "id")</param>
        [OverrideAuthorization]
        [AccessAuthorize(
            Roles = "AssetAdministrator,AssetRelationsManager",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
        public ActionResult Edit(int? id, int? targetId, int? relationId)
        {
            // relationId wins over id. When both are given, the form is loaded from the existing
            // relation and the source and target arguments are ignored.
            EditRelationViewModel viewModel = new EditRelationViewModel();
            EditRelationModel model = new EditRelationModel();

            if(relationId != null)
            {
                viewModel = model.GetRelationViewModel(relationId.Value);
            }
            else if(id != null)
            {
                viewModel.SourceObject = model.GetObjectSuggestValue(id.Value);
                // A null targetId turns into an empty string here. Only a real target is also
                // added to TargetObjectsInitial as a suggest value.
                viewModel.TargetObjects = targetId.ToString();
                if(targetId != null) 
                { 
                    viewModel.TargetObjectsInitial.Add(model.GetObjectSuggestValue(targetId.Value));
                }

                // The relation type defaults to the person's LastRelationTypeUsed profile value,
                // or to 1 when that value is missing.
                int? typeId = ProfileValue.Get(PersonPrincipal.CurrentPersonId, "LastRelationTypeUsed")?.IntValue;
                viewModel.RelationTypeId = typeId != null ? typeId.Value : 1;
            }

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/link");
            return PartialView("~/Views/AM/LinkDiagram/_Edit.cshtml", viewModel);
        }

        /// <summary>
        /// Apply changes to relation. On success return JSON object describing operation with relation.
        /// </summary>
        /// <param name="viewModel">View model</param>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OverrideAuthorization]
        [AccessAuthorize(
            Roles = "AssetAdministrator,AssetRelationsManager",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
        public ActionResult Edit(EditRelationViewModel viewModel)
        {
            IObjectRelationService objectRelationService = new ObjectRelationService();
            // A RelationId means an existing relation is being edited, and only its type changes.
            // Without one, the POST creates new relations.
            if (viewModel.RelationId != null)
            {
                try
                {
                    // Edit returns the relation id whose diagram link is looked up and sent back
                    // as the single edge of an edit operation.
                    int relationId = ObjectRelation.Edit(viewModel.RelationId.Value, viewModel.RelationTypeId, PersonPrincipal.CurrentPersonId);

                    return Json(new
                    {
                        operation = "edit",
                        edge = objectRelationService.GetDiagramLinkById(relationId)
                    });
                }
                catch (ObjectRelationConditionViolatedException e)
                {
                    // A violated relation condition is shown on the relation type field, and the
                    // form is shown again instead of returning JSON.
                    ModelState.AddModelError("RelationTypeId", e.Message);

                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/link");
                    return PartialView("~/Views/AM/LinkDiagram/_Edit.cshtml", viewModel);
                }
            }
            else
            {
                // Every check runs before the decision, so each failing field gets its own message
                // in one round trip.
                bool hasError = !ModelState.IsValid;
                if (viewModel.RelationTypeId == 0)
                {
                    hasError = true;
                    ModelState.AddModelError("RelationTypeId", Localization.FillInThisField);
                }

                if (string.IsNullOrEmpty(viewModel.TargetObjects))
                {
                    hasError = true;
                    ModelState.AddModelError("TargetObjects", Localization.FillInThisField);
                }

                // Targets arrive as comma-separated ids. The same-object check applies only when
                // exactly one target is given: for example, source 8 with targets "8" is rejected.
                List<int> targetIds = viewModel.TargetObjects.ToIntList(',');
                if (targetIds.Count == 1)
                {
                    int targetId = targetIds.First();
                    if (targetId == viewModel.SourceObject.Id)
                    {
                        hasError = true;
                        ModelState.AddModelError("TargetObjects", Localization.BeginAndEndObjectCannotBeTheSame);
                    }
                }

                if (hasError)
                {
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/link");
                    return PartialView("~/Views/AM/LinkDiagram/_Edit.cshtml", viewModel);
                }
                else
                {
                    // edgeIds gets two entries per created relation, begin node then end node, so
                    // it holds flat pairs.
                    List<string> edgeIds = new List<string>();
                    string errorMessage = null;
                    string objectNames = null;

                    IObjectService objectService = new ObjectService();

                    // The loop goes on after a failed target, and entries already added to edgeIds
                    // for earlier targets are kept.
                    foreach (int targetId in targetIds)
                    {
                        try
                        {
                            int relationId = ObjectRelation.Create(viewModel.SourceObject.Id.Value, targetId, viewModel.RelationTypeId, PersonPrincipal.CurrentPersonId, 0);
                            NodeRelation nodeRelation = objectRelationService.GetById(relationId);
                            edgeIds.Add(nodeRelation.BeginNodeId.ToString());
                            edgeIds.Add(nodeRelation.EndNodeId.ToString());

                        }
                        catch (ObjectRelationConditionViolatedException e)
                        {
                            // With a single target, the failure is reported in the form. The
                            // target is added back as a suggest value so the form shown again
                            // still carries it.
                            if (targetIds.Count == 1)
                            {
                                ModelState.AddModelError("RelationTypeId", e.Message);

                                EditRelationModel model = new EditRelationModel();
                                viewModel.TargetObjectsInitial.Add(model.GetObjectSuggestValue(targetIds.First()));

                                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/link");
                                return PartialView("~/Views/AM/LinkDiagram/_Edit.cshtml", viewModel);
                            }
                            else
                            {
                                // With several targets, each failed object is appended as an HTML
                                // block with its icon and name. The icon URL, class name and
                                // object name are HTML-encoded because the block is placed into
                                // markup.
                                var objectModel = objectService.GetById(targetId);
                                objectNames += $@"<div class='link-diagram__edit__object__wrapper'>
                                                <img class='link-diagram__edit__object__icon' src='{System.Web.HttpUtility.HtmlAttributeEncode(Url.DefaultAction("Icon", "Object", new { Id = objectModel.lintIconId, version = CacheParams.ObjectIcons.Value }))}' title='{System.Web.HttpUtility.HtmlEncode(objectModel.LocalizedClassName)}'>
                                                <div>{System.Web.HttpUtility.HtmlEncode(objectModel.txtName)}</div>
                                            </div>";
                            }
                        }
                    }

                    // The collected HTML is sent through the localized message once, after the
                    // loop. For example, with targets "12,15" where only 15 fails, edges holds the
                    // begin and end node of the relation to 12 and errorMessage lists object 15.
                    // With no failures, errorMessage stays null.
                    if (!string.IsNullOrEmpty(objectNames))
                    {
                        errorMessage = string.Format(Localization.ObjectRelationsWereNotCreated, objectNames);
                    }

                    return Json(new { operation = "create", edges = edgeIds, errorMessage = errorMessage });
                }
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OverrideAuthorization]
        [AccessAuthorize(
            Roles = "AssetAdministrator,AssetRelationsManager",
            RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
        public ActionResult Remove(int id)
        {
            // Removal is done in the name of the current person. The reply is just 1, and any
            // exception propagates.
            ObjectRelation.Remove(id, PersonPrincipal.CurrentPersonId);
            return Json(1);
        }

        [HttpPost]
        public JsonResult SuggestObjectsForRelation(SuggestQueryModel model)
        {
            // Type is compared case-sensitively. "suggestion" returns the first 50 objects matched
            // by name, mapped to view models; "value" returns an empty list; any other type is
            // answered with 400 Bad Request.
            if (model.Type == "suggestion")
            {
                EditRelationModel editModel = new EditRelationModel();
                var objects = editModel.GetObjectsByName(model.Query);

                var result = new List<RelationObjectViewModel>();
                foreach (var father in objects.Take(50))
                {
                    result.Add(new RelationObjectViewModel
                    {
                        Id = father.Id,
                        Name = father.Name,
                        IconId = father.IconId,
                        Path = father.Path
                    });
                }

                return Json(result);
            }

            // single value request
            else if (model.Type == "value")
            {
                var result = new List<RelationObjectViewModel>();
                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        [HttpPost]
        public ActionResult RefreshHealth(int[] objectIds)
        {
            IObjectRelationService objectRelationService = new ObjectRelationService();
            // Returns the service's data for the posted object ids as JSON, with no checks on the
            // ids here.
            var result = objectRelationService.GetObjectsData(objectIds);

            return Json(result);
        }

        #endregion
    }
}
