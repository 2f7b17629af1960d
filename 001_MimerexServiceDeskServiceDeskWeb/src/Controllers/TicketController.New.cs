/*
 * Handles creating a ticket from the web form, for the part of the ticket controller shown here.
 * ChangeSection rebuilds the new-ticket column form for another section and returns it as JSON.
 * Before doing so it either fills the form from a template, carries over custom values the user
 * already entered, or starts blank with the user's signature. The default-mode New validates the
 * posted form into ModelState, shows the form again on any error, and otherwise creates the ticket
 * through ticketService and redirects. UseTicketTemplate opens the template picker, and
 * PriorityCalculator computes a priority from impact and urgency, unless the section shows neither
 * column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.API.Common.Model.AccessRoles;
using Mimerex.API.Common.Model.Contacts;
using Mimerex.API.Common.Model.PageActions;
using Mimerex.API.Core.Consts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.SD.Model;
using static Mimerex.Global.Performance.Models.AppOperation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Helpers.Extentions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AttachmentHandling;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Managers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Proxy.ExtraData;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.RangeFilterTables;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Activity;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Configuration.SectionCustom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Properties;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.ApiViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Helpers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Helpers.SDRights;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Activity;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SDDashboard;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class TicketController : Infrastructure.Controller
    {
        [HttpPost]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult ChangeSection(RecordTicketViewModel data, int targetTicketTemplate, bool useTargetTicketTemplate)
        {
            // The model is built from the requester and target section ids in the posted data, so
            // its view model holds the new section's defaults, not the posted form values.
            var model = new RecordTicketModel(data.liHdTicketUserPersonId, data.liHdTicketHdSectionId);
            // The signature is chosen by the resolved section id. When the section could not be
            // loaded, it uses the requester's last-used service instead.
            model.ViewModel.UserSignature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(0, model.Section?.iHdSectionId ?? tPerson.GetLastUsedService(model.ViewModel.liHdTicketUserPersonId));

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/move-to-another-service");
            // The upload id and objects are copied from the post so attachments and linked objects
            // survive the section switch.
            model.ViewModel.UniqueUploadId = data.UniqueUploadId;
            model.ViewModel.Objects = data.Objects;

            // Overriding DefaultTicketTemplateId on the loaded section makes the later
            // FillWithDefaultTemplate use the caller's template. This only happens for a positive
            // id and a found section.
            if (targetTicketTemplate > 0 && model.Section != null)
                model.Section.DefaultTicketTemplateId = targetTicketTemplate;

            // These columns belong to the new section's ticket type. They set the target layout
            // and also filter which carried-over custom values are kept.
            model.ViewModel.Columns = tHdSection.NewTicketTypeColumns(data.liHdTicketHdSectionId);

            // The first branch needs both a default template id, from the section or from the
            // override above, and useTargetTicketTemplate. If the flag is false, the user's input
            // is kept. If the flag is true but no template exists, a blank form with the signature
            // is used.
            if (model.Section?.DefaultTicketTemplateId.HasValue == true && useTargetTicketTemplate)
            {
                model.FillWithDefaultTemplate(false);
                // The posted data is replaced entirely by the template-filled view model.
                // IsTemplateUsed travels back in the JSON.
                data = model.ViewModel;
                data.IsTemplateUsed = true;
            }
            else if (!useTargetTicketTemplate)
            {
                // A second model built from the posted data reads the custom column values the
                // user typed into the old form out of the request.
                var helperModel = new RecordTicketModel(data);
                helperModel.PrepareCustomColumns(HttpContext, ModelState);

                // Only values whose column also exists in the new section survive. For example, if
                // the old section had columns 5 and 7 and the new one has 7 and 9, only the value
                // of 7 is carried over.
                var newSectionColumns = model.ViewModel.Columns.Select(t => t.ColumnId).ToList();
                var customValues = helperModel.CustomColumns.Values.Where(x => newSectionColumns.Contains(x.Column.iColumnId)).ToList();

                var columnList = model.ViewModel.Columns.ToList();
                foreach (var x in customValues)
                {
                    var column = model.ViewModel.Columns.First(d => d.ColumnId == x.Column.iColumnId);
                    if (column != null)
                    {
                        // The column is removed and added back with ValueFromTemplate set, so the
                        // form prefills it. This changes the list order, which the OrderBy below
                        // restores.
                        columnList.Remove(column);
                        column.ValueFromTemplate = x.Value;
                        columnList.Add(column);
                    }
                }
                // In this branch every other posted field stays as the user entered it, and only
                // Columns is replaced.
                data.Columns = columnList.OrderBy(x => x.Order);
            }
            else
            {
                data = model.ViewModel;

                if (!string.IsNullOrEmpty(data.UserSignature))
                {
                    //Vloženie podpisu do requestDescription.
                    data.RequestDescription = data.RequestDescription + (string.IsNullOrEmpty(data.RequestDescription) ? "<br />" : "") + "<p />" + data.UserSignature;
                    var description = data.RequestDescription;
                    var documents = new List<tDocument>();
                    // The description returned through the out parameter replaces the one with the
                    // signature appended.
                    tAct.GetAttachmentsNotImagesWithCID(data.RequestDescription, data.RequestDescription, documents, out description);
                    data.RequestDescription = description;
                    // Inline images are rewritten against the current upload id so temporary
                    // uploads still resolve in the editor.
                    data.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(data.RequestDescription, data.UniqueUploadId);
                }
            }

            // Every branch passes its columns through the section-specific preparation before
            // rendering.
            data.Columns = NewTicketFormColumn.PrepareCustomColumns(data.liHdTicketHdSectionId, data.Columns);
            // Whatever branch ran, the SLA sent back is the one from the model built for the
            // target section.
            data.liHdTicketSlaId = model.ViewModel.liHdTicketSlaId;//we want to keep sla while changing section

            // MVC input helpers prefer ModelState values over the model. Clearing it stops
            // old-section posted values and errors from overriding what this partial renders.
            ModelState.Clear();

            var partialView = RenderPartialView("~/Views/Ticket/_NewTicketFromCatalogColumns.cshtml", data);

            return Json(new { Html = partialView, AutomaticScript = data.Javascript, data.SolverPersonId, data.IsTemplateUsed, data.SolverGroupId });
        }

        [HttpPost]
        [RequireMode("objects")]//create ticket
        public ActionResult New(PostNewTicketViewModel model)
        {
            // All fields of the posted model are forwarded one by one to the New overload that
            // takes them as separate parameters.
            var result = New(model.LinkedTicketId, model.RelCompositeId, model.CopyValues, model.PersonId, model.TicketTemplateId, model.Objects, model.SectionId, model.SlaId, model.PhoneNumber);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            return result;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("default")]
        public ActionResult New(RecordTicketViewModel viewModel)
        {
            // This overload carries RequireMode "default", while the one above carries "objects".
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");

            // This holds the id of the created ticket and stays 0 until CreateTicket returns.
            int result = 0;
            var model = new RecordTicketModel(viewModel);

            try
            {
                // Navigation is set before validation so that a form shown again after errors
                // still has its page commands.
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewTicket, PersonPrincipal.CurrentPersonId);
                ViewBag.canUseTemplates = true;

                try
                {
                    // The custom column definitions are prepared before their posted values are
                    // fetched. The catch below ignores a FormatException carrying
                    // CustomColumns.ModelErrorException, records any other as a model error, and
                    // lets validation continue.
                    model.PrepareCustomColumns(HttpContext, ModelState);
                    model.CustomColumns.FetchValues(ControllerContext.HttpContext, "Custom", ModelState);
                }
                catch (FormatException ex)
                {
                    if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                        ModelState.AddModelError(string.Empty, ex);
                }


                // Required columns are checked after fetching, so their values are present in
                // CustomColumns.
                model.CheckRequiredColumns(HttpContext, ModelState);

                // The section must be a real, selectable one: an id of at least 1, not a folder,
                // and with no redirect target. Section is only read when the id passed the first
                // test.
                if (model.ViewModel.liHdTicketHdSectionId < 1 || model.Section.bHdSectionFolder || model.Section.TargetHdSectionId != null)
                    ModelState.AddModelError("liHdTicketHdSectionId", Localization.ChooseSection);

                // A name is required only when the section has no name template to generate one.
                if (string.IsNullOrEmpty(model.ViewModel.sHdTicket) && string.IsNullOrEmpty(Mimerex.API.SD.Ticket.GetTicketNameTemplate(model.ViewModel.liHdTicketHdSectionId)))
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);

                // The SLA must be positive and available to the requester in this section.
                if (model.ViewModel.liHdTicketSlaId < 1 || !tPerson.HasSla(model.ViewModel.liHdTicketUserPersonId, model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketSlaId))
                    ModelState.AddModelError("liHdTicketSlaId", Localization.ChooseSla);

                if (string.IsNullOrEmpty(model.ViewModel.RequesterContacts.sPerson))
                    ModelState.AddModelError("RequesterContacts.sPerson", Localization.EnterNameAndSurname);

                // When the current user records a ticket for someone else, an act kind must be
                // picked, and -1 means none was chosen.
                if (PersonPrincipal.CurrentPersonId != model.ViewModel.liHdTicketUserPersonId && model.ViewModel.StartingActKind == -1)
                    ModelState.AddModelError("StartingActKind", Localization.ChooseActKind);

                if (model.ViewModel.RequestedForEnabled)
                {
                    // At most one error is added here: a missing person, that person lacking the
                    // SLA, or the requester lacking requester authority, in that order.
                    if (!model.ViewModel.RequestedForSuggestionHelper.HasValue)
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                    else if (!tPerson.HasSla(model.ViewModel.RequestedForSuggestionHelper.Value, model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketSlaId))
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.RequestedForNoSLA);
                    else if (model.ViewModel.RequestedForSuggestionHelper.HasValue
                        && !tPerson.IsPersonTicketRequesterAuthority(model.ViewModel.liHdTicketUserPersonId))
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.RequesterIsNotTicketRequestAuthority);
                }

                if (model.ViewModel.Assign)
                {
                    // A solver group is required only when the section offers solver groups to
                    // this requester.
                    if (tRole.GetSolverGroups(model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketUserPersonId, 0, false, "").Any() && model.ViewModel.SolverGroupId == null)
                        ModelState.AddModelError("SolverGroupId", Localization.ChooseSolverGroup);

                    if (model.ViewModel.SolverAssignMode == RecordTicketViewModel.AssignType.AssignmentGroupLevel2 && model.ViewModel.SolverPersonId == null)
                        ModelState.AddModelError("SolverPersonId", Localization.ChoosePerson);

                    // Level 1 assignment drops any chosen person, so the ticket goes to the group
                    // only.
                    if (model.ViewModel.SolverAssignMode == RecordTicketViewModel.AssignType.AssignmentGroupLevel1)
                        model.ViewModel.SolverPersonId = null;
                }

                // Cost is validated only when the cost block is shown. Its ValidationException
                // becomes a field error instead of leaving the method.
                if (model.ViewModel.Cost != null && model.ViewModel.Cost.Visible)
                {
                    try
                    {
                        model.ViewModel.Cost.TryValidate();
                    }
                    catch (ValidationException ex)
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                    }
                }

                // Any error found above shows the same form again without creating anything.
                if (ModelState.IsValid == false)
                    return View(model.ViewModel);

                result = ticketService.CreateTicket(model.ViewModel, model.CustomColumns, Url);
            }
            catch (RequiredFieldsException ex) when (ex.Fields != null && ex.Fields.Any())
            {
                if (ex.Fields == null || !ex.Fields.Any())
                {
                    ModelState.AddModelError("", ex.GetNewTicketMessage());
                    return View(model.ViewModel);
                }

                // Each missing field is mapped to the ModelState key the form uses: Objects
                // becomes Objects.ObjectId, custom table columns use custom-prefixed keys, and
                // other columns use their own name.
                foreach (var column in ex.Fields)
                    if (column.sTable == "tHdTicket" && column.sColumn == "Objects")
                        ModelState.AddModelError("Objects.ObjectId", string.Format(Localization.FieldIsMandatory, column.LocalizedTitle));
                    else if (column.sTable == "tHdTicketCust")
                    {
                        // The error is added under both the value key and the column key, so it
                        // shows on the editor and at column level.
                        ModelState.AddModelError("custom." + column.sColumn + ".Value", string.Format(Localization.FieldIsMandatory, column.LocalizedTitle));
                        ModelState.AddModelError("custom." + column.sColumn, string.Format(Localization.FieldIsMandatory, column.LocalizedTitle));
                    }
                    else
                        ModelState.AddModelError(column.sColumn, string.Format(Localization.FieldIsMandatory, column.LocalizedTitle));

                return View(model.ViewModel);
            }
            catch (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.RequiredFieldsException ex)
            {
                ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                return View(model.ViewModel);
            }
            catch (FormatException ex)
            {
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                    ModelState.AddModelError(string.Empty, ex);

                return View(model.ViewModel);
            }
            catch (ValidationException ex)
            {
                //Validačné exceptiony by sa nemali objavovať pri odosielaní formuláru
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model.ViewModel);
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // SOAP faults are shown as a summary error on the form again.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model.ViewModel);
            }


            // Popup mode closes with an empty popup view. It returns before the performance
            // headers and the redirect.
            if (model.ViewModel.Popup)
            {
                return View("PopupEmpty");
            }

            // Performance headers record the NewTicket operation with the new ticket id.
            PerformanceHelper.AddPerformanceHeaders(
                Response,
                OperationType.NewTicket,
                new List<Global.Performance.Models.AppOperationData>() { new Global.Performance.Models.AppOperationData("TicketId", result) },
                this);

            // The user is redirected to the new ticket only if they can read it, otherwise to the
            // ticket list.
            if (PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(result))
                return RedirectToAction("Index", new { id = result });

            return RedirectToAction("Index", "Tickets");
        }

        #region CatalogServiceUseTemplate
        //pouzitie sablon v tiketoch
        public ActionResult UseTicketTemplate(int? requesterId, int? linkedTicketId, int? relCompositeId, bool showWarningBeforeOk = false, bool serviceCatalogueUsed = false, bool selectAllTemplates = false)
        {
            UseTicketTemplateModel model;
            // When requesterId is given, the model is built for that requester and
            // selectAllTemplates is not passed. Otherwise the current person is used with
            // selectAllTemplates.
            if (requesterId != null)
            {
                model = new UseTicketTemplateModel(requesterId.Value);
                ViewBag.selectedRequester = requesterId;
            }
            else
            {
                model = new UseTicketTemplateModel(PersonPrincipal.CurrentPersonId, selectAllTemplates);
                ViewBag.selectedRequester = PersonPrincipal.CurrentPersonId;
            }
            // The linked ticket and composite ids are set only when supplied, otherwise the
            // model's own values stay.
            if (linkedTicketId != null)
            {
                model.LinkedTicketId = linkedTicketId.Value;
            }
            if (relCompositeId != null)
            {
                model.RelCompositeId = relCompositeId.Value;
            }
            model.Grid.ServiceCatalogueUsed = serviceCatalogueUsed;
            model.ShowWarningBeforeOk = showWarningBeforeOk;
            return PartialView("_UseTicketTemplate", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UseTicketTemplate(UseTicketTemplateModel model)
        {
            return new EmptyResult();
        }
        #endregion


        /// <summary>
        /// The query returns 1 when the section's ticket type includes a non-removed tHdTicket
        /// column named Impact or Urgency, and 0 otherwise. The connection scope is disposed when
        /// the method returns.
        /// </summary>
        public static bool isSectionShowingImpactOrUrgency(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
              return ((IEnumerable<bool>)scope.Connection.Query<bool>(@"
                    SELECT CAST(CASE WHEN COUNT(tc.sColumn) > 0 THEN 1 ELSE 0 END AS bit)
			        FROM tColumn tc 
			            JOIN TicketTypeColumn ttc ON tc.iColumnId = ttc.ColumnId AND tc.sColumn IN('Impact', 'Urgency') 
			            JOIN tHdSection sect ON ttc.TicketTypeId = sect.TicketTypeId 
                    WHERE sect.iHdSectionId = @sectionId AND tc.sTable = 'tHdTicket' AND tc.Removed IS NULL", new { sectionId }, scope.Transaction)).FirstOrDefault<bool>();
        }

        #region Priority
        /// <summary>
        /// A positive sectionId whose section shows neither Impact nor Urgency yields the default
        /// priority, whatever ids were passed. With sectionId 0, the check is skipped, and a
        /// missing id uses tColumn.ImpactUrgencyDefault. The result is served to GET requests as
        /// JSON.
        /// </summary>
        public JsonResult PriorityCalculator(int? impactColumnValueId, int? urgencyColumnValueId, int sectionId = 0)
        {
            int priority;
            if (sectionId > 0 && !isSectionShowingImpactOrUrgency(sectionId))
                priority = TicketPriority.Default();
            else
                priority = TicketPriority.PriorityCalculator(impactColumnValueId ?? tColumn.ImpactUrgencyDefault, urgencyColumnValueId ?? tColumn.ImpactUrgencyDefault);
            return Json(priority, JsonRequestBehavior.AllowGet);
        }
        #endregion
    }
}
