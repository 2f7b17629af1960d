/*
 * Covers three jobs for tickets: it forwards message sending to the act editor, lets the signed-in
 * person turn notifications for a ticket on or off, and serves the catalog-based new-ticket form.
 * The GET NewFromCatalog builds a NewTicketFromCatalogModel from a section and sends the user back
 * to the section catalog when that section is missing, a folder, without SLA cover or hidden.
 * Otherwise it seeds the signature, SLA, template and object and renders the form. The POST
 * rebuilds the model from the posted view model and gathers column and field checks into
 * ModelState. It creates the ticket through ticketService only when all of them pass. Each failure
 * path re-renders the form through ReturnAndPrepareViewModelNewTicket.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.SD.Model;
using Mimerex.Context;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ActNewModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Transactions;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        #region Actions

        #region Send Message

        /// <summary>
        /// Builds no message itself: it only turns the query values into a redirect to the Act
        /// controller's New action with an Email act kind.
        /// </summary>
        public ActionResult SendMessage(int Id, string Mode, string To = null, int? StateId = null, string Body = null, bool LoadFromSession = false)
        {
            // Only the presence of the popup key matters, so a request with an empty popup value
            // still counts as a popup.
            bool isPopup = Request.QueryString["popup"] != null;

            // A null Mode falls back to SendMessage, but any other text must name a SendingModes
            // member, or Enum.Parse throws before the redirect.
            Mode = Mode ?? SendingModes.SendMessage.ToString();
            SendingModes ModeT = (SendingModes)Enum.Parse(typeof(SendingModes), Mode);
            return RedirectToAction("New", "Act", new { ticketId = Id, type = tActKind.ActKind.Email, Mode = ModeT, To, StateId, Body, LoadFromSession, Popup = isPopup });
        }
        #endregion

        /// <summary>
        /// Subscribes the person to the ticket's notifications and echoes the ticket id back to the
        /// caller.
        /// </summary>
        public int GetNotifications(int personId, int ticketId)
        {
            // A person may only change their own subscription, so a personId other than the
            // signed-in one ends the request with 403 Forbidden.
            if (personId != PersonPrincipal.CurrentPersonId)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            SubscriberModel.GetNotifications(personId, ticketId);
            return ticketId;
        }

        public int CancelNotifications(int personId, int ticketId)
        {
            if (personId != PersonPrincipal.CurrentPersonId)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            SubscriberModel.CancelNotifications(personId, ticketId);
            return ticketId;
        }

        /// <summary>
        /// Does the same as CancelNotifications, but it redirects to the ticket page rather than
        /// returning the id, so a plain link can use it.
        /// </summary>
        public ActionResult CancelNotificationsMail(int personId, int ticketId)
        {
            if (personId != PersonPrincipal.CurrentPersonId)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            SubscriberModel.CancelNotifications(personId, ticketId);
            return RedirectToAction("Index", new { id = ticketId });
        }

        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetFormCaption(int? actSectionId, string caption)
        {
            // Sets the dialog commands to submit, OK and attachment on each call, whichever
            // caption is built below.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            string sCaption = "";
            bool isRequest = true;

            // The caption counts as linked only when the localized Linked word appears after the
            // first character; at position 0 or when it is absent, it stays a plain request. A
            // null caption throws here.
            if (caption.IndexOf(Localization.Linked) > 0)
            {
                isRequest = false;
            }

            // With no section the caption uses the generic Request word, for example "New -
            // Request" or "New Linked - Request".
            if (!actSectionId.HasValue)
            {
                if (isRequest)
                {
                    sCaption = Localization.New + " - " + Localization.Request;
                }
                else
                {
                    sCaption = Localization.New + " " + Localization.Linked + " - " + Localization.Request;
                }
            }
            else
            {
                string ticketTypeLoc = "";
                using (ScopeInfo scopeInfo = ConnectionScope.Get())
                {
                    // Reads the localized ticket type name of the section in the current person's
                    // locale; taking element 0 throws when the query returns no row.
                    ticketTypeLoc = scopeInfo.Connection.Query<string>(@"
                            SELECT tt.LocalizedType
                            from vTicketTypeLoc tt
                            INNER JOIN tHdSection ss ON ss.TicketTypeId=id
                            where ss.iHdSectionId = @id AND tt.TicketTypeLocaleId = @iLocaleId",
                                param: new { id = actSectionId.Value, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                                transaction: scopeInfo.Transaction)
                                .ToList()[0];
                }
                if (isRequest)
                {
                    sCaption = Localization.New + " - " + ticketTypeLoc;
                }
                else
                {
                    sCaption = Localization.New + " " + Localization.Linked + " - " + ticketTypeLoc;
                }
            }
            // The caption and the application name go back as JSON, and GET is allowed so the
            // client script can fetch them directly.
            return Json(new { caption = sCaption, appName = PersonPrincipal.Current.ApplicationName }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Passes the object id through as a named argument, so no template or search text is set,
        /// then sets the same help URL that NewFromCatalog already set.
        /// </summary>
        public ActionResult NewFromCatalogWithObject(int? sectionId, int? objectId = null)
        {
            var result = NewFromCatalog(sectionId, objectId: objectId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            return result;
        }

        public ActionResult NewFromCatalog(int? SectionId = null, int? DefaultTemplate = null, string searchedText = "", int? objectId = null)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            if (!string.IsNullOrEmpty(searchedText))
            {
                ViewBag.SearchedText = searchedText;
            }

            // The model resolves the section from SectionId; when it finds none, the user goes
            // back to the root of the section catalog.
            NewTicketFromCatalogModel model = new NewTicketFromCatalogModel(SectionId);
            if (model.Section == null)
            {
                return RedirectToAction("SectionCatalog", "NewTicket");
            }

            // A folder section cannot hold tickets, so the catalog opens at that folder to let the
            // user pick a child section.
            if (model.Section.bHdSectionFolder)
            {
                return RedirectToAction("SectionCatalog", "NewTicket", new { Id = model.Section.iHdSectionId });
            }

            // A template passed in the URL replaces the section's default template on this model
            // instance only.
            if (DefaultTemplate != null)
            {
                model.Section.DefaultTicketTemplateId = DefaultTemplate;
            }

            // When a real section id is given, the person needs at least one SLA in it; otherwise
            // there is nothing to file the ticket under.
            if (SectionId != null && SectionId != 0 && !tPerson.HasAnySla(PersonPrincipal.CurrentPersonId, SectionId.Value))
            {
                return RedirectToAction("SectionCatalog", "NewTicket");
            }

            // The section must either be shown in the service catalog or sit directly under the
            // home page section; a null or 0 SectionId skips this check.
            if (!(SectionId == null || SectionId == 0 || model.Section.ShowInServiceCatalog || model.Section.liHdSectionParentHdSectionId == tHdSection.GetHomePageSectionId()))
            {
                return RedirectToAction("SectionCatalog", "NewTicket");
            }

            // A section with its own new-ticket URL replaces the built-in form, and the section id
            // is passed along to it.
            if (!string.IsNullOrEmpty(model.Section.sHdSectionNewHdTicketUrl))
            {
                return Redirect(Url.Static(model.Section.sHdSectionNewHdTicketUrl, new { sectionId = model.Section.iHdSectionId }));
            }

            model.SetFormCaption(model.Section.TicketTypeId);
            model.ViewModel.UserSignature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(0, model.Section.iHdSectionId);
            // With no signature, both fields become empty strings, so the view never receives null
            // for either of them.
            if (string.IsNullOrEmpty(model.ViewModel.UserSignature))
            {
                model.ViewModel.UserSignature = string.Empty;
                model.ViewModel.RequestDescription = string.Empty;
            }
            else
            {
                // The signature goes below a leading line break, so the user types above it.
                model.ViewModel.RequestDescription = "<br />" + model.ViewModel.UserSignature;
                string content;
                // Only the produced content is kept; the inline images are then moved to temporary
                // uploads tied to UniqueUploadId, so the editor can show them before the ticket
                // exists.
                tAct.GetAttachmentsNotImagesWithCID(model.ViewModel.RequestDescription, model.ViewModel.RequestDescription, new List<tDocument>(), out content);
                model.ViewModel.RequestDescription = content;
                model.ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(model.ViewModel.RequestDescription, model.ViewModel.UniqueUploadId);
            }

            // When no SLA is preset, or the person does not hold the preset one in this section,
            // the section's default SLA for the requester is used; if none is found it becomes 0,
            // which the POST later rejects.
            if (model.ViewModel.liHdTicketSlaId == 0 || !tPerson.HasSla(PersonPrincipal.CurrentPersonId, SectionId.Value, model.ViewModel.liHdTicketSlaId))
            {
                var sla = tSla.GetDefaultSla(model.ViewModel.liHdTicketUserPersonId, model.ViewModel.liHdTicketHdSectionId, 0);
                model.ViewModel.liHdTicketSlaId = sla == null ? 0 : sla.iSlaId;
            }

            // The default template is applied after the SLA is chosen, so any values it holds are
            // layered on top of the fields set above.
            if (model.Section.DefaultTicketTemplateId != null)
            {
                model.FillWithDefaultTemplate(false);
            }

            if (objectId.HasValue)
            {
                // The object id is stored in its string form in Objects, which is how the form
                // carries linked objects.
                model.ViewModel.Objects = objectId.ToString();
            }

            // The attachment command is offered only when the form has an attachments column; the
            // POST repeats this choice so the re-rendered form keeps the same commands.
            var isThereAnyAttachmentColumn = NewTicketFormColumn.IsThereAttachmentsColumn(model.ViewModel.Columns);
            var commandFrom = isThereAnyAttachmentColumn ? CommandsForPage.SubmitAndAttachment : CommandsForPage.SubmitOk;
            ViewBag.Navigation = CommandsWrapper.SetCommands(commandFrom, 0, isThereAnyAttachmentColumn);
            // Prepares the form data for the current person's locale last, once every field above
            // has been set.
            model.ViewModel.PrepareFormData(PersonPrincipal.CurrentPerson.LocaleId(), true);
            return View("~/Views/Ticket/NewFromCatalog.cshtml", model.ViewModel);
        }

        //
        // POST: /Ticket/NewFromCatalog
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult NewFromCatalog(NewTicketFromCatalogViewModel viewModel)
        {
            // Rebuilds the model from the posted data, so section, columns and SLA come from the
            // form and not from the query.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            int ticketId = 0;
            NewTicketFromCatalogModel model = new NewTicketFromCatalogModel(viewModel);
            try
            {
                // Templates are disabled for this form in every POST outcome, including the
                // re-rendered form after an error.
                ViewBag.canUseTemplates = false;

                try
                {
                    // A FormatException carrying the CustomColumns.ModelErrorException message is
                    // ignored here, while any other is added as a general model error; in both
                    // cases the checks go on so that all errors are shown together.
                    model.PrepareCustomColumns(HttpContext, ModelState);
                }
                catch (FormatException exc)
                {
                    if (!exc.Message.Equals(CustomColumns.ModelErrorException))
                    {
                        ModelState.AddModelError(string.Empty, exc);
                    }
                }
                model.ResetFaq();
                // Required columns are checked after custom columns are prepared, so the check
                // sees the parsed custom values.
                model.CheckRequiredColumns(HttpContext, ModelState);
                var isThereAnyAttachmentColumn = NewTicketFormColumn.IsThereAttachmentsColumn(model.ViewModel.Columns);
                var commandFrom = isThereAnyAttachmentColumn ? CommandsForPage.SubmitAndAttachment : CommandsForPage.SubmitOk;
                ViewBag.Navigation = CommandsWrapper.SetCommands(commandFrom, 0, isThereAnyAttachmentColumn);

                // The posted requester must be the signed-in person, or the request ends with 403
                // Forbidden.
                if (model.ViewModel.liHdTicketUserPersonId != PersonPrincipal.CurrentPersonId)
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }

                // When requested-for is on, a person must be picked before anything else is
                // checked.
                if (model.ViewModel.RequestedForEnabled)
                {
                    if (!model.ViewModel.RequestedForSuggestionHelper.HasValue)
                    {
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                        return ReturnAndPrepareViewModelNewTicket(model);
                    }
                }

                // Picking someone else is allowed only when the requester, who equals the current
                // person after the check above, has authority to request for others.
                if (model.ViewModel.RequestedForEnabled)
                {
                    if (model.ViewModel.RequestedForSuggestionHelper.HasValue && !tPerson.IsPersonTicketRequesterAuthority(model.ViewModel.liHdTicketUserPersonId))
                    {
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.RequesterIsNotTicketRequestAuthority);
                        return ReturnAndPrepareViewModelNewTicket(model);
                    }
                }

                // A ticket name is needed only when the section has no name template to generate
                // one.
                if (string.IsNullOrEmpty(model.ViewModel.sHdTicket) && string.IsNullOrEmpty(Ticket.GetTicketNameTemplate(model.ViewModel.liHdTicketHdSectionId)))
                {
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);
                    return ReturnAndPrepareViewModelNewTicket(model);
                }
                // SLA ids start at 1, so the 0 set by the GET when no default exists is caught
                // here.
                if (model.ViewModel.liHdTicketSlaId < 1)
                {
                    ModelState.AddModelError("liHdTicketSlaId", Localization.ChooseSla);
                    return ReturnAndPrepareViewModelNewTicket(model);
                }
                // A shared requester must pass its own validation, and the error is keyed to the
                // name field.
                if (model.ViewModel.IsRequesterShared && !model.ViewModel.SharedPerson.Validate())
                {
                    ModelState.AddModelError("SharedPerson.name", Localization.EnterNameAndSurname);
                    return ReturnAndPrepareViewModelNewTicket(model);
                }

                // Cost is validated only when it exists and is visible; its ValidationException
                // names the field to mark.
                if (model.ViewModel.Cost != null && model.ViewModel.Cost.Visible)
                {
                    try
                    {
                        model.ViewModel.Cost.TryValidate();
                    }
                    catch (ValidationException exc)
                    {
                        ModelState.AddModelError(exc.Field, exc.Message);
                        return ReturnAndPrepareViewModelNewTicket(model);
                    }
                }

                // Errors gathered earlier, from custom columns, required columns or cost, stop the
                // request before the ticket is created.
                if (!ModelState.IsValid)
                {
                    return ReturnAndPrepareViewModelNewTicket(model);
                }

                // by POST
                ticketId = ticketService.CreateTicket(model.ViewModel, model.CustomColumns, Url);
            }
            catch (RequiredFieldsException exc)
            {
                // Each missing field is mapped to the ModelState key its input uses: linked
                // objects go to Objects.ObjectId, custom columns to both their value key and
                // column key, and the rest to the column name.
                if (exc.Fields != null && exc.Fields.Any())
                {
                    foreach (StateRequiredColumnModel field in exc.Fields)
                    {
                        if (field.sTable == "tHdTicket" && field.sColumn == "Objects")
                        {
                            ModelState.AddModelError("Objects.ObjectId", string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                        else if (field.sTable == "tHdTicketCust")
                        {
                            ModelState.AddModelError("custom." + field.sColumn + ".Value", string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                            ModelState.AddModelError("custom." + field.sColumn, string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                        else
                        {
                            ModelState.AddModelError(field.sColumn, string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                    }
                }
                else
                {
                    // With no field list, only a general message is shown for the whole form.
                    ModelState.AddModelError("", exc.GetNewTicketMessage());
                }
                return ReturnAndPrepareViewModelNewTicket(model);
            }
            catch (FormatException exc)
            {
                // Uses the same filter as during column preparation, but here the form is
                // re-rendered at once.
                if (!exc.Message.Equals(CustomColumns.ModelErrorException))
                {
                    ModelState.AddModelError(string.Empty, exc);
                }
                return ReturnAndPrepareViewModelNewTicket(model);
            }
            catch (ValidationException exc)
            {
                ModelState.AddModelError(exc.Field, exc.Message);
                return ReturnAndPrepareViewModelNewTicket(model);
            }
            // Reached only after creation succeeds; the new ticket id is added to the performance
            // headers of the response.
            Infrastructure.PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.CreateTicket, new List<AppOperationData>
            {
                new AppOperationData("TicketId", ticketId)
            }, this);

            // The TempData flag lasts until the next request reads it, so the ticket page shows
            // the first-time notification message just once.
            TempData["ShowFirstTimeNotificationForRequester"] = true;
            return RedirectToAction("Index", new { id = ticketId });
        }

        /// <summary>
        /// Shared by every failure path of the POST: it prepares the form data again, reloads the
        /// section's scripts and renders the view with the posted values and collected errors.
        /// </summary>
        private ActionResult ReturnAndPrepareViewModelNewTicket(NewTicketFromCatalogModel model)
        {
            model.ViewModel.PrepareFormData(PersonPrincipal.CurrentPerson.LocaleId(), true);
            model.LoadJavascript(model.ViewModel.liHdTicketHdSectionId);
            return View(model.ViewModel);
        }

        #endregion
    }
}
