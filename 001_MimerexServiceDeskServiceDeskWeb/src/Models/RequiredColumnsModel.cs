/*
 * Collects the ticket fields that a state change or section move makes mandatory, shows them
 * pre-filled, validates them and writes back only those fields. The constructor copies the
 * ticket's current values into the form properties. A `RequiredColumns` overload then fills
 * `Required`, and every later step checks that list: `LoadStuff` narrows the custom column values
 * to the required ones, `CheckRequiredColumns` adds model errors, and `Execute` copies values onto
 * `Ticket`. `UpdateTicket` or `UpdateTicketMoveRequest` then saves through the scope's connection
 * and transaction. `Execute` must run before `UpdateTicket` on the same instance, because only
 * `Execute` sets `RecalcNextTarget`.
 */
using Mimerex.API.Common.Model.Database;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using DisplayAttribute = System.ComponentModel.DataAnnotations.DisplayAttribute;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class RequiredColumnsModel : TicketActionModel
    {
        /// <summary>
        /// Starts empty and is only ever appended to, so calling a `RequiredColumns` overload twice
        /// adds the same columns again; the checks use `Any`, so duplicates change nothing there.
        /// </summary>
        public List<tColumn> Required { get; set; } = new List<tColumn>();

        /// <summary>
        /// With this constructor, `InternalTarget` and `Deadline` stay null until set from outside,
        /// yet `CheckRequiredColumns` and `Execute` read their members whenever the matching column
        /// is required.
        /// </summary>
        public RequiredColumnsModel()
        {
        }

        /// <summary>
        /// Copies the ticket's current values so a required field appears pre-filled rather than
        /// blank.
        /// </summary>
        public RequiredColumnsModel(int ticketId) : base(ticketId)
        {
            // A stored name and deadline are passed on only when a deadline exists; otherwise the
            // internal target starts empty.
            if(Ticket.InternalTargetDeadline != null)
                InternalTarget = new InternalTarget(Ticket.InternalTarget, Ticket.InternalTargetDeadline);
            else
                InternalTarget = new InternalTarget();
            RelatedAccountId = Ticket.RelatedAccountId;
            sHdTicketDeviceCode = Ticket.sHdTicketDeviceCode;
            // Impact, urgency and priority are held as strings for the drop-downs; `Execute` turns
            // them back into numbers with `int.Parse`.
            sImpact = Ticket.Impact.ToString();
            sUrgency = Ticket.Urgency.ToString();
            sPriority = Ticket.Priority.ToString();
            iHdTicketSolverOrder = Ticket.iHdTicketSolverOrder;
            sHdTicketGroup = Ticket.sHdTicketGroup;
            Deadline = new CustomDateTimeModel(Ticket.dHdTicketDeadline, true, false);
            // Overwrites the stored deadline just loaded with the deadline computed from the SLA,
            // so the form proposes the SLA value.
            Deadline.Value = Ticket.getDeadlineAcordingSLA();
            // `Execute` hands this comma-separated string back to
            // `TicketNode.CreateAndRemoveNonExistingNodes` to sync the ticket's nodes.
            Objects = TicketNode.GetNodesInCommaString(ticketId);
        }

        [Display(Name = "InternalTarget", ResourceType = typeof(Localization))]
        [DisplayConditionAs("InternalTarget")]
        public InternalTarget InternalTarget { get; set; }

        [Display(Name = "DeviceCode", ResourceType = typeof(Localization))]
        public string sHdTicketDeviceCode { get; set; }

        public string Objects { get; set; }

        [Display(Name = "RelatedAccount", ResourceType = typeof(Localization))]
        [DisplayConditionAs("RelatedAccount")]
        public int? RelatedAccountId { get; set; }

        [DisplayConditionAs("Impact")]
        [Display(Name = "Impact", ResourceType = typeof(Localization))]
        public string sImpact { get; set; }
        
        [DisplayConditionAs("Urgency")]
        [Display(Name = "Urgency", ResourceType = typeof(Localization))]
        public string sUrgency { get; set; }

        [DisplayConditionAs("Priority")]
        [Display(Name = "Priority", ResourceType = typeof(Localization))]
        public string sPriority { get; set; }

        public bool DontNotifyUser { get; set; }
        public int? iHdTicketSolverOrder { get; set; }
        public string sHdTicketGroup { get; set; }
        /// <summary>
        /// Set by `Execute` only when the submitted internal target deadline differs from the
        /// stored one, and read only by `UpdateTicket`.
        /// </summary>
        private bool RecalcNextTarget { get; set; }
        
        public CustomDateTimeModel Deadline { get; set; }

        public IEnumerable<SelectListItem> ImpactList { get; set; }
        public IEnumerable<SelectListItem> UrgencyList { get; set; }
        public IEnumerable<SelectListItem> PriorityList { get; set; }
        public UrlHelper Url { get; set; }
        public CustomColumns CustomCols { get; set; }
        public CustomColumns OldCustomCols { get; set; }

        /// <summary>
        /// Without `sectionId`, the ticket's own section decides which section type supplies the
        /// required columns for the given behavior.
        /// </summary>
        public void RequiredColumns(TicketStateBehavior.BehaviorId id, int? sectionId = null)
        {
            foreach (var column in tHdSection.GetType(sectionId ?? Ticket.liHdTicketHdSectionId).RequiredColumns(id))
            {
                Required.Add(column);
            }
        }
        /// <summary>
        /// Takes the required columns for a ticket state id from `TicketType` instead of a section
        /// type.
        /// </summary>
        public void RequiredColumns(int id)
        {
            foreach (var column in TicketType.RequiredColumnsByStateId(id))
            {
                Required.Add(column);
            }
        }

        public override void Execute()
        {
            if (Ticket == null) throw new TicketNotFoundException(TicketId);
            // Each block applies only when its column name is in `Required`, matched
            // case-sensitively; submitted values for other fields are ignored.
            if (Required.Any(i => string.Equals(i.sColumn, "dHdTicketDeadline")))
            {
                Ticket.dHdTicketDeadline = Deadline.Value;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "InternalTarget")))
            {
                Ticket.InternalTarget = InternalTarget.Name;
                // Compared before the overwrite on the next line, because afterwards the two
                // values would always match. An unchanged deadline therefore triggers no alert
                // recalculation.
                if (InternalTarget.Deadline.Value != Ticket.InternalTargetDeadline)
                    RecalcNextTarget = true;
                Ticket.InternalTargetDeadline = InternalTarget.Deadline.Value;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "RelatedAccountId")))
            {
                Ticket.RelatedAccountId = RelatedAccountId;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "sHdTicketDeviceCode")))
            {
                Ticket.sHdTicketDeviceCode = sHdTicketDeviceCode;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Impact")))
            {
                // `int.Parse` throws on an empty or non-numeric string, so `CheckRequiredColumns`
                // must reject an empty value before this runs.
                Ticket.Impact = int.Parse(sImpact);
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Urgency")))
            {
                Ticket.Urgency = int.Parse(sUrgency);
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Priority")))
            {
                Ticket.Priority = int.Parse(sPriority);
            }
            if (Required.Any(i => string.Equals(i.sColumn, "iHdTicketSolverOrder")))
            {
                Ticket.iHdTicketSolverOrder = iHdTicketSolverOrder;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "sHdTicketGroup")))
            {
                Ticket.sHdTicketGroup = sHdTicketGroup;
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Objects")))
            {
                TicketNode.CreateAndRemoveNonExistingNodes(Ticket.iHdTicketId, Objects);
            }
        }

        public IEnumerable<string> UpdateTicket(ScopeInfo scope)
        {
            // Collects the changed column names before the row is written, then returns them to
            // the caller.
            var changedColumns = Ticket.SaveTicketChanges();
            scope.Connection.Update(Ticket, transaction: scope.Transaction);
            OldCustomCols = new CustomColumns();
            // The baseline holds only the required custom values, freshly loaded from the ticket;
            // `SaveTicketChanges` compares `CustomCols` against it. `CustomCols` must already be
            // set, by `LoadStuff` or by binding.
            OldCustomCols.Values = GetRequiredCustomValues(Ticket.CustomColumns());
            CustomCols.UpdateValues(CustomCols.SaveTicketChanges(OldCustomCols));
            if (RecalcNextTarget)
            {
                // Runs after the ticket row has been updated, so the recalculation sees the new
                // internal target deadline.
                Ticket.RecalcInternalTargetTicketAlert(Ticket.iHdTicketId, true);
            }
            return changedColumns;
        }

        /// <summary>
        /// Unlike `UpdateTicket`, this builds the baseline from the target section's custom columns
        /// and never recalculates the internal target alert.
        /// </summary>
        public IEnumerable<string> UpdateTicketMoveRequest(ScopeInfo scope, int sectionId)
        {
            var changedColumns = Ticket.SaveTicketChanges();
            scope.Connection.Update(Ticket, transaction: scope.Transaction);

            OldCustomCols = new CustomColumns(true, Ticket.iHdTicketId, sectionId);
            OldCustomCols.Values = GetRequiredCustomValues(new CustomColumns(true, Ticket.iHdTicketId, sectionId));

            // The bound `CustomCols` gets the ticket id here so its values are saved against this
            // ticket.
            CustomCols.Id = Ticket.iHdTicketId;
            CustomCols.UpdateValues(CustomCols.SaveTicketChanges(OldCustomCols));

            return changedColumns;
        }

        /// <summary>
        /// Keeps each value whose column title equals some required title, in the order `GetValues`
        /// returns them. For example, titles A, B, C against required titles B, D yield just B. The
        /// `break` stops a value from being added twice when `Required` repeats a title. An empty
        /// `Required` gives an empty list.
        /// </summary>
        public IEnumerable<ColumnValue> GetRequiredCustomValues(CustomColumns columns)
        {
            var values = new List<ColumnValue>();
            foreach (var value in columns.GetValues())
            {
                foreach (var required in Required)
                {
                    if (string.Compare(value.Column.sTitle, required.sTitle) == 0)
                    {
                        values.Add(value);
                        break;
                    }
                }
            }

            // Flags the returned value objects themselves as required.
            values.ForEach(x => x.Required = true);
            return values;
        }

        /// <summary>
        /// Requires a non-null `Ticket` and an already filled `Required`; otherwise no custom
        /// values survive the filter.
        /// </summary>
        public virtual void LoadStuff()
        {
            CustomCols = Ticket.CustomColumns();
            CustomCols.Values = GetRequiredCustomValues(Ticket.CustomColumns());
            LoadCommonPart();
        }

        /// <summary>
        /// Fills `Required` itself with the columns for new tickets. It also works without a
        /// ticket, loading the section's custom columns with no ticket id.
        /// </summary>
        internal void LoadStuff(int sectionId)
        {
            RequiredColumns(TicketStateBehavior.BehaviorId.New, sectionId);

            if (Ticket != null)
            {
                CustomCols = new CustomColumns(true, Ticket.iHdTicketId, sectionId);
                CustomCols.Values =
                    GetRequiredCustomValues(new CustomColumns(true, Ticket.iHdTicketId, sectionId));
            }
            else
            {
                CustomCols = new CustomColumns(true, sectionId);
                CustomCols.Values = GetRequiredCustomValues(new CustomColumns(true, sectionId));
            }

            LoadCommonPart();
        }

        private void LoadCommonPart()
        {
            // With no ticket, 0 is passed as the selected value for each list.
            ImpactList = tHdTicket.GetImpactList(Ticket?.Impact ?? 0);
            UrgencyList = tHdTicket.GetUrgencyList(Ticket?.Urgency ?? 0);
            PriorityList = tHdTicket.GetPriorityList(Ticket?.Priority ?? 0);
        }
        
        /// <summary>
        /// `prefix` is prepended to each error key so errors attach to nested form fields; for
        /// example, a prefix of "Req." gives the key "Req.sImpact". Errors are only added, never
        /// cleared.
        /// </summary>
        public void CheckRequiredColumns(ModelStateDictionary ModelState, string prefix=null)
        {
            if (Required.Any(i => string.Equals(i.sColumn, "dHdTicketDeadline")))
            {
                // The deadline counts as missing if either its date or its time is missing.
                if(Deadline.Date == null || Deadline.Time == null)
                    ModelState.AddModelError(prefix+"Deadline", string.Format(Localization.FieldIsMandatory, Localization.Deadline));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "InternalTarget")))
            {
                // A missing date and a missing time add two separate errors under the same key.
                if (InternalTarget.Deadline.Date == null)
                    ModelState.AddModelError(prefix+"InternalTarget.Deadline", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
                if (InternalTarget.Deadline.Time == null)
                    ModelState.AddModelError(prefix+"InternalTarget.Deadline", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
                if (string.IsNullOrEmpty(InternalTarget.Name))
                    ModelState.AddModelError(prefix+"InternalTarget.Name", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "RelatedAccountId")))
            {
                if (RelatedAccountId == null)
                    ModelState.AddModelError(prefix+"RelatedAccountId", string.Format(Localization.FieldIsMandatory, Localization.RelatedAccount));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "sHdTicketDeviceCode")) && string.IsNullOrEmpty(sHdTicketDeviceCode))
            {
                ModelState.AddModelError(prefix+"sHdTicketDeviceCode", string.Format(Localization.FieldIsMandatory, Localization.DeviceCode));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Impact")) && string.IsNullOrEmpty(sImpact))
            {
                ModelState.AddModelError(prefix+"sImpact", string.Format(Localization.FieldIsMandatory, Localization.Impact));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Urgency")) && string.IsNullOrEmpty(sUrgency))
            {
                ModelState.AddModelError(prefix+"sUrgency", string.Format(Localization.FieldIsMandatory, Localization.Urgency));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Priority")) && string.IsNullOrEmpty(sPriority))
            {
                ModelState.AddModelError(prefix+"sPriority", string.Format(Localization.FieldIsMandatory, Localization.Priority));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "iHdTicketSolverOrder")))
            {
                if (iHdTicketSolverOrder == null)
                    ModelState.AddModelError(prefix+"iHdTicketSolverOrder", string.Format(Localization.FieldIsMandatory, Localization.Order));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "sHdTicketGroup")) && string.IsNullOrEmpty(sHdTicketGroup))
            {
                ModelState.AddModelError(prefix+"sHdTicketGroup", string.Format(Localization.FieldIsMandatory, Localization.Group));
            }
            if (Required.Any(i => string.Equals(i.sColumn, "Objects")) && string.IsNullOrEmpty(Objects))
            {
                // The error goes to the `Objects.ObjectId` key rather than to `Objects`.
                ModelState.AddModelError(prefix + "Objects.ObjectId", string.Format(Localization.FieldIsMandatory, Localization.Objects));
            }
        }
    }
}
