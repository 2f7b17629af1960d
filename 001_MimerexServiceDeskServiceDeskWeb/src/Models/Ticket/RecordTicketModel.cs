/*
 * Prepares the data for a form that records a new service-desk ticket, extending NewTicketModel
 * with a RecordTicketViewModel. The parameterless constructor fills defaults from the signed-in
 * person. The other constructors, except the one taking a posted view model, chain to it and then
 * overlay values from one source: a requester and section, a caller's phone number, an existing
 * ticket to clone, or a ticket template. Cloning and templating copy attachments into the upload
 * area keyed by Attachments.UniqueUploadId, rewrite the request description, and write matching
 * custom column values into both CustomColumns and ViewModel.Columns. LinkedTicket loads the clone
 * source lazily from ViewModel.LinkedTicketId and caches it.
 */
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
    public class RecordTicketModel : NewTicketModel
    {
        /// <summary>
        /// Hides the base property with a typed view. The setter stores into the base, so both
        /// views share one object. The getter uses "as", so it returns null if the base holds a
        /// view model of another type.
        /// </summary>
        new public RecordTicketViewModel ViewModel
        {
            get { return base.ViewModel as RecordTicketViewModel; }
            set { base.ViewModel = value; }
        }

        /// <summary>
        /// Cache for LinkedTicket. It stays null until the first read finds a positive
        /// LinkedTicketId.
        /// </summary>
        private tHdTicket linkedTicket;
        /// <summary>
        /// Ticket, ze ktereho se Ticket klonuje
        /// </summary>
        public tHdTicket LinkedTicket
        {
            get
            {
                // A zero or negative id never triggers a load. If Get finds nothing, the field
                // stays null and the next read queries again.
                if (linkedTicket == null && ViewModel.LinkedTicketId > 0)
                {
                    linkedTicket = tHdTicket.Get(ViewModel.LinkedTicketId); 
                }
                return linkedTicket;
            }
        }

        public string LinkedTicketTagName
        {
            get
            {
                // Requires LinkedTicket to be non-null, which the clone constructor checks first.
                // For a ticket named "Printer down" with tag "T-17", this yields "Printer down
                // (T-17)".
                return String.Concat(LinkedTicket.sHdTicket, " (", LinkedTicket.sHdTicketMessageTag,")");
            }
        }

        /// <summary>
        /// ViewModel must be assigned before the calls below, because SetAvailableActKinds reads
        /// ViewModel.StartingActKind to mark the selected entry. UniqueUploadId and
        /// Solver_UniqueUploadId get separate fresh GUIDs.
        /// </summary>
        public RecordTicketModel() : base() {
            ViewModel = new RecordTicketViewModel
            {
                RequesterContacts = RequesterContactsViewModel.FromPerson(PersonPrincipal.CurrentPerson),
                Attachments = new AttachmentsModel(),
                Cost = new WorkTimeCostModel(),
                uploadGuid = Guid.Empty,
                Relation = new RelationModel(),
                UniqueUploadId = Guid.NewGuid(),
                IsTemplateUsed = false,
                TakeThis = false,
                Assign = false,
                SolverAssignMode = 2,
                SolverGroupId = 0,
                AssignToSolver = DbProperty.AssignToSolverChecked,
                CheckChangeState = false,
                Solver_UniqueUploadId = Guid.NewGuid(),
                UnregisteredUser = false,
                RequesterAccountId = PersonPrincipal.CurrentPerson.liAccountId,
                IsRequesterShared = PersonPrincipal.CurrentPerson.bPersonShared,
                StartingActKind = DbProperty.ServiceDesk_SubmissionMethod,
                Popup = false,
                TemplateSlaUsed = false                
            };
            SetRequesterId(PersonPrincipal.CurrentPersonId);
            CustomColumns = new CustomColumns(allColumns: true);
            PresetDeviceCode();
            SetAvailableActKinds();
        }

        /// <summary>
        /// Chains to base() rather than this(), so none of the signed-in-person defaults apply.
        /// Every value comes from the posted view model.
        /// </summary>
        public RecordTicketModel(RecordTicketViewModel viewModel) : base()
        {
            ViewModel = viewModel;
            //Requester
            if (ViewModel.UnregisteredUser)
            {
                // An unregistered requester is mapped to the shared guest person id, whatever
                // requester id was posted.
                SetRequesterId(global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.GetGuestPersonId());
            }
            else
            {
                SetShowRequestedFor();
            }

            // Rebuilt from the posted StartingActKind, so the posted choice stays selected in the
            // list.
            SetAvailableActKinds();

            // Column headings are reloaded for the posted section id.
            ViewModel.Columns = tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId);
        }

        public RecordTicketModel(int? PersonId, int? SectionId)
            : this()
        {
            //Preset Requester
            if (PersonId.HasValue)
            {
                tPerson requester = global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.Get(PersonId.Value);
                // An unknown PersonId is ignored, and the signed-in person's defaults from this()
                // remain. A non-guest leaves UnregisteredUser at its default of false.
                if (requester != null)
                {
                    SetRequesterId(requester.iPersonId);
                    ViewModel.RequesterContacts = RequesterContactsViewModel.FromPerson(requester);

                    if (requester.bPersonGuest)
                    {
                        ViewModel.UnregisteredUser = true;
                    }
                    ViewModel.IsRequesterShared = requester.bPersonShared;
                }
            }

            //Preset Section
            if (SectionId.HasValue)
            {
                SetSectionId(SectionId.Value);
                // Runs only after the section is set, so the lookup uses the chosen requester and
                // section. If no default SLA exists, liHdTicketSlaId is left unchanged.
                var defaultSla = tSla.GetDefaultSla(ViewModel.liHdTicketUserPersonId, ViewModel.liHdTicketHdSectionId, 0);
                if (defaultSla != null)
                    ViewModel.liHdTicketSlaId = defaultSla.iSlaId;
            }

            // Passes the description through AttachmentHelper with this form's UniqueUploadId. The
            // phone, clone and template constructors do the same as a final step on the
            // description.
            ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);

        }

        public RecordTicketModel(string PhoneNumber)
            : this()
        {
            // Null and empty numbers are both rejected before any lookup.
            if (String.IsNullOrEmpty(PhoneNumber))
            {
                throw new ArgumentException("PhoneNumber is empty", "PhoneNumber");
            }

            // The result is used without a null check, so GetByPhoneNumber must return a person
            // for any number passed here.
            tPerson requester = tPerson.GetByPhoneNumber(PhoneNumber);

            // For a guest, the name is blanked and the caller's number is put on the loaded person
            // before contacts are built from it. The requester id is not changed, so it keeps the
            // value set by this().
            if (requester.bPersonGuest)
            {
                ViewModel.UnregisteredUser = true;
                requester.sPerson = "";
                requester.sPersonPhone = PhoneNumber;
            }
            else
            {
                SetRequesterId(requester.iPersonId);
            }

            ViewModel.RequesterContacts = RequesterContactsViewModel.FromPerson(requester);
            ViewModel.PhoneNumberFromCallCentre = PhoneNumber;
            ViewModel.IsRequesterShared = requester.bPersonShared;
            ViewModel.StartingActKind = 2; //preset phone call
            ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);
        }

        /// <summary>
        /// Tvori Ticket klonovanim
        /// </summary>
        /// <param name="linkedTicketId"></param>
        /// <param name="copyValues">Kopiruje hodnoty custom columns a dalsi hodnoty</param>
        /// <param name="personId"></param>
        public RecordTicketModel(int linkedTicketId, Boolean copyValues, int? personId = null, int? targetSectionId = null)
            : this()
        {
            // Both values must be set before LinkedTicket is read, because its getter loads by
            // LinkedTicketId.
            ViewModel.CopyValues = copyValues;
            ViewModel.LinkedTicketId = linkedTicketId;
            // Throws before LinkedTicketTagName is read, because that property dereferences
            // LinkedTicket.
            if (LinkedTicket == null)
            {
                throw new TicketNotFoundException(ViewModel.LinkedTicketId);
            }
            ViewModel.LinkedTicketTagName = LinkedTicketTagName;

            if (personId.HasValue)
            {
                SetRequesterId(personId.Value);
                // The person is dereferenced without a null check, so personId must refer to an
                // existing person.
                tPerson p = tPerson.Get(personId.Value);
                ViewModel.RequesterContacts = RequesterContactsViewModel.FromPerson(p);
                ViewModel.IsRequesterShared = p.bPersonShared;
                if (p.bPersonGuest)
                {
                    ViewModel.UnregisteredUser = true;
                }
            }
            // Setting the target section here means the copy block below keeps it instead of
            // taking the linked ticket's section.
            if (targetSectionId.HasValue)
            {
                SetSectionId(targetSectionId.Value);
            }

            //Optional copy
            if (ViewModel.CopyValues)
            {


                // Without an explicit person, the copy clears the requester to id 0 with null
                // contacts. The signed-in person from this() is therefore not kept.
                if(!personId.HasValue)
                {
                    ViewModel.RequesterContacts = null;
                    SetRequesterId(0);
                }

                if(!targetSectionId.HasValue)
                {
                    // Falls back to the linked ticket's section only when the caller gave none.
                    SetSectionId(LinkedTicket.liHdTicketHdSectionId);
                }

                ViewModel.liHdTicketSlaId = LinkedTicket.liHdTicketSlaId;
                ViewModel.sHdTicket = LinkedTicket.sHdTicket;
                ViewModel.Priority = LinkedTicket.Priority;

                ViewModel.RelatedAccountId = LinkedTicket.RelatedAccountId;
                ViewModel.mHdTicketNotice = LinkedTicket.mHdTicketNotice;
                ViewModel.Impact = LinkedTicket.Impact;
                ViewModel.Urgency = LinkedTicket.Urgency;
                ViewModel.sHdTicketDeviceCode = LinkedTicket.sHdTicketDeviceCode;

                // Related objects are carried over as one comma-separated string of the linked
                // ticket's nodes.
                ViewModel.Objects = TicketNode.GetNodesInCommaString(LinkedTicket.iHdTicketId);

                if (LinkedTicket.liHdTicketStartingActId.HasValue)
                {

                    tAct StartAct = tAct.Get(LinkedTicket.liHdTicketStartingActId.Value);
                    // The starting act's attachments go into the upload area of
                    // Attachments.UniqueUploadId.
                    DocumentsStore.DocumentsStore.GetStore().CopyFromAct(ViewModel.Attachments.UniqueUploadId, StartAct.iActId, true);
                    if (StartAct.ActHtml != null)
                    {
                        // HTML text is kept as is apart from removed line breaks.
                        ViewModel.RequestDescription = StartAct.ActHtml.Replace(Environment.NewLine, "");
                    }
                    else
                    {
                        // Plain notice text is turned into HTML. A null notice becomes empty, and
                        // "a\r\nb" becomes "a<br>b" because CR is dropped and LF becomes a break.
                        ViewModel.RequestDescription = StartAct.mActNotice != null ? StartAct.mActNotice : "";
                        ViewModel.RequestDescription = ViewModel.RequestDescription.Replace("\r", "");
                        ViewModel.RequestDescription = ViewModel.RequestDescription.Replace("\n", "<br>");
                    }
                    //tento kopirovany priloha by nemela byt v textu odkazovana
                    //terz se v textu jeste muze vyskytovat nekotere odkazovana priloha, tu je treba odstranit
                    Dictionary<Guid, StreamedDocument> uploadids = DocumentsStore.DocumentsStore.GetStore().GetFiles(ViewModel.Attachments.UniqueUploadId);
                    foreach (var id in uploadids.Keys) {
                        // A copied file counts as referenced when the text contains "[$cid:"
                        // followed by its OriginalId and "$]".
                        if(ViewModel.RequestDescription.Contains("[$cid:"+ uploadids[id].OriginalId.ToString() + "$]")) {
                            DocumentsStore.DocumentsStore.GetStore().Remove(ViewModel.Attachments.UniqueUploadId, id);
                        } 
                    }


                    // PrepareBody runs after the placeholder conversion. It cuts the text down to
                    // what lies between the body tags, if both are found.
                    ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);
                    PrepareBody();
                }

                //Copy columns - kopiruj hodnoty sloupcu jen pro aktualni typ
                ColumnValueEqualityComparer columnValueComparer = new ColumnValueEqualityComparer();
                // Intersect keeps the linked ticket's values, without duplicates, whose match
                // under the comparer appears among the section's columns. The right-hand
                // placeholders carry only Column and no value.
                IEnumerable<ColumnValue> valuesToCopy = LinkedTicket.CustomColumns().Values;
                IEnumerable<ColumnValue> columnsOfCurrentTicketType = tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId).Select(column => new ColumnValue { Column = column.Column });
                IEnumerable<ColumnValue> valuesFromTicketToCopyToTheCurrentTicket = valuesToCopy.Intersect(columnsOfCurrentTicketType, columnValueComparer);

                //naplneni nadpisu sloupcu
                ViewModel.Columns = tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId);

                // Each copied value is written twice: into CustomColumns as the stored value, and
                // into ViewModel.Columns as the template value shown on the form.
                foreach (ColumnValue valueToCopy in valuesFromTicketToCopyToTheCurrentTicket)
                {
                    // Single throws unless exactly one entry matches. CustomColumns was built with
                    // all columns in the default constructor, and ViewModel.Columns was just
                    // loaded for the same section.
                    CustomColumns.Values.Single(col => columnValueComparer.Equals(col, valueToCopy)).Value = valueToCopy.Value;
                    ViewModel.Columns.Single(col => valueToCopy.Column.sColumn == col.Column.sColumn && valueToCopy.Column.sTable == col.Column.sTable).ValueFromTemplate = valueToCopy.Value;
                }
            }
        }


        /// <summary>
        /// Template constructor. ticketTemplateColumns is dynamic, so member access is resolved at
        /// run time. Numeric fields arrive as strings, and Int32.Parse throws on non-numeric text.
        /// </summary>
        public RecordTicketModel(int ticketTemplateId, int requesterId) : this()
        {
            ViewModel.IsTemplateUsed = true;
            SetRequesterId(requesterId);
            // The requester id on the view model is compared with the guest person id to flag an
            // unregistered requester.
            if (ViewModel.liHdTicketUserPersonId == global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.GetGuestPersonId())
            {
                ViewModel.UnregisteredUser = true;
            }

            tPerson requester = global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.Get(requesterId);
            // An unknown requester keeps the signed-in person's contacts from this().
            if (requester != null)
            {
                ViewModel.RequesterContacts = RequesterContactsViewModel.FromPerson(requester);
                ViewModel.IsRequesterShared = requester.bPersonShared;
            }

            //nactu hodnoty sloupcu sablony
            dynamic ticketTemplateColumns = ticketTemplateService.GetTicketTemplateColumns(ticketTemplateId);

            //preset section
            tHdSection section = tHdSection.Get(ticketTemplateColumns.HdSectionId);

            // A template whose section does not exist produces an HTTP 404.
            if (section == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // These section columns decide which optional template fields are copied below.
            IEnumerable<dynamic> columns = section.GetNewTicketTypeColumns();

            SetSectionId(section.iHdSectionId);

            //ensure default SLA value
            if (ticketTemplateColumns.liHdTicketSlaId != null)
                ViewModel.liHdTicketSlaId = Int32.Parse(ticketTemplateColumns.liHdTicketSlaId);

            // The name is copied unconditionally and may be null.
            ViewModel.sHdTicket = (string)ticketTemplateColumns.sHdTicket;                              //Nazev

            if (ticketTemplateColumns.Priority != null)
            {
                ViewModel.Priority = Int32.Parse((string)ticketTemplateColumns.Priority);   //Priorita
            }

            // Related account, impact and urgency are copied only when the section shows that
            // column.
            if (ticketTemplateColumns.RelatedAccountId != null && columns.Any(obj => obj.Column.sColumn == "RelatedAccountId"))
            {
                ViewModel.RelatedAccountId = Int32.Parse((string)ticketTemplateColumns.RelatedAccountId);   //ucet
            }

            if (ticketTemplateColumns.mHdTicketNotice != null)
            {
                // Template HTML is preferred. It is used only when mHdTicketNotice is also set.
                if (ticketTemplateColumns.DefaultValueHtml != null)
                {
                    ViewModel.RequestDescription = (string)ticketTemplateColumns.DefaultValueHtml;
                }
                else
                {
                    ViewModel.RequestDescription = (string)ticketTemplateColumns.mHdTicketNotice;   //Popis / obsah
                }
            }

            if (ticketTemplateColumns.Impact != null && columns.Any(obj => obj.Column.sColumn == "Impact"))
                ViewModel.Impact = Int32.Parse(ticketTemplateColumns.Impact);
            if (ticketTemplateColumns.Urgency != null && columns.Any(obj => obj.Column.sColumn == "Urgency"))
                ViewModel.Urgency = Int32.Parse(ticketTemplateColumns.Urgency);

            // Without a template priority, if the section shows impact or urgency, priority is
            // calculated. A missing impact or urgency falls back to the tHdTicket default's
            // iColumnValueId.
            if (!ViewModel.Priority.HasValue && tHdSection.IsShowingImpactOrUrgency(ViewModel.liHdTicketHdSectionId))
            {
                ViewModel.Priority = TicketPriority.PriorityCalculator(ViewModel.Impact.GetValueOrDefault(tHdTicket.DefaultImpact.iColumnValueId), ViewModel.Urgency.GetValueOrDefault(tHdTicket.DefaultUrgency.iColumnValueId));
            }

            //Preset device code (Code field)
            if (columns.Any(obj => obj.Column.sColumn == "sHdTicketDeviceCode"))
            {
                // When the column exists, this overwrites the device code preset in the default
                // constructor, possibly with null.
                ViewModel.sHdTicketDeviceCode = (string)ticketTemplateColumns.sHdTicketDeviceCode;
            }

            //solver
            if (ticketTemplateColumns.SolverWithRightsId != null)
            {
                ViewModel.AssignToSolver = DbProperty.AssignToSolverChecked;
                // The cast unboxes at run time, so the template must supply an int here.
                ViewModel.SolverPersonId = (int)ticketTemplateColumns.SolverWithRightsId;
            }




            //priloze se kopiruji
            DocumentsStore.DocumentsStore.GetStore().CopyFromTemplate(ViewModel.Attachments.UniqueUploadId, ticketTemplateId);

            //nactu vsechny hodnoty a dam je do CustomColumns
            IEnumerable<ColumnValue> templateValues = CustomColumns.GetValuesOfTicketTemplate(ticketTemplateId);
            //naplneni nadpisu sloupcu
            ViewModel.Columns = tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId);
            // a hodnot
            foreach (ColumnValue lcv in templateValues)
            {
                // pro dany sloupec se muze v ramci typu vyskytnout jen jednou
                if (columns.Any(obj => obj.Column.sColumn == lcv.Column.sColumn))                    
                {
                    // Single throws on zero or several matches, and the catch drops that value
                    // silently. If the first assignment succeeds and the second throws, the
                    // CustomColumns value stays set.
                    try
                    {
                        CustomColumns.Values.Single(col => lcv.Column.sColumn == col.Column.sColumn).Value = lcv.Value;
                        ViewModel.Columns.Single(col => lcv.Column.sColumn == col.Column.sColumn).ValueFromTemplate = lcv.Value;
                    }
                    catch      //takovy sloupec se mohl ale nemusel vyskytnout
                    { }
                }
            }

            // Must run before the template's solver group is applied, because SetNewState
            // overwrites SolverGroupId with the state's role. The template group wins only when
            // the permission check passes.
            SetNewState();

            if (ticketTemplateColumns.SolverGroupId != null && tPerson.CanAssignSolverGroupFromTemplate(requesterId, section.iHdSectionId))
            {
                ViewModel.SolverGroupId = (int)ticketTemplateColumns.SolverGroupId;
            }

            ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);
            ViewModel.Objects = GetTicketTemplateObjects(ticketTemplateId);
        }

        #region Methods

        public void SetNewState()
        {
            // Prefers the section's "next ticket" state and falls back to its base open state.
            global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState newState = TicketState.GetByBehaviorId(global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.NextTicket, ViewModel.liHdTicketHdSectionId) ?? TicketState.GetByBehaviorId(global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.BaseOpenState, ViewModel.liHdTicketHdSectionId);
            // With no state found, the id is 0, the solver group is null and CheckChangeState is
            // false.
            ViewModel.NewStateId = newState != null ? newState.id : 0;
            ViewModel.SolverGroupId = newState?.SolverGroupRoleId;
            ViewModel.CheckChangeState = ViewModel.NewStateId > 0;
        }

        public void SetFormCaption(int? ticketTypeId)
        {
            // Reading LinkedTicket may load it from the database, and the heading differs for
            // cloned tickets.
            ViewModel.FormCaption = tHdSection.GetFormHeading(ticketTypeId, LinkedTicket != null);
        }

        public void SetAvailableActKinds()
        {
            // Each act kind becomes a list entry, and the one equal to StartingActKind is marked
            // selected.
            List<SelectListItem> sl = tActKind.GetAll(true).Select(s => new SelectListItem
            {
                Value = s.iActKindId.ToString(),
                Text = tActKind.ActKindToString((tActKind.ActKind)s.iActKindId),
                Selected = s.iActKindId == ViewModel.StartingActKind
            }).ToList();

            // A StartingActKind of -1 adds a blank, selected entry at the top so no real kind is
            // preselected.
            if (ViewModel.StartingActKind == -1) { sl.Insert(0, new SelectListItem { Value = (-1).ToString(), Text = "", Selected = true }); }

            ViewModel.AvailableActKinds = sl;
        }

        public override void FillWithDefaultTemplate(bool keepSelectedObjects = false)
        {
            // A section without a default template passes -1 to the template service.
            int templateId = Section.DefaultTicketTemplateId.HasValue ? Section.DefaultTicketTemplateId.Value : -1;
            dynamic tic = ticketTemplateService.GetTicketTemplateColumns(templateId);
            // The solver person and group are set after FillWithTemplate, so non-null template
            // values override whatever it set.
            FillWithTemplate(keepSelectedObjects, templateId, tic);

            //solver
            if (tic.SolverId != null)
            {
                ViewModel.SolverPersonId = tic.SolverId;
            }

            if (tic.SolverGroupId != null)
            {
                ViewModel.SolverGroupId = tic.SolverGroupId;
            }
        }

        /// <summary>
        /// Strips the description down to the inner content of its body element. Positions come
        /// from a lowercase copy, so "&lt;BODY&gt;" is also found.
        /// </summary>
        private void PrepareBody()
        {
            int iBodyNacteniZacatek = 0;
            String BodyText = "";

            try
            {
                //nacteni obsahu body
                BodyText = ViewModel.RequestDescription.ToLower();
                // For "<html><body class=x>Hi</body></html>", the start moves past the '>' after
                // "<body" to the index of "H", and the result is "Hi".
                iBodyNacteniZacatek = BodyText.IndexOf("<body");
                // If "<body" is missing, IndexOf with start -1 throws, and the catch restarts at
                // index 0. A null description also ends here.
                iBodyNacteniZacatek = BodyText.IndexOf(">", iBodyNacteniZacatek);
                iBodyNacteniZacatek++;
            }
            catch
            { iBodyNacteniZacatek = 0; }

            try
            {
                // If "</body>" is missing, the end is -1, so Substring throws. The catch then
                // leaves the description unchanged, line breaks included.
                int iBodyNacteniKonec = BodyText.IndexOf("</body>", iBodyNacteniZacatek);
                ViewModel.RequestDescription = ViewModel.RequestDescription.Substring(iBodyNacteniZacatek, iBodyNacteniKonec - iBodyNacteniZacatek);
                ViewModel.RequestDescription = ViewModel.RequestDescription.Replace("\r", "");
                ViewModel.RequestDescription = ViewModel.RequestDescription.Replace("\n", "");
            }
            catch
            { }

        }
        #endregion
    }
}
