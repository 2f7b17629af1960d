/*
 * ASP.NET MVC controller for administering service-desk processes, covering the process record,
 * its ticket columns, its workflow states and the related-ticket rules attached to a state. Most
 * actions do little work of their own: they pass ids or posted models to static helpers on
 * ProcessModel, EditProcessModel, EditTicketColumnModel, WorkflowModel and EditStateModel, or to
 * RelatedTicketRuleModel instances, and fill ViewBag.Navigation, HelpUrl and NoNav for the views.
 * Edit screens follow a GET-render then POST-validate order: an invalid post re-renders the same
 * view with its ViewBag values set again, and a valid one persists and then returns a JSON id or a
 * redirect. Small JSON actions answer GET requests so pages can run checks before they submit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using System.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Portal.Interface;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Http.WebControllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Override;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Http.WebModels.Admin.Process;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin.Interface;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Helpers.Interface;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Helpers.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// The class-level attribute admits only the three listed roles and requires the SD module
    /// combination for every action, including the related-ticket actions that declare their own
    /// module requirement.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ProcessController : Infrastructure.Controller
    {
        /// <summary>
        /// The base controller receives the site and application identifiers of the processes admin
        /// page, so these are fixed for every action here.
        /// </summary>
        public ProcessController()
            : base(SiteIds.Processes, AppIds.Admin)
        {
        }

        /// <summary>
        /// Renders the full process page; ids of zero or below yield an empty response instead of a
        /// lookup.
        /// </summary>
        public ActionResult Index(int id)
        {
            if (id > 0)
            {
                // The navigation commands are built for this specific process id; the extra false
                // argument is passed through to CommandsWrapper unchanged.
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ProcessesIndex, id, false);
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail");

                return View(ProcessModel.GetProcess(id));
            }

            return new EmptyResult();
        }

        /// <summary>
        /// Returns the same process model as Index, but as a partial so it can be loaded into an
        /// already rendered page.
        /// </summary>
        public ActionResult Detail(int id)
        {
            if (id > 0)
                return PartialView("~/Views/Process/_Detail.cshtml", ProcessModel.GetProcess(id));

            return new EmptyResult();
        }

        /// <summary>
        /// useDefaultProcess defaults to false when the request omits it and is forwarded as given
        /// to ProcessModel.DeleteProcess.
        /// </summary>
        [HttpPost]
        public ActionResult Delete(int id, bool useDefaultProcess = false)
        {
            ProcessModel.DeleteProcess(id, useDefaultProcess);

            return new EmptyResult();
        }

        /// <summary>
        /// Starts from an empty EditProcessModel whose id stays 0; the POST action below relies on
        /// id == 0 to tell a new process from an edit.
        /// </summary>
        public ActionResult New()
        {
            EditProcessModel model = new EditProcessModel();

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/create-process");

            return PartialView("~/Views/Process/_EditProcess.cshtml", model);
        }

        /// <summary>
        /// Loads the stored process into the same partial used by New, so both flows post back to
        /// the same Edit action.
        /// </summary>
        public ActionResult Edit(int id)
        {
            EditProcessModel model = EditProcessModel.GetEditProcessModel(id);

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/edit");

            return PartialView("~/Views/Process/_EditProcess.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditProcessModel model)
        {
            // A missing name gets only this error, because for null TicketType the length check
            // below compares a null int? with 30 and comes out false.
            if (String.IsNullOrEmpty(model.TicketType))
                ModelState.AddModelError("TicketType", Resources.Localization.FillInThisField);

            // Example: a 31-character name fails here, while a 30-character name passes both
            // checks.
            if (model.TicketType?.Length > 30)
                ModelState.AddModelError("TicketType", Resources.Localization.WarningProcessNameCanNotBeLongerThan);

            //pokud neni modul spravy IT aktivovan, nastavim None - vychozi
            if (!ActivationHelper.IsConfigurationManagementActivated)
                model.ObjectHealthImpact = ObjectHealthImpact.None;

            // The model is saved only when no error was added above or by model binding; the JSON
            // reply carries model.id as read after CreateOrUpdate has run.
            if (ModelState.IsValid)
            {
                EditProcessModel.CreateOrUpdate(model);

                return Json(model.id);
            }

            // On a failed post the help link is chosen again from model.id, because ViewBag values
            // do not survive between requests.
            if (model.id == 0)
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/create-process");
            else
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/edit");

            // NoNav is set only on this failure path, where the partial is returned to a form that
            // is already open.
            ViewBag.NoNav = true;
            return PartialView("~/Views/Process/_EditProcess.cshtml", model);
        }

        /// <summary>
        /// JsonRequestBehavior.AllowGet is needed because ASP.NET MVC refuses JSON results for GET
        /// requests without it; the type string is wrapped in an object under the key "type".
        /// </summary>
        public JsonResult GetProcessType(int id)
        {
            string type = ProcessModel.GetProcessType(id);

            return Json(new { type = type }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The navigation commands here are not tied to the process id; only the view model
        /// receives it.
        /// </summary>
        public ActionResult TicketColumns(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketColumnsIndex);
            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/request-items");

            return View(new TicketColumnsModel(id));
        }

        /// <summary>
        /// The new column is bound to the process before the list of available columns for that
        /// same process is loaded.
        /// </summary>
        public ActionResult NewTicketColumn(int processId)
        {
            EditTicketColumnModel model = new EditTicketColumnModel();
            model.ProcessId = processId;
            model.AvaliableColumns = TicketColumn.GetTicketColumns(processId);

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/request-item");

            return PartialView("~/Views/Process/_EditTicketColumn.cshtml", model);
        }

        /// <summary>
        /// ProcessId is written again after loading, so the view always carries the process id from
        /// the request.
        /// </summary>
        public ActionResult EditTicketColumn(int processId, int ticketColumnId)
        {
            EditTicketColumnModel model = EditTicketColumnModel.GetEditTicketColumnModel(processId, ticketColumnId);
            model.ProcessId = processId;

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/edit-request-item");

            return PartialView("~/Views/Process/_EditTicketColumn.cshtml", model);
        }

        /// <summary>
        /// No server-side checks run here; the posted model goes straight to CreateOrUpdate and its
        /// TicketColumnId is returned as JSON.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditTicketColumn(EditTicketColumnModel model)
        {
            EditTicketColumnModel.CreateOrUpdate(model);

            return Json(model.TicketColumnId);
        }

        /// <summary>
        /// The ids string is passed unparsed; its format is decided by
        /// EditTicketColumnModel.DeleteColumns.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteTicketColumns(int processId, string ids)
        {
            EditTicketColumnModel.DeleteColumns(processId, ids);

            return new EmptyResult();
        }

        /// <summary>
        /// The list-or-diagram preference is stored in the current user's settings only when
        /// showList is present, so a request without it keeps the last stored choice.
        /// </summary>
        public ActionResult Workflow(int id, bool? showList = null)
        {
            if (showList != null)
            {
                CurrentUserSettings.AdminProcessesListOrDiagram.Value = showList.Value;
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WorkflowIndex, id);
            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/workflow");

            return View(new WorkflowModel(id));
        }

        /// <summary>
        /// success is true when the returned message is null or empty; any text means the state may
        /// not be deleted, and that text is sent back as error.
        /// </summary>
        public JsonResult CanDeleteState(int id)
        {
            string error = WorkflowModel.CanDeleteState(id);

            return Json(new { success = string.IsNullOrEmpty(error), error = error }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DeleteState(int id)
        {
            WorkflowModel.DeleteState(id);

            return new EmptyResult();
        }

        /// <summary>
        /// Each of the three posted lists is sorted within its own behavior group, so moving a
        /// state only changes its order among states of that group.
        /// </summary>
        [HttpPost]
        public ActionResult MoveStates(WorkflowStatesListModel states)
        {
            WorkflowModel.Sort(states.NormalStates, (int)Behaviors.Pending);
            WorkflowModel.Sort(states.AfterResolvedStates, (int)Behaviors.AfterResolvedPending);
            WorkflowModel.Sort(states.UnusualStates, (int)Behaviors.UnusualPending);

            return new EmptyResult();
        }

        /// <summary>
        /// The model is loaded before the check because the behavior comes from the stored state,
        /// not from the request.
        /// </summary>
        public ActionResult EditState(int processId, int stateId, int order)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            EditStateModel model = EditStateModel.GetEditStateModel(processId, stateId, order);

            // States with a Resolved or Closed behavior, in either the normal or the
            // after-resolved variant, are refused with HTTP 403 instead of opening the editor.
            var forbiddenBehaviors = new int[] { (int)Behaviors.Resolved, (int)Behaviors.AfterResolvedResolved, (int)Behaviors.Closed, (int)Behaviors.AfterResolvedClosed };

            if (forbiddenBehaviors.Contains(model.TicketStateBehaviorId))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            // stateId 0 means a new state, which selects the creation help page instead of the
            // edit page.
            if (stateId == 0)
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request");
            else
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/edit");

            return View("~/Views/Process/EditState.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditState(EditStateModel model)
        {
            // Validate writes its errors into ModelState, so the IsValid check below covers both
            // binding errors and those rules.
            model.Validate(ModelState);

            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

                if (model.StateId == 0)
                    ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request");
                else
                    ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/edit");

                ViewBag.NoNav = true;

                return View("~/Views/Process/EditState.cshtml", model);
            }

            // After saving, the browser is sent back to the workflow of the state's process, and
            // the popup flag is carried over so the page keeps its display mode.
            model.CreateOrUpdate();

            return RedirectToAction("Workflow", "Process", new { id = model.TicketTypeId, popup = model.Popup });
        }

        /// <summary>
        /// The column list comes in as a JSON string in the request and is deserialized before any
        /// view is rendered; malformed JSON throws at this point.
        /// </summary>
        public ActionResult EditMandatoryColumns(string columns)
        {
            List<Column> columnsData = JsonConvert.DeserializeObject<List<Column>>(columns);

            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/required-items");

            return PartialView("~/Views/Process/_EditMandatoryColumns.cshtml", columnsData);
        }

        /// <summary>
        /// Same pattern as EditMandatoryColumns, but for the list of allowed follow-up states and
        /// without a help link.
        /// </summary>
        public ActionResult EditAllowedStates(string states)
        {
            List<State> statesData = JsonConvert.DeserializeObject<List<State>>(states);

            return PartialView("~/Views/Process/_EditAllowedStates.cshtml", statesData);
        }

        /// <summary>
        /// isApproval picks only the help page; all four arguments are handed to
        /// MessageTemplateForm, which builds the form shown in the partial.
        /// </summary>
        public ActionResult EditMessageTemplate(string messageTemplate, int stateId, bool isDefault, bool isApproval)
        {
            MessageTemplateForm form = new MessageTemplateForm(messageTemplate, stateId, isDefault, isApproval);

            if (isApproval)
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/approval-message-template");
            else
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/requester-notification-template");

            return PartialView("~/Views/Process/_EditMessageTemplate.cshtml", form);
        }

        /// <summary>
        /// The text returned by EditStateModel is sent under the key "text"; an empty value is the
        /// client's sign that nothing was found.
        /// </summary>
        public JsonResult GetUsedAssignedState(int processId, int stateId)
        {
            string error = EditStateModel.GetUsedAssignedState(processId, stateId);

            return Json(new { text = error }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult IsThereStateBetweenResolvedAndClosed(int typeId)
        {
            return Json(WorkflowModel.IsThereStateBetweenResolvedAndClosed(typeId), JsonRequestBehavior.AllowGet);
        }

        public JsonResult ValidateStateCanFollowNew(int processId, int stateId)
        {
            string error = EditStateModel.ValidateStateCanFollowNew(processId, stateId);

            return Json(new { text = error }, JsonRequestBehavior.AllowGet);
        }

        #region Related ticket rule

        /// <summary>
        /// The rule actions that declare this attribute also require the advanced workflow module
        /// combination.
        /// </summary>
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
        public ActionResult RelatedTicketRules(int stateId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.RelatedTicketRulesIndex);

            var viewModel = new RelatedTicketRulesViewModel(stateId);
            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation");

            return View("~/Views/Process/RelatedTicketRules.cshtml", viewModel);
        }

        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
        public ActionResult EditRelatedTicketRule(int stateId, int? ruleId)
        {
            // A null ruleId means a new rule, which also selects the "add" help page instead of
            // the "edit" page.
            var model = new RelatedTicketRuleModel(stateId, ruleId);

            if (ruleId != null)
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit");
            else
                ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/add");

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndCancel);
            return View("~/Views/Process/EditRelatedTicketRule.cshtml", model.ViewModel);
        }

        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
        [HttpPost]
        public ActionResult EditRelatedTicketRule(RelatedTicketRuleViewModel viewModel)
        {
            // The posted view model is wrapped in a RelatedTicketRuleModel so validation and
            // saving run on the model, while the view is always given model.ViewModel.
            var model = new RelatedTicketRuleModel(viewModel);

            model.Validate(ModelState);
            if (!ModelState.IsValid)
            {
                // LoadHelpers is called only on the failure path, before the form is rendered
                // again from model.ViewModel.
                model.LoadHelpers();

                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndCancel);
                if (viewModel.Id != null)
                    ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit");
                else
                    ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/add");

                return View("~/Views/Process/EditRelatedTicketRule.cshtml", model.ViewModel);
            }

            model.CreateOrUpdate();

            // The redirect uses OriginalTicketStateId from the posted form, returning to the rule
            // list of the state that owns the rule.
            return RedirectToAction("RelatedTicketRules", "Process", new { stateId = viewModel.OriginalTicketStateId, popup = viewModel.Popup });
        }

        /// <summary>
        /// Merges the posted copy flags into the column list for the chosen template, so the
        /// partial shows only that template's columns.
        /// </summary>
        public ActionResult EditRuleCopyColumns(string columns, int ticketStateId, int? ticketTemplateId)
        {
            ViewBag.HelpUrl = Help.GetUrl($"list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit/items-copying");

            var columnsData = JsonConvert.DeserializeObject<IEnumerable<RelatedTicketRuleColumnViewModel>>(columns);

            var processId = TicketState.Get(ticketStateId).TicketTypeId;
            // A state with no process id is looked up as process 0.
            var columnsByTemplate = RelatedTicketRuleModel.GetColumnsByTemplate(processId ?? 0, ticketTemplateId);
            // Example: posted flags {5: true, 7: false} against template columns 5, 7 and 9 give 5
            // true and both 7 and 9 false; posted columns that are not in the template are
            // dropped.
            foreach (var column in columnsByTemplate)
                column.ToCopy = columnsData.Any(c => c.ColumnId == column.ColumnId && c.ToCopy);

            return PartialView("~/Views/Process/_EditRuleCopyColumns.cshtml", columnsByTemplate);
        }

        public JsonResult GetDisplayRelatedRules(int stateId)
        {
            // The tuple is split so the JSON object carries two named properties, count and text.
            var (count, text) = EditStateModel.GetRelatedTicketRules(stateId);
            return Json(new { count, text }, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetSectionIdAndUserRights(int ticketTemplateId)
        {
            // When the template is not found or has no section, sectionId is sent as null and
            // canManageSection stays false without calling the rights check.
            bool canManageSection = false;
            var sectionId = new TicketTemplateRepository().GetById(ticketTemplateId)?.HdSectionId;
            if (sectionId != null)
                canManageSection = RelatedTicketRuleModel.CanManageTemplateSection(sectionId.Value);

            return Json(new { sectionId, canManageSection }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DeleteRelatedTicketRules(string ids)
        {
            // ids is a comma-separated list of integers; the parsing is deferred until the
            // sequence is enumerated, and an empty or non-numeric entry makes int.Parse throw
            // FormatException.
            var ruleIds = ids.Split(',').Select(int.Parse);

            var relatedTicketRuleService = new RelatedTicketRuleService();
            relatedTicketRuleService.DeleteRules(ruleIds);

            // The reply is the constant 1 and does not depend on the number of rules deleted.
            return Json(1);
        }

        #endregion
    }
}
