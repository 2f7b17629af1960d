/*
 * Builds the new-ticket form for the service desk and rebuilds its section-dependent parts. The
 * GET New action constructs a RecordTicketModel in one of four ways: from a template, a linked
 * ticket, a phone number, or a requester, section and objects. It then layers on guest contacts
 * from session, an access check, an optional redirect, the user's signature, section and SLA
 * defaults, default-template values and form data before rendering. ChangeSection rebuilds the
 * model for a newly chosen section and returns JSON holding the re-rendered column partial. The
 * POST New forwards its posted fields to the GET action.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
    using Resources;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Web.Mvc;
    using System.Web.SessionState;

    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Branch order matters: a template (given or taken from the section) wins unless
        /// copyValues is true, then a linked ticket, then a phone number, and only then the plain
        /// requester/section path.
        /// </summary>
        public ActionResult New(int? linkedTicketId, int? relCompositeId, bool? copyValues, int? personId,
            int? ticketTemplateId, string objects = null, int? sectionId = null, int? slaId = null, string phoneNumber = null)
        {
            //URL za nov ticket v servicedesku
            RecordTicketModel ticketModel;
            // Both flags stay false unless the objects path below fills this from a catalog URL,
            // and they are read again where section and SLA are chosen.
            NodeSectionSlaStruct nodeSectionSla = new NodeSectionSlaStruct() { hasSection = false, hasSla = false };


            // A folder section goes to the catalog action instead, and nothing else in this method
            // runs.
            if (sectionId.HasValue && tHdSection.IsItSectionFolder(sectionId.Value))
            {
                return RedirectToAction("SectionCatalog", "NewTicket", new { id = sectionId });
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");

            // With a section but no template, the section's default template is used, so
            // section-only requests can also take the template branch.
            if (!ticketTemplateId.HasValue && sectionId.HasValue)
                ticketTemplateId = tHdSection.GetDefaultTemplateId(sectionId.Value);

            if (ticketTemplateId.HasValue && copyValues != true)
            {
                // Defaulting to the current person here also means the access check further down
                // always passes for this branch.
                if (!personId.HasValue)
                    personId = PersonPrincipal.CurrentPersonId;
                ticketModel = new RecordTicketModel(ticketTemplateId.Value, personId.Value);

                if (sectionId.HasValue)
                {
                    ticketModel.SetSectionId(sectionId.Value);
                }

                if (linkedTicketId.HasValue)
                {
                    ticketModel.ViewModel.LinkedTicketId = linkedTicketId.Value;
                    // The tag name is read from the model only after the linked id has been set on
                    // its view model.
                    ticketModel.ViewModel.LinkedTicketTagName = ticketModel.LinkedTicketTagName;
                    if (relCompositeId.HasValue)
                        ticketModel.ViewModel.Relation = RelationModel.GetByCompositeId(relCompositeId.Value);
                }
            }
            else if (linkedTicketId.HasValue)
            {
                // Copy mode and personId/sectionId are passed through as given, nulls included.
                ticketModel = new RecordTicketModel(linkedTicketId.Value, copyValues.GetValueOrDefault(), personId, sectionId);
                if (relCompositeId.HasValue)
                    ticketModel.ViewModel.Relation = RelationModel.GetByCompositeId(relCompositeId.Value);
            }
            else if (!String.IsNullOrEmpty(phoneNumber))
            {
                ticketModel = new RecordTicketModel(phoneNumber);
            }
            else
            {
                if (!string.IsNullOrEmpty(objects))
                {
                    // Objects arrive as comma-separated ids; int.Parse throws on a non-numeric
                    // single entry. For "15" the requester may be replaced by the person owning
                    // sub-node 15; for "15,16" the requester is left unchanged.
                    string[] objs = objects.Split(',');
                    if (objs.Length == 1) // Ce je izbran le en objekt, ga dodamo uporabniku
                    {
                        int personIdBySubNode = tPerson.GetPersonIdBySubNodeId(int.Parse(objs[0]));
                        // A lookup result of 0 means no owner was found, so the passed personId is
                        // kept.
                        if (personIdBySubNode != 0) personId = personIdBySubNode;
                    }
                    if (sectionId.HasValue && slaId.HasValue) //ce pridemo preko urlja, katalog storitev
                    {
                        // A missing requester is passed as 0.
                        nodeSectionSla = NodeSectionSla.GetSectionSLAFromObjects(objects, personId ?? default(int));
                    }
                }
                ticketModel = new RecordTicketModel(personId, sectionId);

            }
            // In copy mode the objects argument is ignored and whatever the linked-ticket model
            // set is kept.
            if (!string.IsNullOrEmpty(objects) && copyValues != true)
            {
                ticketModel.ViewModel.Objects = objects;
            }

            var contacts = Session["UserContactDetails"] as UserContactsModel;
            // Only a guest requester gets contact fields, copied one by one from the
            // "UserContactDetails" session entry; nothing happens when that entry is absent or not
            // a UserContactsModel.
            if (ticketModel.ViewModel.liHdTicketUserPersonId == tPerson.GetGuestPersonId() && contacts != null)
            {
                ticketModel.ViewModel.RequesterContacts.sPerson = contacts.sPerson;
                ticketModel.ViewModel.RequesterContacts.sPersonEmail = contacts.sPersonEmail;
                ticketModel.ViewModel.RequesterContacts.Email2 = contacts.Email2;
                ticketModel.ViewModel.RequesterContacts.sPersonPhone = contacts.sPersonPhone;
                ticketModel.ViewModel.RequesterContacts.Phone2 = contacts.Phone2;
                ticketModel.ViewModel.RequesterContacts.sPersonMobile = contacts.sPersonMobile;
                ticketModel.ViewModel.RequesterContacts.sPersonCompany = contacts.sPersonCompany;
                ticketModel.ViewModel.RequesterContacts.sPersonDepartment = contacts.sPersonDepartment;
                ticketModel.ViewModel.RequesterContacts.sPersonOffice = contacts.sPersonOffice;
                ticketModel.ViewModel.RequesterContacts.sPersonWorkPosition = contacts.sPersonWorkPosition;
                ticketModel.ViewModel.RequesterContacts.mPersonContact = contacts.mPersonContact;
            }


            ViewBag.canUseTemplates = true;
            if (copyValues != true)
            {
                // A user who is neither on any solver team nor has the TicketsRequester role in
                // any section may only create tickets for themself; a null personId is then denied
                // with 403. Copy mode skips this check.
                if (!PersonRights.IsAnySectionSolverTeamMember(PersonPrincipal.CurrentPersonId)
                    && !PersonRights.IsAnySectionRoleMember(PersonPrincipal.CurrentPersonId, PersonRights.SectionRoles.TicketsRequester))
                {
                    if (!personId.HasValue || personId.Value != PersonPrincipal.CurrentPersonId)
                        throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
            }

            // A section with its own new-ticket URL sends the user there, passing the section id,
            // the current person and the popup flag, unless values are being copied.
            if (ticketModel.Section != null &&
                !String.IsNullOrEmpty(ticketModel.Section.sHdSectionNewHdTicketUrl) &&
                !copyValues.GetValueOrDefault(false))
            {
                return Redirect(Url.Static(ticketModel.Section.sHdSectionNewHdTicketUrl,
                    new
                    {
                        hdSectionId = ticketModel.Section.iHdSectionId,
                        currentPersonId = PersonPrincipal.CurrentPersonId,
                        popup = ticketModel.ViewModel.Popup
                    }));
            }
            // The signature comes from the model's section, or from the requester's last used
            // service when no section is set.
            ticketModel.ViewModel.UserSignature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(0, ticketModel.Section != null ? ticketModel.Section.iHdSectionId : tPerson.GetLastUsedService(ticketModel.ViewModel.liHdTicketUserPersonId));

            // An empty signature is normalised to string.Empty; otherwise the solver message
            // starts with a line break and the signature, with its inline images tied to the
            // solver upload id.
            if (string.IsNullOrEmpty(ticketModel.ViewModel.UserSignature))
            {
                ticketModel.ViewModel.UserSignature = string.Empty;
                ticketModel.ViewModel.MessageForSolver = string.Empty;
            }
            else
            {
                ticketModel.ViewModel.MessageForSolver =
                    "<br />" + AttachmentHelper.InsertIntextImageTemporaryToHtml(ticketModel.ViewModel.UserSignature, ticketModel.ViewModel.Solver_UniqueUploadId);
            }

            if (!string.IsNullOrEmpty(ticketModel.ViewModel.UserSignature))
            {
                // The signature is appended to the description. For example, an empty description
                // becomes "<br />" plus the signature, while "Hi" becomes "Hi" followed directly
                // by the signature.
                ticketModel.ViewModel.RequestDescription = ticketModel.ViewModel.RequestDescription +
                                          (string.IsNullOrEmpty(ticketModel.ViewModel.RequestDescription)
                                              ? "<br />"
                                              : "") + ticketModel.ViewModel.UserSignature;

                string html = ticketModel.ViewModel.RequestDescription;
                // The description is replaced with the HTML returned through the out parameter,
                // then its inline images are tied to the description's own upload id, not the
                // solver's.
                tAct.GetAttachmentsNotImagesWithCID(ticketModel.ViewModel.RequestDescription, ticketModel.ViewModel.RequestDescription, new List<tDocument>(), out html);
                ticketModel.ViewModel.RequestDescription = html;

                ticketModel.ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ticketModel.ViewModel.RequestDescription, ticketModel.ViewModel.UniqueUploadId);
            }

            if (copyValues == true)
            {
                // Copy mode takes requester, section and SLA straight from the arguments; any
                // missing one becomes 0.
                ticketModel.SetRequesterId(personId.GetValueOrDefault(default(int)));
                ticketModel.SetSectionId(sectionId.GetValueOrDefault(default(int)));
                ticketModel.ViewModel.liHdTicketSlaId = slaId.HasValue ? slaId.Value : default(int);
            }
            else
            {
                if (nodeSectionSla.hasSection)
                {
                    // Section and SLA derived from the selected objects take precedence, and
                    // TemplateSlaUsed records that the SLA came from them.
                    ticketModel.SetSectionId(nodeSectionSla.section.iHdSectionId); //Če je vnešeno s "+ ..."
                    if (nodeSectionSla.hasSla)
                    {
                        ticketModel.ViewModel.liHdTicketSlaId = nodeSectionSla.sla.iSlaId;
                        ticketModel.ViewModel.TemplateSlaUsed = true;
                    }
                }
                else if (ticketModel.ViewModel.liHdTicketHdSectionId == default(int))
                {
                    // With no section yet, the requester's last used service is set. A positive
                    // result also brings that service's default SLA, and SetNewState runs when the
                    // section has no default template.
                    var lastUsedService = tPerson.GetLastUsedService(ticketModel.ViewModel.liHdTicketUserPersonId);
                    ticketModel.SetSectionId(lastUsedService);

                    if (lastUsedService > 0)
                    {
                        //zadnja uporabljena storitev (sekcija)
                        var defaultSla = tSla.GetDefaultSla(ticketModel.ViewModel.liHdTicketUserPersonId, lastUsedService, default(int));
                        if (defaultSla != null) ticketModel.ViewModel.liHdTicketSlaId = defaultSla.iSlaId;

                        if (ticketModel.Section?.DefaultTicketTemplateId == null)
                            ticketModel.SetNewState();
                    }
                }
            }

            // Whatever path was taken, an SLA still at 0 falls back to the default for the
            // requester and the current section, or stays 0 if there is none.
            if (ticketModel.ViewModel.liHdTicketSlaId == default(int))
            {
                tSla defaultSla = tSla.GetDefaultSla(ticketModel.ViewModel.liHdTicketUserPersonId, ticketModel.ViewModel.liHdTicketHdSectionId, default(int));
                ticketModel.ViewModel.liHdTicketSlaId = (defaultSla == null) ? default(int) : defaultSla.iSlaId;
            }

            // Columns already built by the model are kept; otherwise those of the current section
            // are loaded.
            ticketModel.ViewModel.Columns = ticketModel.ViewModel.Columns ??
                                                    tHdSection.NewTicketTypeColumns(ticketModel.ViewModel.liHdTicketHdSectionId);
            
            // ticketTemplateId here includes a default taken from the section near the top, so
            // only a section resolved in other ways gets filled from its default template here.
            // Custom attributes are imported from the objects only when some are set.
            if (ticketModel.Section?.DefaultTicketTemplateId != null && ticketTemplateId == null)
            {
                var importCustomAttributesFromObject =
                    !string.IsNullOrEmpty(ticketModel.ViewModel.Objects);
                ticketModel.FillWithDefaultTemplate(importCustomAttributesFromObject);

                ticketModel.ViewModel.IsTemplateUsed = true;
            }

            ticketModel.ViewModel.PrepareFormData(PersonPrincipal.CurrentPerson.LocaleId(), true);

            // The unregistered-user option is withdrawn when the guest person cannot request
            // tickets in any section.
            if (ticketModel.ViewModel.UnregisteredUser &&
                !tPerson.IsAnySectionRequester(tPerson.GetGuestPersonId()))
            {
                ticketModel.ViewModel.UnregisteredUser = false;
            }

            // A missing solver is sent to the view as 0.
            if (!ticketModel.ViewModel.SolverPersonId.HasValue) 
                ticketModel.ViewModel.SolverPersonId = 0;

            ticketModel.SetFormCaption(ticketModel.Section?.TicketTypeId);
            // Linked tickets get their own command set; both are scoped to the current person and
            // the chosen section.
            ViewBag.Navigation = CommandsWrapper.SetCommands(linkedTicketId.HasValue ? CommandsForPage.Sd_TicketNewLinked : CommandsForPage.Sd_TicketNew,
                PersonPrincipal.CurrentPersonId, ticketModel.ViewModel.liHdTicketHdSectionId);

            return View(ticketModel.ViewModel);
        }

        /// <summary>
        /// The session is only read here. This returns JSON with the re-rendered column partial
        /// plus script, solver, template flag, solver group and signature, so the form can be
        /// swapped to another section.
        /// </summary>
        [HttpPost]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult ChangeSection(RecordTicketViewModel data, int targetTicketTemplate, bool useTargetTicketTemplate)
        {
            // A fresh model is built from the posted requester and the new section; the rest of
            // the posted form lives on in data.
            RecordTicketModel ticketModel = new RecordTicketModel(data.liHdTicketUserPersonId, data.liHdTicketHdSectionId);

            ticketModel.ViewModel.UserSignature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(0, ticketModel.Section != null ? ticketModel.Section.iHdSectionId : tPerson.GetLastUsedService(ticketModel.ViewModel.liHdTicketUserPersonId));

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/move-to-another-service");

            ticketModel.ViewModel.UniqueUploadId = data.UniqueUploadId;
            ticketModel.ViewModel.Objects = data.Objects;

            // A positive target template replaces the default template on the model's Section
            // object, so the check below sees it.
            if (targetTicketTemplate > 0 && ticketModel.Section != null)
            {
                ticketModel.Section.DefaultTicketTemplateId = targetTicketTemplate;
            }

            ticketModel.ViewModel.Columns = tHdSection.NewTicketTypeColumns(data.liHdTicketHdSectionId);
            if (ticketModel.Section?.DefaultTicketTemplateId != null && useTargetTicketTemplate)
            {
                // With a template in use, the response is built entirely from the new model.
                ticketModel.FillWithDefaultTemplate(false); //in order to keep new typed description
                data = ticketModel.ViewModel;
                data.IsTemplateUsed = true;
            }
            else if (!useTargetTicketTemplate)
            {
                // Without the target template, the posted values are parsed into a temporary
                // model, and custom-column values are carried over only for columns the new
                // section also has, stored as ValueFromTemplate.
                var tempTicket = new RecordTicketModel(data);
                tempTicket.PrepareCustomColumns(HttpContext, ModelState);

                var newSectionColumns = ticketModel.ViewModel.Columns.Select(t => t.ColumnId).ToList();
                var customColumnsWithValue = tempTicket.CustomColumns.Values.Where(x => newSectionColumns.Contains(x.Column.iColumnId)).ToList();
                var columns = ticketModel.ViewModel.Columns.ToList();
                foreach (var x in customColumnsWithValue)
                {
                    var c = ticketModel.ViewModel.Columns.First(d => d.ColumnId == x.Column.iColumnId);
                    if (c != null)
                    {
                        columns.Remove(c);
                        c.ValueFromTemplate = x.Value;
                        columns.Add(c);
                    }
                }
                // Removing and re-adding a changed column moves it to the end, so the list is
                // sorted by Order again.
                data.Columns = columns.OrderBy(x => x.Order);
            }
            else
            {
                // The template was wanted but the section has none, so a fresh view model is used
                // and the signature is appended to its description as in New.
                data = ticketModel.ViewModel;

                if (!string.IsNullOrEmpty(data.UserSignature))
                {
                    data.RequestDescription = data.RequestDescription +
                                              (string.IsNullOrEmpty(data.RequestDescription) ? "<br />" : "") + data.UserSignature;
                    string html = data.RequestDescription;
                    tAct.GetAttachmentsNotImagesWithCID(data.RequestDescription, data.RequestDescription, new List<tDocument>(), out html);
                    data.RequestDescription = html;

                    data.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(data.RequestDescription, data.UniqueUploadId);
                }
            }
            
            // In every branch the SLA comes from the model built for the new section.
            data.liHdTicketSlaId = ticketModel.ViewModel.liHdTicketSlaId;

            data.PrepareFormData(PersonPrincipal.CurrentPerson.LocaleId(), true);

            // Clearing ModelState makes the partial render the rebuilt values instead of the
            // originally posted ones.
            ModelState.Clear();

            var signature = ticketModel.ViewModel.UserSignature;
            // The returned signature has its inline images tied to the solver upload id.
            signature = AttachmentHelper.InsertIntextImageTemporaryToHtml(signature, data.Solver_UniqueUploadId);

            return Json(new { view = RenderPartialView("~/Views/Ticket/_NewTicketFromCatalogColumns.cshtml", data), data.Javascript, data.SolverPersonId, data.IsTemplateUsed, data.SolverGroupId, UserSignature = signature });
        }

        /// <summary>
        /// The posted fields are passed in the same order as the GET action's parameters, so it
        /// alone decides the result.
        /// </summary>
        [HttpPost]
        [RequireMode("objects")]
        public ActionResult New(PostNewTicketViewModel model)
        {
            ActionResult toReturn = New(model.LinkedTicketId, 
                model.RelCompositeId,
                model.CopyValues, 
                model.PersonId,
                model.TicketTemplateId,
                model.Objects,
                model.SectionId,
                model.SlaId,
                model.PhoneNumber
                );

            // The help URL is set again after the call, with the same value as in the GET action.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            return toReturn;
        }
    }
}
