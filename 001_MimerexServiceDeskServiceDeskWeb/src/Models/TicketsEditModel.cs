/*
 * Backs a bulk edit of several tickets at once. The ticket-id constructor loads the tickets
 * through the base class and calls LoadStuff, which builds dropdown options limited to what every
 * ticket allows. The constructor then fills each editable field with the value all tickets share,
 * or with an empty or zero marker when they differ. On post-back, each field comes with an Enabled
 * flag, and Execute copies only the enabled fields onto a single-ticket TicketEditModel per ticket
 * and executes it. Per-ticket failures are caught and recorded as flags, which AfterEditMessage
 * turns into a comma-separated list of message keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;

using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    [TicketConditionalDisplay]
    public class TicketsEditModel : TicketsActionModel
    {
        /// <summary>
        /// Ticket states that every selected ticket may move to in edit mode, as intersected by
        /// LoadStuff; availableStates is projected from it.
        /// </summary>
        public IEnumerable<TicketState> states;
        public bool isResolved;
        
        public IEnumerable<SelectListItem> availableStates { get; set; }
        public IEnumerable<SelectListItem> impactList { get; set; }
        public IEnumerable<SelectListItem> urgencyList { get; set; }
        public IEnumerable<SelectListItem> priorityList { get; set; }
        public IEnumerable<SelectListItem> slaList { get; set; }
        public CustomColumns customCols { get; set; }
        public bool userNameIsEmpty { get; set; }

        public bool approvalInProgress { get; private set; }

        [Display(Name = "State", ResourceType = typeof(Localization))]
        public int TicketStateId { get; set; }
        /// <summary>
        /// Each ...Enabled flag belongs to the field just above it: Execute writes that field to
        /// every ticket only when the flag is true, so a mixed-value marker is not saved unless its
        /// flag is set.
        /// </summary>
        public bool TicketStateEnabled { get; set; }

        [DisplayConditionAs("Impact")]
        [Display(Name = "Impact", ResourceType = typeof(Localization))]
        public string sImpact { get; set; }
        [DisplayConditionAs("Impact")]
        public bool sImpactEnabled { get; set; }

        [DisplayConditionAs("Urgency")]
        [Display(Name = "Urgency", ResourceType = typeof(Localization))]
        public string sUrgency { get; set; }
        [DisplayConditionAs("Urgency")]
        public bool sUrgencyEnabled { get; set; }

        [DisplayConditionAs("Priority")]
        [Display(Name = "Priority", ResourceType = typeof(Localization))]
        public string sPriority { get; set; }
        [DisplayConditionAs("Priority")]
        public bool sPriorityEnabled { get; set; }

        [DisplayConditionAs("sHdTicketSla")]
        [Display(Name = "SLA", ResourceType = typeof(Localization))]
        [Required]
        public int liHdTicketSlaId { get; set; }
        [DisplayConditionAs("sHdTicketSla")]
        public bool liHdTicketSlaIdEnabled { get; set; }

        [Display(Name = "Notes", ResourceType = typeof(Localization))]
        public string mHdTicketNotice { get; set; }
        public bool mHdTicketNoticeEnabled { get; set; }

        [Display(Name = "DeviceCode", ResourceType = typeof(Localization))]
        public string sHdTicketDeviceCode { get; set; }
        public bool sHdTicketDeviceCodeEnabled { get; set; }

        [Display(Name = "RelatedAccount", ResourceType = typeof(Localization))]
        [DisplayConditionAs("RelatedAccount")]
        public int? RelatedAccountId { get; set; }
        [DisplayConditionAs("RelatedAccount")]
        public bool RelatedAccountIdEnabled { get; set; }
        public int? iHdTicketSolverOrder { get; set; }
        public bool iHdTicketSolverOrderEnabled { get; set; }
        public string sHdTicketGroup { get; set; }
        public bool sHdTicketGroupEnabled { get; set; }

        [Display(Name = "InternalTarget", ResourceType = typeof(Localization))]
        [DisplayConditionAs("InternalTarget")]
        public InternalTarget InternalTarget { get; set; }
        [DisplayConditionAs("InternalTarget")]
        public bool InternalTargetEnabled { get; set; }

        [Display(Name = "UnregisteredUser", ResourceType = typeof(Localization))]
        public bool UnregisteredUser { get; set; }

        [Display(Name = "RequestedForLong", ResourceType = typeof(Localization))]
        public bool RequestedForEnabled { get; set; }
        /// <summary>
        /// Person id that all tickets share as requested-for, or null when the tickets differ or
        /// when it equals the common requester; RequestedForEnabled follows it.
        /// </summary>
        public int? RequestedForSuggestionHelper { get; set; }

        /// <summary>
        /// Throws InvalidOperationException from .Value when liHdTicketUserPersonId is null;
        /// LoadStuff sets that id from the first ticket, or to -1 when the requesters differ.
        /// </summary>
        public bool ShowRequestedFor()
        {
            return tPerson.IsPersonTicketRequesterAuthority(liHdTicketUserPersonId.Value);
        }

        public bool liHdTicketUserPersonIdEnabled { get; set; }

        //For editing multiple tickets
        public string SectionIds { get; set; }
        /// <summary>
        /// Both id strings are built by LoadStuff as ids joined with ", ".
        /// </summary>
        public string RequesterIds { get; set; }

        //For editing single tickets
        public int? SectionId { get; set; }
        public tPerson RequesterPerson { get; set; }
        public string sPersonEmail { get; set; }
        public string Email2 { get; set; }
        public int? liHdTicketUserPersonId { get; set; }
        public string sHdTicketUser { get; set; }
        public string UserEmail2 { get; set; }
        public string sHdTicketUserPhone { get; set; }
        public string UserPhone2 { get; set; }
        public string sHdTicketUserMobile { get; set; }
        public string sHdTicketUserCompany { get; set; }
        public string sHdTicketUserDepartment { get; set; }
        public string sHdTicketUserOffice { get; set; }
        public string sHdTicketUserWorkPosition { get; set; }
        public string mHdTicketUserContact { get; set; }

        //message if some test was failed during running
        public bool ShowTicketStateCannotBeChangedMessage { get; set; }
        /// <summary>
        /// Set by Execute when a ticket fails its edit-permission check; the flag above covers
        /// validation and required-field failures.
        /// </summary>
        public bool ShowTicketCannotBeChangedMessage { get; set; }

        /// <summary>
        /// 0 when the requester differs between tickets or when the person has no account.
        /// </summary>
        public int liHdTicketUserAccountId { get; set; }

        /// <summary>
        /// Runs neither LoadStuff nor the common-value pass, so lists and fields stay at their
        /// defaults until they are assigned.
        /// </summary>
        public TicketsEditModel()
        {
            ShowTicketStateCannotBeChangedMessage = false;
        }

        /// <summary>
        /// Loads the not-removed tickets through the base class, then runs LoadStuff, then reduces
        /// each field to a common value.
        /// </summary>
        public TicketsEditModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            ShowTicketStateCannotBeChangedMessage = false;
            // LoadStuff runs before TicketStateId is assigned below, so during that call
            // TicketStateId still holds its default 0.
            LoadStuff();

            // Each pair below takes the first ticket's value and keeps it only if every ticket has
            // the same one. Otherwise a marker replaces it: 0 for ids, and null or an empty string
            // for text. For example, urgencies 2 and 3 leave sUrgency as an empty string.
            // TicketList[0] assumes at least one ticket was loaded.
            TicketStateId = TicketList[0].TicketStateId;
            TicketStateId = TicketList.All(x => x.TicketStateId == TicketStateId) ? TicketStateId : 0;

            sImpact = TicketList[0].Impact.ToString();
            // Mixed impact becomes null here, while mixed urgency and priority below become an
            // empty string.
            sImpact = TicketList.All(x => x.Impact.ToString() == sImpact) ? sImpact : null;
            sUrgency = TicketList[0].Urgency.ToString();
            sUrgency = TicketList.All(x => x.Urgency.ToString() == sUrgency) ? sUrgency : "";
            sPriority = TicketList[0].Priority.ToString();
            sPriority = TicketList.All(x => x.Priority.ToString() == sPriority) ? sPriority : "";

            liHdTicketSlaId = TicketList[0].liHdTicketSlaId;
            liHdTicketSlaId = TicketList.All(x => x.liHdTicketSlaId == liHdTicketSlaId) ? liHdTicketSlaId : 0;

            sHdTicketDeviceCode = TicketList[0].sHdTicketDeviceCode;
            sHdTicketDeviceCode = TicketList.All(x => x.sHdTicketDeviceCode == sHdTicketDeviceCode) ? sHdTicketDeviceCode : "";

            RelatedAccountId = TicketList[0].RelatedAccountId;
            RelatedAccountId = TicketList.All(x => x.RelatedAccountId == RelatedAccountId) ? RelatedAccountId : null;

            mHdTicketNotice = TicketList[0].mHdTicketNotice;
            mHdTicketNotice = TicketList.All(x => x.mHdTicketNotice == mHdTicketNotice) ? mHdTicketNotice : "";

            iHdTicketSolverOrder = TicketList[0].iHdTicketSolverOrder;
            iHdTicketSolverOrder = TicketList.All(x => x.iHdTicketSolverOrder == iHdTicketSolverOrder) ? iHdTicketSolverOrder : null;

            sHdTicketGroup = TicketList[0].sHdTicketGroup;
            sHdTicketGroup = TicketList.All(x => x.sHdTicketGroup == sHdTicketGroup) ? sHdTicketGroup : "";
        }

        /// <summary>
        /// Builds dropdown data and requester details from TicketList. It reads TicketList[0]
        /// throughout, and it reads UnregisteredUser before setting it near the end.
        /// </summary>
        public void LoadStuff() // stuff = data for various dropdowns
        {
            // Custom columns are narrowed to those every ticket has; the loop also intersects the
            // first ticket with itself. InvalidFormat is cleared on the result.
            customCols = TicketList[0].CustomColumns();
            foreach (tHdTicket i in TicketList)
            {
                customCols = customCols.Intersect(i.CustomColumns());
            }
            customCols.InvalidFormat = "";

            // States are intersected ticket by ticket with TicketStateEqualityComparer, so only
            // states every ticket may enter remain. The id check skips re-fetching for any ticket
            // whose id matches the first one.
            states = tHdTicket.GetAvailableStates(TicketList[0].iHdTicketId, TicketStateModel.ChangeStateMode.EditTicket);
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.iHdTicketId != TicketList[0].iHdTicketId)
                {
                    states = states.Intersect(tHdTicket.GetAvailableStates(ticket.iHdTicketId, TicketStateModel.ChangeStateMode.EditTicket), new TicketStateEqualityComparer());
                }
            }
            var tempTicketStateId = TicketList.First().TicketStateId;
            tempTicketStateId = TicketList.All(x => x.TicketStateId == TicketStateId) ? TicketStateId : 0;
            // Option values are the state ids as strings, and Selected marks the state whose id
            // equals tempTicketStateId.
            availableStates = states.Select(s => new SelectListItem
            {
                Value = s.id.ToString(),
                Text = s.LocalizedState,
                Selected = s.id == tempTicketStateId,
            });


            // Impact and urgency options come from the first ticket's values alone, unlike
            // priority and SLA below, which account for mixed values.
            impactList = tHdTicket.GetImpactList(TicketList[0].Impact);
            urgencyList = tHdTicket.GetUrgencyList(TicketList[0].Urgency);

            var liHdTicketPriorityId = TicketList.First().Priority;
            // -1 marks differing priorities. The Selected test compares option values with "-1" as
            // a string, so no option is preselected unless one carries that value.
            liHdTicketPriorityId = TicketList.All(x => x.Priority == liHdTicketPriorityId) ? liHdTicketPriorityId : -1;

            priorityList = tHdTicket.GetPriorityList(TicketList.First().Priority).Select(s => new SelectListItem()
            {
                Value = s.Value,
                Text = s.Text,
                Selected = s.Value == liHdTicketPriorityId.ToString()
            });

            // SLA options are narrowed like the states, using tSlaEqualityComparer, to the SLAs
            // offered for every ticket.
            IEnumerable<tSla> slaTemp = tHdTicket.GetSLAList(TicketList[0].iHdTicketId);
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.iHdTicketId != TicketList[0].iHdTicketId)
                {
                    slaTemp = slaTemp.Intersect(tHdTicket.GetSLAList(ticket.iHdTicketId), new tSlaEqualityComparer());
                }
            }

            var liHdTicketSlaId = TicketList.First().liHdTicketSlaId;
            // This local shadows the property and is -1 when the SLAs differ, so no option is
            // selected unless an SLA id is -1.
            liHdTicketSlaId = TicketList.All(x => x.liHdTicketSlaId == liHdTicketSlaId) ? liHdTicketSlaId : -1;
            slaList = slaTemp.Select(s => new SelectListItem
            {
                Value = s.iSlaId.ToString(),
                Text = s.LocalizedSla,
                Selected = s.iSlaId == liHdTicketSlaId
            });

            // The loop stops at the first mismatch in either value, so a differing target leaves
            // internalTargetDeadline at the first ticket's value.
            var internalTarget = TicketList[0].InternalTarget;
            var internalTargetDeadline = TicketList[0].InternalTargetDeadline;
            foreach (var ticket in TicketList)
            {
                if (internalTarget != ticket.InternalTarget)
                {
                    internalTarget = null;
                    break;
                }
                if (internalTargetDeadline != ticket.InternalTargetDeadline)
                {
                    internalTargetDeadline = null;
                    break;
                }
            }
            // A populated InternalTarget needs only a non-null deadline, whatever the target;
            // otherwise the parameterless one is used.
            if (internalTargetDeadline != null)
            {
                InternalTarget = new InternalTarget(internalTarget, internalTargetDeadline);
            }
            else
            {
                InternalTarget = new InternalTarget();
            }

            // The emails are kept only when every ticket has the same requester person, while
            // RequesterPerson itself stays the first ticket's.
            sPersonEmail = TicketList[0].RequesterPerson.sPersonEmail;
            Email2 = TicketList[0].RequesterPerson.Email2;
            RequesterPerson = TicketList[0].RequesterPerson;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.RequesterPerson.iPersonId != RequesterPerson.iPersonId)
                {
                    sPersonEmail = Email2 = null;
                    break;
                }
            }


            // When reached from the ticket-id constructor, UnregisteredUser is still false here,
            // so the else branch runs; the flag is set further below.
            if (UnregisteredUser)
            {
                liHdTicketUserPersonId = -1;
                liHdTicketUserAccountId = 0;
            }
            else
            {
                liHdTicketUserPersonId = TicketList[0].liHdTicketUserPersonId;
                foreach (tHdTicket ticket in TicketList)
                {
                    if (ticket.liHdTicketUserPersonId != liHdTicketUserPersonId)
                    {
                        liHdTicketUserPersonId = -1;
                        break;
                    }
                }
                // -1 marks differing requesters and maps to account 0. Otherwise the person's
                // account id is looked up, and a null account also gives 0.
                liHdTicketUserAccountId = liHdTicketUserPersonId == -1 ? 0 : tPerson.Get(liHdTicketUserPersonId.Value).liAccountId ?? 0;
            }

            // Each contact field below keeps the first ticket's value only if all tickets match,
            // else it becomes null. Execute writes these nulls too when the requester is enabled.
            sHdTicketUser = TicketList[0].sHdTicketUser;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUser != sHdTicketUser)
                {
                    sHdTicketUser = null;
                    break;
                }
            }
            UserEmail2 = TicketList[0].UserEmail2;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.UserEmail2 != UserEmail2)
                {
                    UserEmail2 = null;
                    break;
                }
            }
            sHdTicketUserPhone = TicketList[0].sHdTicketUserPhone;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserPhone != sHdTicketUserPhone)
                {
                    sHdTicketUserPhone = null;
                    break;
                }
            }
            UserPhone2 = TicketList[0].UserPhone2;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.UserPhone2 != UserPhone2)
                {
                    UserPhone2 = null;
                    break;
                }
            }
            sHdTicketUserMobile = TicketList[0].sHdTicketUserMobile;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserMobile != sHdTicketUserMobile)
                {
                    sHdTicketUserMobile = null;
                    break;
                }
            }
            sHdTicketUserCompany = TicketList[0].sHdTicketUserCompany;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserCompany != sHdTicketUserCompany)
                {
                    sHdTicketUserCompany = null;
                    break;
                }
            }
            sHdTicketUserDepartment = TicketList[0].sHdTicketUserDepartment;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserDepartment != sHdTicketUserDepartment)
                {
                    sHdTicketUserDepartment = null;
                    break;
                }
            }
            sHdTicketUserOffice = TicketList[0].sHdTicketUserOffice;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserOffice != sHdTicketUserOffice)
                {
                    sHdTicketUserOffice = null;
                    break;
                }
            }
            sHdTicketUserWorkPosition = TicketList[0].sHdTicketUserWorkPosition;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.sHdTicketUserWorkPosition != sHdTicketUserWorkPosition)
                {
                    sHdTicketUserWorkPosition = null;
                    break;
                }
            }
            mHdTicketUserContact = TicketList[0].mHdTicketUserContact;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.mHdTicketUserContact != mHdTicketUserContact)
                {
                    mHdTicketUserContact = null;
                    break;
                }
            }

            // RequestedFor starts enabled and turns off when the tickets disagree on the
            // requested-for person.
            this.RequestedForSuggestionHelper = TicketList[0].RequestedForPersonId;
            RequestedForEnabled = true;

            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.RequestedForPersonId != this.RequestedForSuggestionHelper)
                {
                    this.RequestedForSuggestionHelper = null;
                    RequestedForEnabled = false;
                    break;
                }
            }
            // A common requested-for person equal to the common requester is dropped as well. For
            // example, if both are 42, the helper becomes null and the flag is disabled.
            if (this.RequestedForSuggestionHelper != null)
            {
                if (this.RequestedForSuggestionHelper.Value == liHdTicketUserPersonId)
                {
                    this.RequestedForSuggestionHelper = null;
                    RequestedForEnabled = false;
                }
            }

            // Tickets without a section are left out of SectionIds, while RequesterIds lists one
            // id per ticket, duplicates included.
            SectionIds = String.Join(", ", TicketList.Where(s => s.Section != null).Select(p => p.Section.iHdSectionId.ToString()));
            RequesterIds = String.Join(", ", TicketList.Select(p => p.RequesterPerson.iPersonId.ToString()));


            // Runs after the requester-id block above, so the value set here does not affect
            // liHdTicketUserPersonId in this call. The flag becomes the negation of
            // tPerson.IsAnyoneGuest over every ticket's requester.
            if (UnregisteredUser == false)
            {
                UnregisteredUser = !tPerson.IsAnyoneGuest(TicketList.Select(p => p.RequesterPerson.iPersonId));
            }

            // The loop treats a null Section on any ticket, the first one too, as "differs" (-1).
            SectionId = TicketList[0].Section?.iHdSectionId;
            foreach (tHdTicket ticket in TicketList)
            {
                if (ticket.Section == null || ticket.Section.iHdSectionId != SectionId)
                {                    
                    SectionId = -1;
                    break;
                }
            }
        }

        /// <summary>
        /// Applies the enabled fields ticket by ticket, each through its own TicketEditModel. A
        /// caught failure on one ticket sets a flag and moves on to the next ticket, and tickets
        /// already executed keep their changes. Exceptions of other types leave the loop.
        /// </summary>
        public override void Execute()
        {
            foreach (tHdTicket ticket in TicketList)
            {
                try
                {
                    TicketEditModel editticket = new TicketEditModel(ticket.iHdTicketId);
                    // Missing edit rights raise Forbidden, which is caught below as
                    // CustomHttpException and sets ShowTicketCannotBeChangedMessage.
                    if (!editticket.Ticket.CanEdit(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                    {
                        throw new CustomHttpException(HttpStatusCode.Forbidden);
                    }

                    // Compares the single-ticket model's own state values, before any bulk value
                    // is applied. It rejects a move into a state with Closed behavior when the
                    // current person may not close this ticket.
                    if (editticket.Ticket.TicketStateId != editticket.TicketStateId && Models.Database.TicketState.GetById(editticket.TicketStateId).TicketStateBehaviorId == (int)TicketStateBehavior.Closed && !tHdTicket.CanPersonCloseTicket(editticket.TicketId, PersonPrincipal.CurrentPersonId))
                    {
                        throw new ValidationException("close");
                    }
                    // Tickets whose section has a custom workflow URL are rejected, so the bulk
                    // edit never applies to them.
                    if (editticket.Ticket.Section?.sHdSectionHdTicketCustomWorkflowUrl != null)
                    {
                        throw new ValidationException("workflow");
                    }


                    // This local shadows the property and holds a per-ticket replacement state; 0
                    // means the bulk state id is used as is.
                    int TicketStateId = 0;
                    if (this.TicketStateId > 0)
                    {
                        // When the chosen state is not offered for this ticket, a state with the
                        // same name is looked up for it. If none is found (id 0), the ticket is
                        // rejected.
                        if (!tHdTicket.GetAvailableStates(editticket.TicketId, TicketStateModel.ChangeStateMode.EditTicket).Select(m => m.id).Contains(this.TicketStateId))
                        {
                            TicketStateId = Models.Database.TicketState.GetByName(Models.Database.TicketState.GetById(this.TicketStateId)._TicketState, editticket.TicketId).id;

                            if (TicketStateId == 0)
                            {
                                throw new ValidationException("TicketStateChangedDuringAction");
                            }
                        }
                    }

                    // While an approval is in progress, any enabled change of state is rejected
                    // for that ticket.
                    if (tHdTicket.ApprovalInProgress(editticket.TicketId) && this.TicketStateEnabled && editticket.Ticket.TicketStateId != this.TicketStateId)
                    {
                        throw new ValidationException("ApprovalChangedDuringAction");
                    }

                    // The name-matched replacement wins over the bulk id when one was found.
                    if (this.TicketStateEnabled && TicketStateId > 0)
                    {
                        editticket.TicketStateId = TicketStateId;
                    }
                    else if (this.TicketStateEnabled)
                    {
                        editticket.TicketStateId = this.TicketStateId;
                    }
                    if (this.sImpactEnabled)
                    {
                        editticket.sImpact = this.sImpact;
                    }
                    if (this.sUrgencyEnabled)
                    {
                        editticket.sUrgency = this.sUrgency;
                    }
                    if (this.sPriorityEnabled)
                    {
                        editticket.sPriority = this.sPriority;
                    }
                    if (this.liHdTicketSlaIdEnabled)
                    {
                        editticket.liHdTicketSlaId = this.liHdTicketSlaId;
                    }
                    if (this.mHdTicketNoticeEnabled)
                    {
                        editticket.mHdTicketNotice = this.mHdTicketNotice;
                    }
                    if (sHdTicketDeviceCodeEnabled)
                    {
                        editticket.sHdTicketDeviceCode = this.sHdTicketDeviceCode;
                    }
                    if (this.RelatedAccountIdEnabled)
                    {
                        editticket.RelatedAccountId = this.RelatedAccountId;
                    }
                    if (this.iHdTicketSolverOrderEnabled)
                    {
                        editticket.iHdTicketSolverOrder = this.iHdTicketSolverOrder;
                    }
                    if (this.sHdTicketGroupEnabled)
                    {
                        editticket.sHdTicketGroup = this.sHdTicketGroup;
                    }


                    // The internal target is applied only to tickets not yet closed; closed ones
                    // keep theirs without any error flag.
                    if (InternalTargetEnabled)
                    {
                        if (ticket.ClosedDate == null) //ClosedDate == null => ticket isn't closed yet
                        {
                            editticket.InternalTarget = this.InternalTarget;
                        }
                    }


                    if (liHdTicketUserPersonIdEnabled)
                    {
                        editticket.UnregisteredUser = this.UnregisteredUser;

                        // Any id not above zero, including the -1 mixed marker and null, makes the
                        // guest person the requester.
                        if (liHdTicketUserPersonId > 0)
                        {
                            editticket.Ticket.RequesterPerson = tPerson.Get(liHdTicketUserPersonId.Value);
                        }
                        else
                        {
                            editticket.Ticket.RequesterPerson = tPerson.GetGuest();
                        }

                        // Contact fields are written as they stand, so a null that marked
                        // differing values overwrites each ticket's own value. The requester email
                        // goes into sHdTicketUserEmail.
                        editticket.Ticket.sHdTicketUserEmail = sPersonEmail;
                        editticket.Ticket.sHdTicketUser = sHdTicketUser;
                        editticket.Ticket.UserEmail2 = UserEmail2;
                        editticket.Ticket.sHdTicketUserPhone = sHdTicketUserPhone;
                        editticket.Ticket.UserPhone2 = UserPhone2;
                        editticket.Ticket.sHdTicketUserMobile = sHdTicketUserMobile;
                        editticket.Ticket.sHdTicketUserCompany = sHdTicketUserCompany;
                        editticket.Ticket.sHdTicketUserDepartment = sHdTicketUserDepartment;
                        editticket.Ticket.sHdTicketUserOffice = sHdTicketUserOffice;
                        editticket.Ticket.sHdTicketUserWorkPosition = sHdTicketUserWorkPosition;
                        editticket.Ticket.mHdTicketUserContact = mHdTicketUserContact;

                        if (RequestedForEnabled)
                        {
                            if (this.RequestedForSuggestionHelper != null)
                            {
                                // The requested-for person is set only when tPerson.HasAnySla
                                // finds an SLA for that person in the ticket's section; otherwise
                                // the single-ticket model keeps its own setting.
                                if (tPerson.HasAnySla(this.RequestedForSuggestionHelper.Value, editticket.Ticket.liHdTicketHdSectionId))
                                {
                                    editticket.RequestedForEnabled = true;
                                    editticket.RequestedForSuggestionHelper = this.RequestedForSuggestionHelper.Value;
                                }
                            }
                        }
                        else if (!this.RequestedForEnabled && this.liHdTicketUserPersonIdEnabled)
                        {
                            editticket.RequestedForEnabled = false;
                        }
                    }

                    // Enabled custom column values are matched to the single ticket's columns by
                    // sColumn name. The first match takes the value, and unmatched names are
                    // ignored.
                    foreach (var custColValue in customCols.Values.Select((x, i) => new { Value = x, Index = i }))
                    {
                        if (custColValue.Value.ValueEnabled)
                        {
                            for (int i = 0; i < editticket.customCols.Values.Count(); i++)
                            {
                                if (editticket.customCols.Values.ElementAt(i).Column.sColumn == custColValue.Value.Column.sColumn)
                                {
                                    editticket.customCols.Values.ElementAt(i).Value = custColValue.Value.Value;
                                    break;
                                }
                            }
                        }
                    }

                    // Saving happens in the single-ticket Execute; a RequiredFieldsException or
                    // ValidationException from it is reported through the state message flag.
                    editticket.Execute();
                }
                catch (RequiredFieldsException)
                {
                    ShowTicketStateCannotBeChangedMessage = true;
                }
                catch (ValidationException)
                {
                    ShowTicketStateCannotBeChangedMessage = true;
                }
                catch (CustomHttpException)
                {
                    ShowTicketCannotBeChangedMessage = true;
                }
            }
        }


        /// <summary>
        /// Returns the keys of the raised flags joined with commas. For example, both flags give
        /// "showTicketStateCannotBeChangedMessage,showTicketCannotBeChangedMessage", and no flags
        /// give an empty string.
        /// </summary>
        public string AfterEditMessage()
        {
            List<string> stringToReturn = new List<string>();

            if (this.ShowTicketStateCannotBeChangedMessage)
            {
                stringToReturn.Add("showTicketStateCannotBeChangedMessage");
            }

            if (this.ShowTicketCannotBeChangedMessage)
            {
                stringToReturn.Add("showTicketCannotBeChangedMessage");
            }

            return string.Join(",", stringToReturn);
        }
    }
}
