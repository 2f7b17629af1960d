/*
 * Serves the administration screens for service-desk processes: the process record itself, the
 * ticket columns attached to it, its workflow states, and the rules that create related tickets
 * from a state. Each action reads request values, hands the work to static model methods or
 * service classes, and returns one of four things: a full view, a popup partial, JSON for client
 * scripts, or an empty result. Edit forms that fail validation render the same view or partial
 * again, with the matching help URL and NoNav set. Successful saves return the saved id as JSON or
 * redirect to the list they came from. Access is set by the class attribute, which two kinds of
 * action change: three rule actions state a different module combination, and SuggestStates opts
 * out through OverrideAuthorization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Newtonsoft.Json.Linq;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
	/// <summary>
	/// Every action below falls under this role and module requirement unless it carries its own
	/// authorization attribute.
	/// </summary>
	[AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
	public class ProcessController : Infrastructure.Controller
	{
		/// <summary>
		/// Upper bound for TicketType in the Edit POST: a name of 255 characters passes, while 256
		/// adds a model error.
		/// </summary>
		private const int ProcessNameLengthLimit = 255;

		/// <summary>
		/// The site and app identifiers go to the shared base controller.
		/// </summary>
		public ProcessController() : base(SiteIds.Processes, AppIds.Admin) { }


		public ActionResult Index(int id)
		{
			// A zero or negative id returns an empty response instead of loading a process.
			if (id > 0)
			{
				ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ProcessesIndex, id, false);
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail");

				return View(ProcessModel.GetProcess(id));
			}

			return new EmptyResult();
		}


		/// <summary>
		/// Shows the same process data as Index, as a partial for popups and with no navigation or
		/// help URL.
		/// </summary>
		public ActionResult Detail(int id)
		{
			if (id > 0)
			{
				return PartialView("~/Views/Process/_Detail.cshtml", ProcessModel.GetProcess(id));
			}

			return new EmptyResult();
		}


		/// <summary>
		/// The useDefaultProcess flag defaults to false when the request leaves it out, and it goes
		/// unchanged to DeleteProcess.
		/// </summary>
		[HttpPost()]
		public ActionResult Delete(int id, bool useDefaultProcess = false)
		{
			ProcessModel.DeleteProcess(id, useDefaultProcess);

			return new EmptyResult();
		}


		public ActionResult New()
		{
			// A fresh model for the create form; the Edit POST tells create from update by
			// model.id being 0.
			EditProcessModel model = new EditProcessModel();
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/create-process");

			return PartialView("~/Views/Process/_EditProcess.cshtml", model);
		}


		public ActionResult Edit(int id)
		{
			EditProcessModel model = EditProcessModel.GetEditProcessModel(id);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/edit");

			return PartialView("~/Views/Process/_EditProcess.cshtml", model);
		}

		[HttpPost()]
		[ValidateAntiForgeryToken()]
		public ActionResult Edit(EditProcessModel model)
		{
			// Both checks use the same key, so an over-long name and an empty name report on the
			// same field. A null TicketType skips the length test, because null compared with 255
			// is false.
			if (string.IsNullOrEmpty(model.TicketType))
			{
				ModelState.AddModelError("TicketType", Localization.FillInThisField);
			}

			if (model.TicketType?.Length > ProcessNameLengthLimit)
			{
				ModelState.AddModelError("TicketType", Localization.WarningProcessNameCanNotBeLongerThan);
			}

			// Without configuration management the posted impact is overwritten with None before
			// saving, whatever the form sent.
			if (!ActivationHelper.IsConfigurationManagementActivated)
			{
				model.ObjectHealthImpact = ObjectHealthImpact.None;
			}

			if (ModelState.IsValid)
			{
				EditProcessModel.CreateOrUpdate(model);

				// The id is read after CreateOrUpdate runs, and the client receives it as a bare
				// JSON value.
				return Json(model.id);
			}
			else
			{
				// An id of 0 marks a new process, so the help link points at the create page
				// instead of the edit page.
				if (model.id == 0)
				{
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/create-process");
				}
				else
				{
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/edit");
				}
				// NoNav marks this render as a failed post, as opposed to the first GET.
				ViewBag.NoNav = true;

				return PartialView("~/Views/Process/_EditProcess.cshtml", model);
			}
		}


		public JsonResult GetProcessType(int id)
		{
			string processType = ProcessModel.GetProcessType(id);

			return Json(new { processType = processType }, JsonRequestBehavior.AllowGet);
		}


		public ActionResult TicketColumns(int id)
		{
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketColumnsIndex);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/request-items");

			return View(new TicketColumnsModel(id));
		}


		public ActionResult NewTicketColumn(int processId)
		{
			var model = new EditTicketColumnModel();
			model.ProcessId = processId;
			model.ProcessName = ProcessModel.GetProcessName(processId);

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/request-item");

			return PartialView("~/Views/Process/_EditTicketColumn.cshtml", model);
		}

		[HttpPost()]
		[ValidateAntiForgeryToken()]
		public ActionResult NewTicketColumn(EditTicketColumnModel model)
		{
			// An id of 0 means no column was picked; the form comes back with an error and Create
			// is not called.
			if (model.TicketColumnId == 0)
			{
				ModelState.AddModelError("TicketColumnId", Localization.FillInThisField);
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/request-item");

				return PartialView("~/Views/Process/_EditTicketColumn.cshtml", model);
			}

			EditTicketColumnModel.Create(model);

			return Json(model.TicketColumnId);
		}

		/// <summary>
		/// The ids string reaches DeleteColumns unparsed.
		/// </summary>
		[HttpPost()]
		public ActionResult DeleteTicketColumns(int processId, string ids)
		{
			EditTicketColumnModel.DeleteColumns(processId, ids);

			return new EmptyResult();
		}


		public ActionResult Workflow(int id, bool? showList = null)
		{
			// The list-or-diagram setting is saved only when showList is supplied; otherwise the
			// user's last choice stays.
			if (showList != null)
			{
				CurrentUserSettings.AdminProcessesListOrDiagram.Value = showList.Value;
			}
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WorkflowIndex, id);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/workflow");

			return View(new WorkflowModel(id));
		}


		public JsonResult CanDeleteState(int id)
		{
			// A null or empty error string means the state may be deleted, so ok is true and
			// message is empty.
			string error = WorkflowModel.CanDeleteState(id);

			return Json(new { ok = string.IsNullOrEmpty(error), message = error }, JsonRequestBehavior.AllowGet);
		}


		[HttpPost()]
		public ActionResult DeleteState(int id)
		{
			WorkflowModel.DeleteState(id);

			return new EmptyResult();
		}


		[HttpPost()]
		public ActionResult MoveStates(WorkflowStatesListModel states)
		{
			// Each of the three state groups is passed to Sort with its own numeric argument: 2
			// for normal states, 1001 for states after resolved, and 4000 for unusual states.
			WorkflowModel.Sort(states.NormalStates, 2);
			WorkflowModel.Sort(states.AfterResolvedStates, 1001);
			WorkflowModel.Sort(states.UnusualStates, 4000);

			return new EmptyResult();
		}


		public ActionResult EditState(int processId, int stateId, int order = 0)
		{
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

			EditStateModel model = EditStateModel.GetEditStateModel(processId, stateId, order);

			// States whose behavior is New or Closed get a 403 response. The model is loaded first
			// because the behavior id comes from it.
			if (new[] { (int)TicketStateBehavior.BehaviorId.New, (int)TicketStateBehavior.BehaviorId.Closed }.Contains(model.TicketStateBehaviorId))
			{
				return new HttpStatusCodeResult(System.Net.HttpStatusCode.Forbidden);
			}

			if (stateId == 0)
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request");
			}
			else
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/edit");
			}

			return View("~/Views/Process/EditState.cshtml", model);
		}

		[HttpPost()]
		public ActionResult EditState(EditStateModel model)
		{
			// Validation runs in two steps: first the model's own rules, then the custom column
			// values read from the request under the "CustomCols" prefix.
			model.Validate(ModelState);

			// cc keeps the CustomCols object as it was before FetchValues and CreateOrUpdate run,
			// so the catch below can put that same object back on the model.
			var cc = model.CustomCols;
			model.CustomCols.ValidateValues(ControllerContext.HttpContext, "CustomCols");

			if (ModelState.IsValid)
			{
				try
				{
					model.CustomCols.FetchValues(ControllerContext.HttpContext, "CustomCols", ModelState);
					model.CreateOrUpdate();
					// When the popup should close, control goes to PopupEmpty with the status
					// anchor; otherwise it returns to Workflow, with model.Popup passed as
					// showList.
					if (model.ClosePopupAfterFinished)
					{
						return RedirectToAction("Index", "PopupEmpty", new { id = model.StateId, section = "status", anchor = "statussuggest" });
					}
					return RedirectToAction(nameof(Workflow), "Process", new { id = model.TicketTypeId, showList = model.Popup });
				}
				catch (System.FormatException e)
				{
					// A FormatException carrying the CustomColumns marker message only restores
					// cc. Any other FormatException is added as a model-level error with an empty
					// key.
					if (e.Message.Equals(CustomColumns.ModelErrorException))
					{
						model.CustomCols = cc;
					}
					else
					{
						ModelState.AddModelError("", e);
					}
				}
				catch (Models.Exceptions.ValidationException exception)
				{
					// Validation failures from the save are tied to the field the exception names.
					ModelState.AddModelError(exception.Field, exception.Message);
				}
			}

			// Reached after invalid input or a caught save failure; it renders the form again with
			// the entered values.
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
			if (model.StateId == 0)
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request");
			}
			else
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/edit");
			}
			ViewBag.NoNav = true;

			return View("~/Views/Process/EditState.cshtml", model);
		}


		public ActionResult EditMandatoryColumns(string columns)
		{
			// Reads the column list from a JSON query value; malformed JSON makes JsonConvert
			// throw before the view is built.
			var columnsModel = JsonConvert.DeserializeObject<List<Column>>(columns);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/required-items");

			return PartialView("~/Views/Process/_EditMandatoryColumns.cshtml", columnsModel);
		}


		public ActionResult EditAllowedStates(string statesIds, int processId, int stateId)
		{
			var model = new AllowedStatesViewModel(statesIds, processId, stateId);

			return PartialView("~/Views/Process/_EditAllowedStates.cshtml", model);
		}


		public ActionResult EditMessageTemplate(string messageTemplate, int stateId, bool isDefault, bool isApproval)
		{
			var model = new MessageTemplateForm(messageTemplate, stateId, isDefault, isApproval);
			// isApproval picks the help page: the approval-message page when true, the
			// requester-notification page when false.
			ViewBag.HelpUrl = isApproval
				? Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/approval-message-template")
				: Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/requester-notification-template");

			return PartialView("~/Views/Process/_EditMessageTemplate.cshtml", model);
		}


		public JsonResult GetUsedAssignedState(int processId, int stateId)
		{
			string result = EditStateModel.GetUsedAssignedState(processId, stateId);

			return Json(new { result }, JsonRequestBehavior.AllowGet);
		}


		public JsonResult IsThereStateBetweenResolvedAndClosed(int typeId)
		{
			return Json(WorkflowModel.IsThereStateBetweenResolvedAndClosed(typeId), JsonRequestBehavior.AllowGet);
		}


		public JsonResult ValidateStateCanFollowNew(int processId, int stateId)
		{
			string result = EditStateModel.ValidateStateCanFollowNew(processId, stateId);

			return Json(new { result }, JsonRequestBehavior.AllowGet);
		}


		/// <summary>
		/// This action states its own module combination, adding advanced workflow to the
		/// service-desk module.
		/// </summary>
		[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
		public ActionResult RelatedTicketRules(int stateId)
		{
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.RelatedTicketRulesIndex, null);

			var viewModel = new RelatedTicketRulesViewModel(stateId);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation");

			return View("~/Views/Process/RelatedTicketRules.cshtml", viewModel);
		}


		[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
		public ActionResult EditRelatedTicketRule(int stateId, int? ruleId)
		{
			RelatedTicketRuleModel model = new RelatedTicketRuleModel(stateId, ruleId);
			// A null ruleId means a new rule, so the help link points at the add page instead of
			// the edit page.
			if (ruleId != null)
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit");
			}
			else
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/add");
			}
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndCancel);

			return View("~/Views/Process/EditRelatedTicketRule.cshtml", model.ViewModel);
		}

		[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAdvancedWorkflow)]
		[HttpPost()]
		public ActionResult EditRelatedTicketRule(RelatedTicketRuleViewModel viewModel)
		{
			var model = new RelatedTicketRuleModel(viewModel);

			model.Validate(ModelState);

			if (!ModelState.IsValid)
			{
				// LoadHelpers runs only on the failure path, filling what the view needs before
				// the form is rendered again.
				model.LoadHelpers();
				ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndCancel);

				if (viewModel.Id != null)
				{
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit");
				}
				else
				{
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/add");
				}
				return View("~/Views/Process/EditRelatedTicketRule.cshtml", model.ViewModel);
			}

			model.CreateOrUpdate();

			// On success control returns to the rule list of the original state, keeping the popup
			// flag.
			return RedirectToAction(nameof(RelatedTicketRules), "Process",
				new { stateId = viewModel.OriginalTicketStateId, popup = viewModel.Popup });
		}

		public ActionResult EditRuleCopyColumns(string columns, int ticketStateId, int? ticketTemplateId)
		{
			// The posted columns only say which ids are marked for copying; the columns actually
			// shown come from the template of the state's process, with 0 used when the state has
			// no process. Example: posted entries {ColumnId 5, ToCopy true} and {ColumnId 7,
			// ToCopy false} leave column 5 marked, and leave 7 and any template column not in the
			// post unmarked.
			var columnsFrom = JsonConvert.DeserializeObject<IEnumerable<RelatedTicketRuleColumnViewModel>>(columns);
			var columnsTo = RelatedTicketRuleModel.GetColumnsByTemplate(TicketState.Get(ticketStateId).TicketTypeId ?? 0, ticketTemplateId, null);

			foreach (var column in columnsTo)
			{
				column.ToCopy = columnsFrom.Any(c => c.ColumnId == column.ColumnId && c.ToCopy);
			}
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/process/detail/status-request/automatic-request-creation/edit/items-copying");

			return PartialView("~/Views/Process/_EditRuleCopyColumns.cshtml", columnsTo);
		}

		public JsonResult GetDisplayRelatedRules(int stateId)
		{
			(int count, string state) = EditStateModel.GetRelatedTicketRules(stateId);
			return Json(new { count, state }, JsonRequestBehavior.AllowGet);
		}


		public JsonResult GetSectionIdAndUserRights(int ticketTemplateId)
		{
			bool rights = false;
			// A missing template or a template with no section leaves sectionId null and rights
			// false.
			var sectionId = new TicketTemplateRepository().GetById(ticketTemplateId)?.HdSectionId;

			if (sectionId != null)
			{
				rights = RelatedTicketRuleModel.CanManageTemplateSection(sectionId.Value);
			}

			return Json(new { sectionId, rights }, JsonRequestBehavior.AllowGet);
		}


		[HttpPost()]
		public ActionResult DeleteRelatedTicketRules(string ids)
		{
			// ids is a comma-separated list such as "3,8". Select is deferred, so int.Parse runs,
			// and throws on an empty or non-numeric entry, only when DeleteRules enumerates the
			// list.
			IEnumerable<int> intIds = ids.Split(',').Select(int.Parse);
			var relatedTicketRuleService = new RelatedTicketRuleService();
			relatedTicketRuleService.DeleteRules(intIds);

			// A constant 1 tells the client the deletion finished.
			return Json(1);
		}


		/// <summary>
		/// OverrideAuthorization makes this lookup ignore the class-level authorization filter.
		/// </summary>
		[OverrideAuthorization()]
		public JsonResult SuggestStates(SuggestQueryModel model, int processId)
		{
			var states = new ProcessService();

			// "suggestion" searches states of the process by the query text. "value" turns stored
			// ids back into id/text pairs. Any other type ends in a 500 error.
			if (model.Type == "suggestion")
			{

				var result = states.FindStates(model.Query, processId)
						.Select(o => (object)new { id = o.id, text = o._TicketState });
				// No AllowGet is given here, so MVC refuses to return this JSON to a GET request.
				return Json(result);
			}
			else if (model.Type == "value")
			{
				var result = new List<object>();
				if (!string.IsNullOrEmpty(model.Query))
				{
					// The query is split on the first character of Delimiter. With ";" the query
					// "4;x;0;9" looks up states 4 and 9 and skips "x" and "0".
					foreach (var id in model.Query.Split(model.Delimiter[0]))
					{
						int intId = 0;
						if (int.TryParse(id, out intId) && intId > 0)
						{
							var state = Models.Database.TicketState.GetById(intId);
							result.Add(new { id = state.id, text = state._TicketState });
						}
					}
				}
				return Json(result);
			}
			else
			{
				throw new HttpException(500, "");
			}
		}
	}
}
