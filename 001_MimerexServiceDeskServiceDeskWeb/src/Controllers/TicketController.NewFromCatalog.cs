/*
 * Handles two steps of creating a ticket: the POST NewFromCatalog action checks a submitted
 * catalog form and creates the ticket, and the GET New action builds the first new-ticket form.
 * NewFromCatalog wraps the form in a NewTicketFromCatalogModel, prepares and checks its columns,
 * then runs a chain of guards that re-render the form at the first failure. It calls
 * ticketService.CreateTicket only when ModelState is still valid and turns known exceptions into
 * ModelState errors. New picks a RecordTicketModel constructor from the parameters it receives,
 * then adds, in order, guest contacts, an access check, an external-URL redirect, signatures,
 * section and SLA defaults, columns and navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Kontroler pro modul tiketových požadavků
    /// </summary>
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Vytvoření nového požadavku pomocí formuláře vyplněného uživatelem.
        /// </summary>
        /// <param name="viewModel">Ticket form</param>
        /// <returns>Redirect to created ticket form</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult NewFromCatalog(NewTicketFromCatalogViewModel viewModel)
        {
            // Set before any early return, so every re-rendered form keeps the help link.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            // Stays 0 unless CreateTicket runs; every path that skips it returns a view, so the
            // redirect at the end always gets the created id.
            int ticketId = 0;
            Models.Ticket.NewTicketFromCatalogModel model = new Models.Ticket.NewTicketFromCatalogModel(viewModel);
            try
            {
                // Templates are offered on the GET New form but are switched off when this form is
                // re-rendered.
                ViewBag.canUseTemplates = false;
                try
                {
                    model.PrepareCustomColumns(HttpContext, ModelState);
                }
                catch (FormatException e)
                {
                    // A FormatException whose message equals CustomColumns.ModelErrorException
                    // adds no error; any other one becomes a form-level error. Validation then
                    // continues.
                    if (!e.Message.Equals(Models.Database.CustomColumns.ModelErrorException))
                    {
                        ModelState.AddModelError(string.Empty, e);
                    }
                }
                model.ResetFaq();
                model.CheckRequiredColumns(HttpContext, ModelState);
                // The attachment column picks the command set and is passed as the third argument.
                bool hasAttachmentColumn = Models.Database.NewTicketFormColumn.IsThereAttachmentsColumn(model.ViewModel.Columns);
                ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(
                    hasAttachmentColumn ? Models.Commands.CommandsForPage.NewFromCatalogAttachment : Models.Commands.CommandsForPage.NewFromCatalog,
                    0, hasAttachmentColumn);

                // The first check needs a requester to be chosen. Only then does the second check
                // ask whether the selected person, liHdTicketUserPersonId, may request tickets, so
                // the two errors never both show.
                if (model.ViewModel.RequestedForEnabled)
                {
                    if (model.ViewModel.RequestedForSuggestionHelper == null)
                    {
                        ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                        return View(model.ViewModel);
                    }
                }
                if (model.ViewModel.RequestedForEnabled)
                {
                    if ((model.ViewModel.RequestedForSuggestionHelper != null) && !Models.Database.tPerson.IsPersonTicketRequesterAuthority(model.ViewModel.liHdTicketUserPersonId))
                    {
                        ModelState.AddModelError("RequestedForSuggestionHelper", Resources.Localization.RequesterIsNotTicketRequestAuthority);
                        return View(model.ViewModel);
                    }
                }
                // A ticket name is required only when the section has no name template. An empty
                // sHdTicket passes if GetTicketNameTemplate for the section returns text.
                if (string.IsNullOrEmpty(model.ViewModel.sHdTicket) && String.IsNullOrEmpty(Ticket.GetTicketNameTemplate(model.ViewModel.liHdTicketHdSectionId)))
                {
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);
                    return View(model.ViewModel);
                }
                // An SLA id of 0 or below means none was chosen.
                if (model.ViewModel.liHdTicketSlaId < 1)
                {
                    ModelState.AddModelError("liHdTicketSlaId", Localization.ChooseSla);
                    return View(model.ViewModel);
                }
                // The shared person's name is validated only when the requester is marked as
                // shared.
                if (model.ViewModel.IsRequesterShared && !model.ViewModel.SharedPerson.Validate())
                {
                    ModelState.AddModelError("SharedPerson.name", Localization.EnterNameAndSurname);
                    return View(model.ViewModel);
                }
                if ((model.ViewModel.Cost != null) && model.ViewModel.Cost.Visible)
                {
                    // Cost is checked only when present and visible. TryValidate reports failure
                    // by throwing ValidationException, whose Field becomes the ModelState key.
                    try
                    {
                        model.ViewModel.Cost.TryValidate();
                    }
                    catch (ValidationException ex)
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                        return View(model.ViewModel);
                    }
                }
                // ModelState can hold errors even when no guard returned, from
                // PrepareCustomColumns, CheckRequiredColumns or the swallowed FormatException, and
                // then the ticket is not created.
                if (ModelState.IsValid)
                {
                    ticketId = ticketService.CreateTicket(model.ViewModel, model.CustomColumns, Url);
                }
                else
                {
                    return View(model.ViewModel);
                }
            }
            catch (RequiredFieldsException e)
            {
                // Each missing field gets a key that matches its form input. Example: a
                // tHdTicketCust column "Priority" gets errors under both "custom.Priority.Value"
                // and "custom.Priority". Objects maps to "Objects.ObjectId", and other columns use
                // the bare column name.
                if ((e.Fields != null) && e.Fields.Any())
                {
                    foreach (Mimerex.API.SD.Model.StateRequiredColumnModel f in e.Fields)
                    {
                        if (f.sTable == "tHdTicket" && f.sColumn == "Objects")
                        {
                            ModelState.AddModelError("Objects.ObjectId", string.Format(Resources.Localization.FieldIsMandatory, f.LocalizedTitle));
                        }
                        else if (f.sTable == "tHdTicketCust")
                        {
                            ModelState.AddModelError("custom." + f.sColumn + ".Value", string.Format(Resources.Localization.FieldIsMandatory, f.LocalizedTitle));
                            ModelState.AddModelError("custom." + f.sColumn, string.Format(Resources.Localization.FieldIsMandatory, f.LocalizedTitle));
                        }
                        else
                        {
                            ModelState.AddModelError(f.sColumn, string.Format(Resources.Localization.FieldIsMandatory, f.LocalizedTitle));
                        }
                    }
                }
                else
                {
                    // With no field list, the exception's own message is shown as one form-level
                    // error.
                    ModelState.AddModelError("", e.GetNewTicketMessage());
                }

                return View(model.ViewModel);
            }
            catch (FormatException ex)
            {
                // Same filter as the inner catch, for a FormatException raised by a later step.
                if (!ex.Message.Equals(Models.Database.CustomColumns.ModelErrorException))
                {
                    ModelState.AddModelError(string.Empty, ex);
                }
                return View(model.ViewModel);
            }
            catch (ValidationException ex) {
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model.ViewModel);
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // The SOAP fault message is shown as a form-level error instead of failing the
                // request.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model.ViewModel);
            }

            // Performance headers are added only on success and carry the new ticket id.
            PerformanceHelper.AddPerformanceHeaders(Response, Global.Performance.Models.AppOperation.OperationType.NewTicket,
                new List<Global.Performance.Models.AppOperationData>()
                {
                    new Global.Performance.Models.AppOperationData("TicketId", ticketId)
                }, this);

            // TempData keeps this flag across the redirect, so the ticket page can read it once.
            TempData["ShowFirstTimeNotificationForRequester"] = true;

            return RedirectToAction("Index", new { id = ticketId });
        }

        /// <summary>
        /// Vytvoření nového tiketového požadavku
        /// </summary>
        /// <param name="linkedTicketId">Id navazujícího tiketu, pokud je v URL</param>
        /// <param name="relCompositeId">CompositeId vztahu, pokud je v dotazu</param>
        /// <param name="copyValues">Příznak, zda se mají kopírovat hodnoty, pokud se jedná o prolinkování tiketu</param>
        /// <param name="personId">Id zadavatelské osoby, pokud je v dotazu (Id uživatele)</param>
        /// <param name="ticketTemplateId">ID šablony, pokud je volána z dotazu</param>
        /// <param name="objects">Seznam objektů oddělených čárkou (v případě volání z jiných modulů, jinak je parametr null)</param>
        /// <param name="sectionId">ID služby</param>
        /// <param name="slaId">ID smlouvy o úrovni služeb SLA</param>
        /// <param name="phoneNumber">Telefonní číslo</param>
        /// <returns>Formulář pro vytvoření požadavku na tiket</returns>
        public ActionResult New(int? linkedTicketId, int? relCompositeId, bool? copyValues, int? personId, int? ticketTemplateId, string objects = null, int? sectionId = null, int? slaId = null, string phoneNumber = null)
        {
            Models.Ticket.RecordTicketModel model;

            // Starts with no section and no SLA; only the objects branch below can fill it.
            Models.Nodes.NodeSectionSlaStruct nodeSectionSla = new Models.Nodes.NodeSectionSlaStruct
            {
                hasSection = false,
                hasSla = false
            };

            // A section that is a folder cannot hold tickets, so the user is sent to browse the
            // catalog inside it.
            if (sectionId != null && Models.Database.tHdSection.IsItSectionFolder(sectionId.Value))
            {
                return RedirectToAction("SectionCatalog", "NewTicket",
                    new { sectionId = sectionId });
            }
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            // When a section is given without a template, that section's default template, if any,
            // is used.
            if (ticketTemplateId == null && sectionId != null)
            {
                ticketTemplateId = Models.Database.tHdSection.GetDefaultTemplateId(sectionId.Value);
            }
            // Template path, skipped when copying values. A missing personId becomes the current
            // user, which also lets the access check below pass.
            if (ticketTemplateId != null && copyValues != true)
            {
                if (personId == null)
                {
                    personId = PersonPrincipal.CurrentPersonId;
                }
                model = new Models.Ticket.RecordTicketModel(ticketTemplateId.Value, personId.Value);
                if (sectionId != null)
                {
                    model.SetSectionId(sectionId.Value);
                }

                // Linked-ticket data is attached here only on the template path; the relation is
                // loaded only when a linked ticket is present too.
                if (linkedTicketId != null)
                {
                    model.ViewModel.LinkedTicketId = linkedTicketId.Value;
                    model.ViewModel.LinkedTicketTagName = model.LinkedTicketTagName;
                    if (relCompositeId != null)
                    {
                        model.ViewModel.Relation = Models.RelationModel.GetByCompositeId(relCompositeId.Value);
                    }
                }
            }
            else
            {
                // Without a template, the constructor is chosen by priority: linked ticket first,
                // then phone number, then person and section.
                if (linkedTicketId != null)
                {
                    model = new Models.Ticket.RecordTicketModel(linkedTicketId.Value, copyValues ?? false, personId, sectionId);
                    if (relCompositeId != null)
                    {
                        model.ViewModel.Relation = Models.RelationModel.GetByCompositeId(relCompositeId.Value);
                    }
                }
                else if (!string.IsNullOrEmpty(phoneNumber))
                {
                    model = new Models.Ticket.RecordTicketModel(phoneNumber);
                }
                else
                {
                    if (!string.IsNullOrEmpty(objects))
                    {
                        // A single object may stand for a person's sub-node. For example, objects
                        // "15" makes the person found for sub-node 15 the requester when that id
                        // is non-zero, while "15,16" keeps personId. int.Parse throws on a
                        // non-numeric value.
                        string[] aObjects = objects.Split(',');
                        if(aObjects.Length == 1)
                        {
                            int personIdBySubNodeId = Models.Database.tPerson.GetPersonIdBySubNodeId(int.Parse(aObjects[0]));
                            if (personIdBySubNodeId != 0)
                            {
                                personId = personIdBySubNodeId;
                            }
                        }
                        // With no person, 0 is passed as the person id.
                        nodeSectionSla = Models.Nodes.NodeSectionSla.GetSectionSLAFromObjects(objects, personId.GetValueOrDefault());
                    }
                    model = new Models.Ticket.RecordTicketModel(personId, sectionId);
                }
            }
            // Stored for every branch so that the form keeps the objects it was opened with.
            if (!string.IsNullOrEmpty(objects))
            {
                model.ViewModel.Objects = objects;
            }

            var data = Session["UserContactDetails"] as Models.UserContactsModel;
            // Contact details are copied from the session only when the requester is the guest
            // person and the session holds data.
            if (model.ViewModel.liHdTicketUserPersonId == Models.Database.tPerson.GetGuestPersonId() && data != null)
            {
                model.ViewModel.RequesterContacts.sPerson = data.sPerson;
                model.ViewModel.RequesterContacts.sPersonEmail = data.sPersonEmail;
                model.ViewModel.RequesterContacts.Email2 = data.Email2;
                model.ViewModel.RequesterContacts.sPersonPhone = data.sPersonPhone;
                model.ViewModel.RequesterContacts.Phone2 = data.Phone2;
                model.ViewModel.RequesterContacts.sPersonMobile = data.sPersonMobile;
                model.ViewModel.RequesterContacts.sPersonCompany = data.sPersonCompany;
                model.ViewModel.RequesterContacts.sPersonDepartment = data.sPersonDepartment;
                model.ViewModel.RequesterContacts.sPersonOffice = data.sPersonOffice;
                model.ViewModel.RequesterContacts.sPersonWorkPosition = data.sPersonWorkPosition;
                model.ViewModel.RequesterContacts.mPersonContact = data.mPersonContact;
            }

            ViewBag.canUseTemplates = true;

            // Access is denied when values are not being copied, the current user is neither in
            // any solver team nor holds ManageOwnersRequestAsRequester, and personId is missing or
            // names someone else. The check runs after the model is built.
            if ((copyValues == false || copyValues == null) &&
                !Mimerex.API.Common.PersonRights.IsAnySectionSolverTeamMember(PersonPrincipal.CurrentPersonId) &&
                !Mimerex.API.Common.PersonRights.IsAnySectionRoleMember(PersonPrincipal.CurrentPersonId, Mimerex.API.Common.PersonRights.SectionRoles.ManageOwnersRequestAsRequester) &&
                (personId == null || personId != PersonPrincipal.CurrentPersonId))
            {
                throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.Forbidden, Resources.Localization.AccessIsDenied);
            }

            // A section with its own new-ticket URL takes the user there, unless values are being
            // copied. The section id, the current person and the popup flag go along.
            if (model.Section != null && !string.IsNullOrEmpty(model.Section.sHdSectionNewHdTicketUrl) && !copyValues.GetValueOrDefault(false))
            {
                return Redirect(Url.Static(model.Section.sHdSectionNewHdTicketUrl, new { sectionId = model.Section.iHdSectionId, personId = PersonPrincipal.CurrentPersonId, popup = model.ViewModel.Popup }));
            }

            // Takes the signature for the section, or for the requester's last-used service when
            // there is no section.
            model.ViewModel.UserSignature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(0, model.Section != null ? model.Section.iHdSectionId : Models.Database.tPerson.GetLastUsedService(model.ViewModel.liHdTicketUserPersonId));
            // With no signature, both texts are empty. Otherwise the solver message starts with a
            // break and a paragraph followed by the signature, with inline images set up for the
            // solver's upload id.
            if (string.IsNullOrEmpty(model.ViewModel.UserSignature))
            {
                model.ViewModel.UserSignature = string.Empty;
                model.ViewModel.MessageForSolver = string.Empty;
            }
            else
            {
                model.ViewModel.MessageForSolver = "<br /> <p />" + AttachmentHelper.InsertIntextImageTemporaryToHtml(model.ViewModel.UserSignature, model.ViewModel.Solver_UniqueUploadId);
            }
            if (!string.IsNullOrEmpty(model.ViewModel.UserSignature))
            {
                // The signature is appended to the description, with a break in front only when
                // the description is empty. The text is then passed through
                // GetAttachmentsNotImagesWithCID, and inline images are set up for UniqueUploadId.
                model.ViewModel.RequestDescription += (string.IsNullOrEmpty(model.ViewModel.RequestDescription) ? "<br />" : "") + "<p />" + model.ViewModel.UserSignature;
                string content = model.ViewModel.RequestDescription;
                Models.Database.tAct.GetAttachmentsNotImagesWithCID(model.ViewModel.RequestDescription, model.ViewModel.RequestDescription, new List<Models.Database.tDocument>(), out content);
                model.ViewModel.RequestDescription = content;
                model.ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(model.ViewModel.RequestDescription, model.ViewModel.UniqueUploadId);
            }
            // When copying, requester, section and SLA come straight from the query, and a missing
            // value becomes 0.
            if (copyValues == true)
            {
                model.SetRequesterId(personId.GetValueOrDefault(0));
                model.SetSectionId(sectionId.GetValueOrDefault(0));
                model.ViewModel.liHdTicketSlaId = slaId.HasValue ? slaId.Value : 0;
            }
            else
            {
                // A section and SLA derived from the objects take precedence, and TemplateSlaUsed
                // records that the SLA came this way.
                if (nodeSectionSla.hasSection)
                {
                    model.SetSectionId(nodeSectionSla.section.iHdSectionId);
                    if (nodeSectionSla.hasSla)
                    {
                        model.ViewModel.liHdTicketSlaId = nodeSectionSla.sla.iSlaId;
                        model.ViewModel.TemplateSlaUsed = true;
                    }
                }
                else if (model.ViewModel.liHdTicketHdSectionId == 0)
                {
                    int lastUsedSectionId = Models.Database.tPerson.GetLastUsedService(model.ViewModel.liHdTicketUserPersonId);

                    model.SetSectionId(lastUsedSectionId);
                    if (lastUsedSectionId > 0)
                    {
                        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tSla defaultSla = Models.Database.tSla.GetDefaultSla(model.ViewModel.liHdTicketUserPersonId, lastUsedSectionId);
                        if (defaultSla != null)
                        {
                            model.ViewModel.liHdTicketSlaId = defaultSla.iSlaId;
                        }

                        Models.Database.TicketState state = Models.Database.tHdSection.GetFirstStateAfterAssign(lastUsedSectionId);
                        model.ViewModel.NewStateId = state == null ? 0 : state.id;
                        model.ViewModel.CheckChangeState = state != null;
                    }
                }
            }
            // Any SLA still 0 falls back to the default for the requester and the current section,
            // or stays 0.
            if (model.ViewModel.liHdTicketSlaId == 0)
            {
                Models.Database.tSla defaultSla = Models.Database.tSla.GetDefaultSla(model.ViewModel.liHdTicketUserPersonId, model.ViewModel.liHdTicketHdSectionId);
                model.ViewModel.liHdTicketSlaId = defaultSla == null ? 0 : defaultSla.iSlaId;
            }

            // Columns are loaded from the section only if no earlier step has already filled them.
            model.ViewModel.Columns = model.ViewModel.Columns ?? Models.Database.tHdSection.NewTicketTypeColumns(model.ViewModel.liHdTicketHdSectionId);

            // The section's default template applies only when no explicit or section-derived
            // template was used; it is told whether objects are already filled.
            if (model.Section?.DefaultTicketTemplateId != null && ticketTemplateId == null)
            {
                bool objectsFilled = !string.IsNullOrEmpty(model.ViewModel.Objects);
                model.FillWithDefaultTemplate(objectsFilled);
                model.ViewModel.IsTemplateUsed = true;
            }

            // Custom columns are prepared after any template has filled the column values.
            model.ViewModel.Columns = Models.Database.NewTicketFormColumn.PrepareCustomColumns(model.ViewModel.liHdTicketHdSectionId, model.ViewModel.Columns, "");
            // The unregistered-user mode is turned off when the guest person is a requester on
            // some section.
            if (model.ViewModel.UnregisteredUser && Models.Database.tPerson.IsAnySectionRequester(Models.Database.tPerson.GetGuestPersonId()))
            {
                model.ViewModel.UnregisteredUser = false;
            }

            if (model.ViewModel.SolverPersonId == null)
            {
                // A null solver becomes 0, since the view expects a value.
                model.ViewModel.SolverPersonId = 0;
            }

            model.SetFormCaption(model.Section?.TicketTypeId);
            // A linked ticket gets its own command set; the section id decides which commands
            // apply.
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(linkedTicketId.HasValue ? Models.Commands.CommandsForPage.LinkedTicket : Models.Commands.CommandsForPage.NewTicket, PersonPrincipal.CurrentPersonId, model.ViewModel.liHdTicketHdSectionId);
            return View(model.ViewModel);
        }
    }
}
