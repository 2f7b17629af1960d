/*
 * Handles creating, editing and scheduling ticket templates, and serves a JSON lookup of
 * templates. GET actions build a model, set the heading and help link, and render the view. POST
 * actions validate into ModelState; New and Edit also process custom columns. They then run the
 * model's execute step. Invalid state, a FormatException or a ValidationException re-renders the
 * same view with the errors. On success the model's Popup flag picks between the popup flow and
 * the TicketTemplates list, and SuggestAll answers both text searches and id-to-name lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// Every action needs the SD module combination, except SuggestAll, which overrides
    /// authorization.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class TicketTemplateController : Infrastructure.Controller
    {
        public TicketTemplateController() : base(SiteIds.TicketTemplates, AppIds.SD)
        {
            // Set in the constructor, so every view this controller renders shows only the
            // submit/OK navigation command.
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
        }

        public ActionResult New()
        {
            TicketTemplateModel model = new TicketTemplateModel();
            this.ViewBag.Heading = Localization.NewTicketTemplate;
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/new-template");
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult New(TicketTemplateModel model)
        {
            // The help link is set before the try block, so a view re-rendered from either catch
            // branch still has it.
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/new-template");
            try
            {
                this.ViewBag.Heading = Localization.NewTicketTemplate;

                // Validate and ProcessCustomColumns both write into ModelState, and the check
                // comes after both, so errors from each appear together on one re-render.
                model.Validate(ModelState);
                model.ProcessCustomColumns(ModelState, ControllerContext.HttpContext);
                if (!ModelState.IsValid)
                    return View(model);

                model.ExecuteNew();
            }
            catch (System.FormatException ex)
            {
                // A FormatException whose message equals CustomColumns.ModelErrorException adds no
                // model error here; only the view is re-rendered.
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                    ModelState.AddModelError(String.Empty, ex);

                return View(model);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(String.Empty, ex.Message);
                return View(model);
            }

            // In popup mode the redirect goes to PopupEmpty with model.id and the type
            // "tickettemplatesuggest"; otherwise it returns to the template list.
            if (model.Popup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.id, type = "tickettemplatesuggest" });
            else
                return RedirectToAction("Index", "TicketTemplates");
        }

        public ActionResult Edit(int id)
        {
            // The form is loaded from the stored template with this id, and its Name also feeds
            // the heading.
            TicketTemplateModel model = new TicketTemplateModel(id);
            this.ViewBag.Heading = string.Format("{0} {1}", Localization.Edit, model.Name);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/edit-template");
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(TicketTemplateModel model)
        {
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/edit-template");
            try
            {
                this.ViewBag.Heading = string.Format("{0} {1}", Localization.Edit, model.Name);

                model.Validate(ModelState);
                model.ProcessCustomColumns(ModelState, ControllerContext.HttpContext);
                if (!ModelState.IsValid)
                    return View(model);

                model.ExecuteEdit();
            }
            catch (System.FormatException ex)
            {
                // Same filtering as in New: the custom-column marker exception adds no further
                // model error.
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                    ModelState.AddModelError(String.Empty, ex);

                return View(model);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(String.Empty, ex.Message);
                return View(model);
            }

            if (model.Popup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.id, type = "tickettemplatesuggest" });
            else
                return RedirectToAction("Index", "TicketTemplates");
        }


        public ActionResult Schedule(int id)
        {
            // Scheduling uses its own model, and its POST skips custom-column processing.
            TicketTemlateScheduleModel model = new TicketTemlateScheduleModel(id);
            this.ViewBag.Heading = string.Format("{0} {1}", Localization.Schedule, model.Name);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/schedule-template");
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Schedule(TicketTemlateScheduleModel model)
        {
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/ticket-templates/schedule-template");
            try
            {
                this.ViewBag.Heading = string.Format("{0} {1}", Localization.Schedule, model.Name);

                model.Validate(ModelState);
                if (!ModelState.IsValid)
                    return View(model);
                
                model.Execute();
            }
            catch (FormatException ex)
            {
                // Unlike New and Edit, every FormatException here is shown, and only its message
                // text is added.
                ModelState.AddModelError(String.Empty, ex.Message);
                return View(model);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(String.Empty, ex.Message);
                return View(model);
            }

            // In popup mode the PopupEmpty view is rendered directly instead of redirecting.
            if (model.Popup)
                return View("PopupEmpty");
            else
                return RedirectToAction("Index", "TicketTemplates");
        }

        /// <summary>
        /// OverrideAuthorization drops the class-level AccessAuthorize filter for this action.
        /// </summary>
        [OverrideAuthorization]
        public JsonResult SuggestAll(SuggestQueryModel model)
        {
            TicketTemplateRepository repository = new TicketTemplateRepository();

            // For "suggestion", the query is a search text, and matching templates come back as
            // id/text pairs.
            if (model.Type == "suggestion")
            {
                var items = repository.FindTemplates(model.Query)
                        .Select(tt => new { id = tt.id, text = tt.Name });

                // Json without JsonRequestBehavior.AllowGet is refused on GET requests, so callers
                // must POST.
                return Json(items);
            }
            else if (model.Type == "value")
            {
                List<object> items = new List<object>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used, so Delimiter must be
                    // non-empty. Example: Query "3,x,0,7" with delimiter "," looks up ids 3 and 7
                    // and skips "x" and "0".
                    foreach (string itemId in model.Query.Split(new char[] { model.Delimiter[0] }))
                    {
                        int ival = 0;
                        if (int.TryParse(itemId, out ival) && ival > 0)
                        {
                            // Each valid id is fetched separately, giving one repository call per
                            // id.
                            var template = repository.GetById(ival);
                            items.Add(new { id = template.id, text = template.Name });
                        }
                    }
                }
                return Json(items);
            }

            // Any Type other than "suggestion" or "value" ends in HTTP 500 with an empty message.
            throw new HttpException((int)System.Net.HttpStatusCode.InternalServerError, "");
        }
    }
}
