/*
 * Loads, validates and saves one ticket state of a process (a TicketType row) for the state
 * editor. GetEditStateModel builds the model: defaults for a new state, or a TicketState row read
 * through Dapper for an existing one, plus derived flags, previews and default approval targets.
 * The form posts the model back; Validate adds errors to the MVC model state, and CreateOrUpdate
 * writes everything in one ConnectionScope. The first step of that write clears fields that the
 * chosen mode (close after solution, approval, transit) does not use. It then inserts or updates
 * the row and rewrites solver instructions, allowed transitions, required columns and custom
 * columns under the resulting StateId.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    /// <summary>
    /// The model inherits the TicketState database row and adds form-only fields. Several of those
    /// fields (FirstAssing, ApprovalByPerson, the UseDefault flags, TransitTo,
    /// SolverGroupRoleIdEnabled) are derived on load and turned back into column values on save.
    /// </summary>
    public class EditStateModel : Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState
    {
        public EditStateModel()
        {
            // CustomColumns builds a new object on every read, so CustomCols keeps one instance
            // that later edits and UpdateValues act on.
            CustomCols = CustomColumns;
        }

        public string ProcessName { get; set; }
        /// <summary>
        /// Zero marks a new state throughout CreateOrUpdate; after the insert it is replaced by the
        /// id read back from the database.
        /// </summary>
        public int StateId { get; set; }
        public string TicketState { get; set; }
        /// <summary>
        /// True when the stored TicketStateBehaviorId is 2. Saving with it set moves behavior 2 to
        /// this state and sets every other behavior-2 state of the process to 10.
        /// </summary>
        public bool FirstAssing { get; set; }
        /// <summary>
        /// Set to false on load when the stored behavior is neither 2 nor 10, so the FirstAssing
        /// checkbox cannot change that behavior.
        /// </summary>
        public bool AutoPassCheckBoxEnabled { get; set; }
        /// <summary>
        /// True exactly when GetEditStateModel was called with order 0.
        /// </summary>
        public bool ClosePopupAfterFinished { get; set; }
        public List<Column> MandatoryColumns { get; set; }
        public string MandatoryColumnsPreview { get; set; }
        /// <summary>
        /// JSON list of Column objects; CreateOrUpdate reads only ColumnId and Mandatory from it to
        /// rewrite TicketStateRequiredColumn.
        /// </summary>
        public string MandatoryColumnsJson { get; set; }
        public List<State> AllowedStates { get; set; }
        public string AllowedStatesPreview { get; set; }
        /// <summary>
        /// Comma-separated state ids. Entries that do not parse as int are dropped on save.
        /// </summary>
        public string AllowedStatesIds { get; set; }
        /// <summary>
        /// Derived as ApprovalPersonId &gt; 0. It picks person or schema as the approver, and the
        /// unused one is cleared on save.
        /// </summary>
        public bool ApprovalByPerson { get; set; }
        /// <summary>
        /// True when no custom approver template is stored. On save it sets the template to null,
        /// so the default is used.
        /// </summary>
        public bool UseDefaultMessageTemplate { get; set; }
        /// <summary>
        /// Lives on the TicketType row, not on the state. It is read only for behavior 3 and is
        /// capped at 9999 when written.
        /// </summary>
        public double? BackResolveDeadlineHours { get; set; }
        /// <summary>
        /// Key handed to tAct.SaveImagesFromStore so that uploaded images are attached to this
        /// state's solver instructions.
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        public bool Popup { get; set; }
        public bool UseDefaultNotificationForRequesterTemplate { get; set; }
        /// <summary>
        /// Computed by SetTransitTo from the stored columns. Validate and CreateOrUpdate branch on
        /// it.
        /// </summary>
        public TransitToStates TransitTo { get; set; }
        public int RelatedTicketRulesCount { get; set; }
        /// <summary>
        /// Preview text built by GetRelatedTicketRules: at most three template names, followed by
        /// "..." when there are four or more.
        /// </summary>
        public string RelatedTicketRules { get; set; }
        /// <summary>
        /// True when a SolverGroupRoleId is stored. Clearing it nulls SolverGroupRoleId on save,
        /// and setting it makes the role required in Validate.
        /// </summary>
        public bool SolverGroupRoleIdEnabled { get; set; }
        public CustomColumns CustomCols { get; set; }
        [Mimerex.API.Utils.Ignore]
        public CustomColumns CustomColumns
        {
            get
            {
                // A zero id means the row does not exist yet, so the new-record constructor is
                // used instead of loading values for an id.
                if (id == 0)
                    return new CustomColumns(true, "TicketStateCust");
                else
                    return new CustomColumns(id, "TicketStateCust");
            }
        }
        
        /// <summary>
        /// All mirrors TransitToAllStates. ByApprovalResult means an approval state routes by its
        /// four outcome target ids. Selected uses the TicketStateRelation list built from
        /// AllowedStatesIds.
        /// </summary>
        public enum TransitToStates
        {
            All,
            Selected,
            ByApprovalResult
        }

        /// <summary>
        /// stateId 0 builds a new state; a processId of 0 is taken from the loaded row. A nonzero
        /// order overrides the state's Order, and order 0 also marks the editor as a popup.
        /// </summary>
        public static EditStateModel GetEditStateModel(int processId, int stateId, int order = 0)
        {
            var model = new EditStateModel();
            var popup = (order == 0);

            IEnumerable<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState> states;

            using (var scope = ConnectionScope.Get())
            {
                // New state: transit to all states, a fresh upload key and no related rules. The
                // approval targets are filled from the process states further down.
                if (stateId == 0)
                {
                    model.AutoPassCheckBoxEnabled = true;
                    model.TransitToAllStates = true;
                    model.UniqueUploadId = Guid.NewGuid();
                    model.RelatedTicketRulesCount = 0;
                }
                else
                {
                    // Dapper creates a new EditStateModel for the row, so the instance made above
                    // is discarded. Its constructor runs before id is set, which is why CustomCols
                    // is rebuilt later from the loaded id.
                    model = scope.Connection.Query<EditStateModel>(@"
select id, TicketState, TicketTypeId, [Description], SolverInstructions, TicketStateBehaviorId, TransitToAllStates, CloseAfterSolution, IsApprovalState,
OnRejectedStateId, OnApprovalStateId, OnCanceledStateId, OnExpiredStateId, ApprovalSchemaId, [Order],
ApprovalPersonId, ApprovalExpirationHours, ApprovalAutoStart, CustomMessageForApproverTemplate, SendNotificationForRequester, CustomNotificationForRequesterTemplate, PauseSla,
DisplayCommandMoveToService, DisplayCommandAssignToSolver, SolverGroupRoleId
from TicketState
where id = @StateId;", new { StateId = stateId }, scope.Transaction).SingleOrDefault();

                    // add auto pass checbox that is missing in database
                    model.AutoPassCheckBoxEnabled = true;

                    // Lets callers pass only the state id. If the row has no TicketTypeId,
                    // processId stays 0.
                    if (processId == 0)
                        processId = model.TicketTypeId ?? processId;

                    // Behavior 2 shows as FirstAssing checked and behavior 10 as unchecked. Any
                    // other behavior, for example 3, disables the checkbox so that saving does not
                    // alter it.
                    if (model.TicketStateBehaviorId == 2)
                        model.FirstAssing = true; //state past Assigned
                    else if (model.TicketStateBehaviorId == 10)
                        model.FirstAssing = false; //ordinary
                    else
                    {
                        model.FirstAssing = false; //disable passing behaviors
                        model.AutoPassCheckBoxEnabled = false;
                    }

                    // Behavior 3 edits a deadline stored on the process, so it is read from
                    // TicketType using the possibly derived processId.
                    if (model.TicketStateBehaviorId == 3) //state past Resolved
                        model.BackResolveDeadlineHours = scope.Connection.Query<double?>(@" select BackResolveDeadlineHours from TicketType where id = @processId", new { processId = processId }, scope.Transaction).SingleOrDefault();

                    IEnumerable<tDocument> tDocuments = tDocument.GetBySolverInstruction(stateId);
                    // Rewrites the HTML with the documents stored for this state's solver
                    // instruction; the out argument overwrites the list passed in.
                    model.SolverInstructions = AttachmentHelper.InsertIntextImageToHtml(model.SolverInstructions, tDocuments, out tDocuments);

                    model.UniqueUploadId = new AttachmentsModel().UniqueUploadId;                    
                    (model.AllowedStatesPreview, model.AllowedStatesIds) = State.GetAllowedStates(processId, stateId);
                    // Only whether a role is stored matters here; the role id itself stays in
                    // SolverGroupRoleId.
                    model.SolverGroupRoleIdEnabled = model.SolverGroupRoleId != null;
                    (model.RelatedTicketRulesCount, model.RelatedTicketRules) = GetRelatedTicketRules(stateId);
                }
            }

            var processService = new ProcessService();
            // The process states serve two uses: the default Order of a new state and the fallback
            // approval target ids.
            states = processService.FindStates(null, processId);

            // A new state without an order goes after the highest state below 1000. With orders
            // 10, 20 and 1500, it gets 21. Last() throws when no state of the process has an Order
            // below 1000.
            if (order == 0 && stateId == 0)
                model.Order = states.Where(x => x.Order < 1000).OrderBy(y => y.Order).Last().Order + 1;
            else if (order != 0)
                model.Order = order;

            model.ClosePopupAfterFinished = popup;
            // Rebuilt now that id holds the loaded state's id, so the custom columns belong to
            // that row instead of a new one.
            model.CustomCols = model.CustomColumns;
            model.TicketTypeId = processId;
            model.ProcessName = ProcessModel.GetProcessName(processId);
            model.StateId = stateId;
            // Also returns the preview text through the out parameter, which is copied into
            // MandatoryColumnsPreview on the next line.
            model.MandatoryColumns = Column.GetColumns(processId, stateId, out string MandatoryColumnsPreview);
            model.MandatoryColumnsPreview = MandatoryColumnsPreview;
            // A null ApprovalPersonId compares as false, so the schema option is chosen.
            model.ApprovalByPerson = model.ApprovalPersonId > 0;
            model.UseDefaultMessageTemplate = model.CustomMessageForApproverTemplate == null;
            model.UseDefaultNotificationForRequesterTemplate = model.CustomNotificationForRequesterTemplate == null;
            // Runs before the target defaults below. A state whose stored targets are null
            // therefore gets Selected, not ByApprovalResult.
            model.SetTransitTo();

            // Fallback targets for the form: the first state returned by FindStates for approval,
            // cancel and reject, and the last for expiry; they stay null when the process has no
            // states.
            if (model.OnApprovalStateId == null) model.OnApprovalStateId = states.Any() ? states.First().id : (int?)null;
            if (model.OnCanceledStateId == null) model.OnCanceledStateId = states.Any() ? states.First().id : (int?)null;
            if (model.OnRejectedStateId == null) model.OnRejectedStateId = states.Any() ? states.First().id : (int?)null;
            if (model.OnExpiredStateId == null) model.OnExpiredStateId = states.Any() ? states.Last().id : (int?)null;

            return model;
        }

        /// <summary>
        /// Returns the total count and a short list. With rules A, B, C, D, E the result is (5, "A,
        /// B, C, ..."); with exactly four it is (4, "A, B, C, ..."), and with two it is (2, "A,
        /// B").
        /// </summary>
        public static (int rulesCount, string rulesString) GetRelatedTicketRules(int stateId)
        {
            var rules = Models.Database.TicketState.GetRelatedTicketRules(stateId);

            return (
                rulesCount: rules.Count(),
                rulesString: string.Join(", ", rules.Take(4)
                    .Select((r, i) => i == 3 ? "..." : r.TicketTemplate.Name))
            );
        }

        /// <summary>
        /// ByApprovalResult requires IsApprovalState and all four outcome ids. If even one is null,
        /// a state that does not transit to all states falls back to Selected.
        /// </summary>
        public void SetTransitTo()
        {
            if (TransitToAllStates)
                TransitTo = TransitToStates.All;
            else 
            {
                if (IsApprovalState 
                    && OnRejectedStateId != null
                    && OnExpiredStateId != null
                    && OnCanceledStateId != null
                    && OnApprovalStateId != null)
                    TransitTo = TransitToStates.ByApprovalResult;
                else
                    TransitTo = TransitToStates.Selected;
            }
        }

        /// <summary>
        /// Errors are keyed by property name so they appear beside the matching field. A name that
        /// is too long and duplicated adds two errors under TicketState.
        /// </summary>
        public void Validate(ModelStateDictionary state)
        {
            int maxLengthofStateName = 64;

            if (string.IsNullOrEmpty(TicketState))
                state.AddModelError("TicketState", Localization.FillInThisField);
            else
            {
                if (TicketState.Length > maxLengthofStateName)
                    state.AddModelError("TicketState", string.Format(Localization.StringMaxLength, null, maxLengthofStateName));

                // Queries the database, so it only runs once the name is known to be non-empty.
                if (StateNameDuplicated(TicketState))
                    state.AddModelError("TicketState", Localization.WarningStateExists);
            }

            // Approver fields are checked only for an auto-started approval state that is not
            // closed after solution. Those are the same cases in which CreateOrUpdate keeps them.
            if (IsApprovalState && !CloseAfterSolution)
            {
                if (ApprovalAutoStart && ApprovalByPerson)
                {
                    if (ApprovalPersonId == 0 || ApprovalPersonId == null)
                        state.AddModelError("ApprovalPersonId", Localization.FillInThisField);
                }

                if (ApprovalAutoStart && !ApprovalByPerson)
                {
                    if (ApprovalSchemaId == 0 || ApprovalSchemaId == null)
                        state.AddModelError("ApprovalSchemaId", Localization.FillInThisField);
                }
            }

            // Behavior 3 must carry a deadline because CreateOrUpdate writes it to the process
            // row.
            if(TicketStateBehaviorId == 3)
            {
                if(BackResolveDeadlineHours == null)
                {
                    state.AddModelError("BackResolveDeadlineHours", Localization.FillInThisField);
                }
            }

            if (SolverGroupRoleIdEnabled)
            {
                if (SolverGroupRoleId == null)
                {
                    state.AddModelError("SolverGroupRoleId", Localization.FillInThisField);
                }
            }

            // Selected with no ids would leave the state with no outgoing transitions after the
            // relation rows are rewritten.
            if (TransitTo == TransitToStates.Selected && string.IsNullOrEmpty(AllowedStatesIds))
                state.AddModelError("AllowedStatesPreview", Localization.SelectAtLeastOneStatus);

            if (TransitTo == TransitToStates.ByApprovalResult)
            {
                if (OnApprovalStateId == null)
                    state.AddModelError("OnApprovalStateId", Localization.FillInThisField);

                if (OnCanceledStateId == null)
                    state.AddModelError("OnCanceledStateId", Localization.FillInThisField);

                if (OnRejectedStateId == null)
                    state.AddModelError("OnRejectedStateId", Localization.FillInThisField);

                if (OnExpiredStateId == null)
                    state.AddModelError("OnExpiredStateId", Localization.FillInThisField);
            }
        }

        /// <summary>
        /// Everything runs inside one ConnectionScope. StateId must be known before solver
        /// instructions, relations, required columns and custom columns are written, which is why
        /// those steps come after the insert or update.
        /// </summary>
        public void CreateOrUpdate()
        {
            // These flags clear the stored values before the write, so the default template or no
            // role is saved.
            if (UseDefaultMessageTemplate)
                CustomMessageForApproverTemplate = null;

            if (UseDefaultNotificationForRequesterTemplate)
                CustomNotificationForRequesterTemplate = null;

            if (!SolverGroupRoleIdEnabled)
                SolverGroupRoleId = null;

            using (var scope = ConnectionScope.Get())
            {
                var connection = scope.Connection;
                var transaction = scope.Transaction;

                // Reads the stored values so that changes to texts, Order, CustomField1 and
                // PauseSla can be detected.
                var currentState = scope.Connection.Query(@"
select TicketState, [Description], SolverInstructions, [Order], CustomField1, PauseSla, DisplayCommandMoveToService
from TicketState
where id = @StateId;", new { StateId = StateId }, transaction: transaction).SingleOrDefault();

                // A new state has no row, so the posted values stand in. The text comparisons
                // below then find no change, and Order stays as posted.
                if (currentState == null)
                    currentState = new { TicketState = TicketState, Description = Description, SolverInstructions = SolverInstructions, Order = Order, CustomField1 = CustomField1 };


                // A changed name, description or solver instruction marks this state's
                // translations in tLocalization as needing an update.
                if (currentState.TicketState != TicketState)
                {
                    connection.Query(@"update tLocalization set NeedsUpdate = 1 where (sTable = 'TicketState' and sAttribute = 'TicketState' and iRecordId= @StateId);", new { StateId = StateId }, transaction);
                }
                if (currentState.Description != Description)
                {
                    connection.Query(@"update tLocalization set NeedsUpdate = 1 where (sTable = 'TicketState' and sAttribute = 'Description' and iRecordId= @StateId);", new { StateId = StateId }, transaction);
                }
                if (currentState.SolverInstructions != SolverInstructions)
                {
                    connection.Query(@"update tLocalization set NeedsUpdate = 1 where (sTable = 'TicketState' and sAttribute = 'SolverInstructions' and iRecordId= @StateId);", new { StateId = StateId }, transaction);
                }

                // The deadline is written to the process row. A null value is not capped, because
                // null > 9999 is false, and it is written as null.
                if (TicketStateBehaviorId == 3)
                {
                    if (BackResolveDeadlineHours > 9999)
                        BackResolveDeadlineHours = 9999;

                    connection.Query("update TicketType set BackResolveDeadlineHours = @BackResolveDeadlineHours where id = @TicketTypeId;", new { BackResolveDeadlineHours = BackResolveDeadlineHours, TicketTypeId = TicketTypeId }, transaction);
                }
                
                // Without close after solution, the approval mode decides which approver fields
                // survive. With person approval the schema is cleared; with schema approval the
                // person and expiry hours are cleared.
                if (CloseAfterSolution == false)
                {
                    if (IsApprovalState)
                    {
                        if (ApprovalAutoStart)
                        {
                            if (ApprovalByPerson)
                                ApprovalSchemaId = null;
                            else
                            {
                                ApprovalPersonId = null;
                                ApprovalExpirationHours = null;
                            }

                            if (CustomMessageForApproverTemplate != null && UseDefaultMessageTemplate)
                            {
                                connection.Query(@"delete from tLocalization where sTable = N'TicketState' and sAttribute = N'CustomMessageForApproverTemplate' and iRecordId = @StateId;
                                    exec spRebuildLocalizationCache;", new { StateId = StateId }, transaction);
                            }
                        }
                        else
                        {
                            // An approval state without auto start keeps its message template but
                            // none of the approver fields.
                            ApprovalSchemaId = null;
                            ApprovalPersonId = null;
                            ApprovalExpirationHours = null;
                        }
                    }
                    else
                    {
                        // A non-approval state keeps no approval settings at all.
                        ApprovalAutoStart = false;
                        ApprovalSchemaId = null;
                        ApprovalPersonId = null;
                        ApprovalExpirationHours = null;
                        CustomMessageForApproverTemplate = null;
                    }

                    // Outcome targets are stored only in ByApprovalResult mode. Clearing them
                    // otherwise is what lets the relation rewrite below run.
                    if(TransitTo != TransitToStates.ByApprovalResult)
                    {
                        NullOnApprovalStates();
                    }

                    if (CustomNotificationForRequesterTemplate != null && UseDefaultNotificationForRequesterTemplate)
                    {
                        connection.Query(@"delete from tLocalization where sTable = N'TicketState' and sAttribute = N'CustomNotificationForRequesterTemplate' and iRecordId = @StateId;
                                    exec spRebuildLocalizationCache;", new { StateId = StateId }, transaction);
                    }

                    // Behavior 2 is moved here: every other state of this process with behavior 2
                    // becomes 10 first, leaving this state as the only one in the process.
                    if (FirstAssing)
                    {
                        connection.Execute("update TicketState set TicketStateBehaviorId = 10 where TicketTypeId = @TicketTypeId and TicketStateBehaviorId = 2 and id != @StateId", new { TicketTypeId = TicketTypeId, StateId = StateId }, transaction);
                        TicketStateBehaviorId = 2;
                    }
                    else if (StateId == 0)
                    {
                        // A new state with the box unchecked is stored as an ordinary behavior-10
                        // state.
                        TicketStateBehaviorId = 10;
                    }
                    else if (TicketStateBehaviorId == 2)
                    {
                        // Unchecking the box on the current behavior-2 state turns it into
                        // behavior 10. Other behaviors, such as 3, are left as they are.
                        TicketStateBehaviorId = 10;
                    }
                }
                else
                {
                    // A state closed after solution drops approval and outcome settings, keeps its
                    // stored Order and transits to all states. It is then passed with the process
                    // id to WorkflowModel.MoveStatesBetweenResolvedAndClosed.
                    ApprovalAutoStart = false;
                    OnRejectedStateId = null;
                    OnApprovalStateId = null;
                    OnCanceledStateId = null;
                    OnExpiredStateId = null;
                    ApprovalSchemaId = null;
                    ApprovalPersonId = null;
                    ApprovalExpirationHours = null;
                    CustomMessageForApproverTemplate = null;
                    Order = currentState.Order;
                    CustomField1 = null;

                    TransitToAllStates = true;
                    IsApprovalState = false;

                    WorkflowModel.MoveStatesBetweenResolvedAndClosed(TicketTypeId);
                }

                // The insert shifts by one every live state of the process whose Order lies from
                // Order up to, but not including, the bracket limit, and then puts the new state
                // at Order.
                if (StateId == 0) //new state
                {
                    int highestStateOrder = Order;
                    int newOrderBraket = 1000;

                    // Order 21 shifts orders 21..999, and Order 1500 shifts 1500..1999. For Order
                    // of exactly 1000 or 2000, or 5000 and above, the limit stays 1000 and no
                    // state is shifted.
                    if (Order > 1000 && Order < 2000)
                        newOrderBraket = 2000;
                    else if (Order > 2000 && Order < 5000)
                        newOrderBraket = 5000;

                    connection.Query(@"
update TicketState set [Order] = [Order]+1 where [Order] >= @minValue and [Order] < @maxValue and TicketTypeId = @TicketTypeId and Removed IS NULL;

insert into TicketState (TicketTypeId, TicketState, [Description], SolverInstructions, [Order], TicketStateBehaviorId, CustomField1, 
    TransitToAllStates, ApprovalAutoStart, IsApprovalState, OnRejectedStateId, OnApprovalStateId, OnCanceledStateId, OnExpiredStateId,
    ApprovalSchemaId, ApprovalPersonId, ApprovalExpirationHours, CloseAfterSolution, CustomMessageForApproverTemplate, SendNotificationForRequester, CustomNotificationForRequesterTemplate, PauseSla,
    DisplayCommandMoveToService, DisplayCommandAssignToSolver, SolverGroupRoleId)
values (@TicketTypeId, @TicketState, @Description, @SolverInstructions, @Order, @TicketStateBehaviorId, null, @TransitToAllStates,
    @ApprovalAutoStart, @IsApprovalState, @OnRejectedStateId, @OnApprovalStateId, @OnCanceledStateId, @OnExpiredStateId,
    @ApprovalSchemaId, @ApprovalPersonId, @ApprovalExpirationHours, @CloseAfterSolution, @CustomMessageForApproverTemplate, @SendNotificationForRequester, @CustomNotificationForRequesterTemplate, @PauseSla, 
    @DisplayCommandMoveToService, @DisplayCommandAssignToSolver, @SolverGroupRoleId);",
                        new
                        {
                            TicketTypeId = TicketTypeId,
                            TicketState = TicketState,
                            Description = Description,
                            SolverInstructions = SolverInstructions,
                            Order = Order,
                            TicketStateBehaviorId = TicketStateBehaviorId,
                            TransitToAllStates = TransitToAllStates,
                            ApprovalAutoStart = ApprovalAutoStart,
                            IsApprovalState = IsApprovalState,
                            OnRejectedStateId = OnRejectedStateId,
                            OnApprovalStateId = OnApprovalStateId,
                            OnCanceledStateId = OnCanceledStateId,
                            OnExpiredStateId = OnExpiredStateId,
                            ApprovalSchemaId = ApprovalSchemaId,
                            ApprovalPersonId = ApprovalPersonId,
                            ApprovalExpirationHours = ApprovalExpirationHours,
                            CloseAfterSolution = CloseAfterSolution,
                            CustomMessageForApproverTemplate = CustomMessageForApproverTemplate,
                            minValue = highestStateOrder,
                            maxValue = newOrderBraket,
                            SendNotificationForRequester = SendNotificationForRequester,
                            CustomNotificationForRequesterTemplate = CustomNotificationForRequesterTemplate,
                            PauseSla = PauseSla,
                            DisplayCommandMoveToService = DisplayCommandMoveToService,
                            DisplayCommandAssignToSolver = DisplayCommandAssignToSolver,
                            SolverGroupRoleId = SolverGroupRoleId
                        }, transaction);

                    // Finds the new id by name among live states of the process. This relies on
                    // the name check in StateNameDuplicated; with no match StateId becomes 0.
                    StateId = connection.Query<int>(@"select id from TicketState where TicketState = @TicketState and TicketTypeId = @TicketTypeId and Removed is null;", new { TicketState = TicketState, TicketTypeId = TicketTypeId }, transaction).SingleOrDefault();
                }
                else //update
                {
                    // The stored CustomField1 is kept, so the posted value never overwrites it.
                    CustomField1 = currentState.CustomField1;

                    // SolverInstructions is left out here because it is written separately after
                    // image processing, once StateId is final.
                    connection.Query(@"
update TicketState set
TicketTypeId = @TicketTypeId,
TicketState = @TicketState,
[Description] = @Description,
[Order] = @Order,
TicketStateBehaviorId = @TicketStateBehaviorId,
CustomField1 = @CustomField1,
TransitToAllStates = @TransitToAllStates,
ApprovalAutoStart = @ApprovalAutoStart,
IsApprovalState = @IsApprovalState,
OnRejectedStateId = @OnRejectedStateId,
OnApprovalStateId = @OnApprovalStateId,
OnCanceledStateId = @OnCanceledStateId,
OnExpiredStateId = @OnExpiredStateId,
ApprovalSchemaId = @ApprovalSchemaId,
ApprovalPersonId = @ApprovalPersonId,
ApprovalExpirationHours = @ApprovalExpirationHours,
CloseAfterSolution = @CloseAfterSolution,
CustomMessageForApproverTemplate = @CustomMessageForApproverTemplate,
CustomNotificationForRequesterTemplate = @CustomNotificationForRequesterTemplate,
SendNotificationForRequester = @SendNotificationForRequester,
PauseSla = @PauseSla,
DisplayCommandMoveToService = @DisplayCommandMoveToService,
DisplayCommandAssignToSolver = @DisplayCommandAssignToSolver,
SolverGroupRoleId = @SolverGroupRoleId
where id = @StateId;",
                        new
                        {
                            TicketTypeId = TicketTypeId,
                            TicketState = TicketState,
                            Description = Description,
                            Order = Order,
                            TicketStateBehaviorId = TicketStateBehaviorId,
                            CustomField1 = CustomField1,
                            TransitToAllStates = TransitToAllStates,
                            ApprovalAutoStart = ApprovalAutoStart,
                            IsApprovalState = IsApprovalState,
                            OnRejectedStateId = OnRejectedStateId,
                            OnApprovalStateId = OnApprovalStateId,
                            OnCanceledStateId = OnCanceledStateId,
                            OnExpiredStateId = OnExpiredStateId,
                            ApprovalSchemaId = ApprovalSchemaId,
                            ApprovalPersonId = ApprovalPersonId,
                            ApprovalExpirationHours = ApprovalExpirationHours,
                            CloseAfterSolution = CloseAfterSolution,
                            CustomMessageForApproverTemplate = CustomMessageForApproverTemplate,
                            StateId = StateId,
                            SendNotificationForRequester = SendNotificationForRequester,
                            CustomNotificationForRequesterTemplate = CustomNotificationForRequesterTemplate,
                            PauseSla = PauseSla,
                            DisplayCommandMoveToService = DisplayCommandMoveToService,
                            DisplayCommandAssignToSolver = DisplayCommandAssignToSolver,
                            SolverGroupRoleId = SolverGroupRoleId
                        }, transaction);

                    // A change to PauseSla makes the paused hours of every ticket of the process
                    // be recalculated.
                    if (currentState.PauseSla != PauseSla)
                    {
                        RecalcSlaPausedHoursForProcess(TicketTypeId);
                    }
                }

                // Script is removed before the images are saved under the state id and the HTML is
                // stored.
                SolverInstructions = Mimerex.API.Utils.StringExtensions.StripJavaScript(SolverInstructions, true);
                SolverInstructions = tAct.SaveImagesFromStore(SolverInstructions, UniqueUploadId, "SolverInstructionsTicketStateId", StateId, tAct.HtmlObjectType.SolverInstruction, this);

                connection.Query(@"
update TicketState set
SolverInstructions = @SolverInstructions
where id = @StateId;",
                        new
                        {
                            SolverInstructions = SolverInstructions,
                            StateId = StateId
                        }, transaction);

                // The relation list is rewritten only in Selected mode: not transit-to-all and all
                // four outcome targets cleared.
                if (!CloseAfterSolution)
                {
                    if (!TransitToAllStates)
                    {
                        if (OnRejectedStateId == null && OnExpiredStateId == null && OnCanceledStateId == null && OnApprovalStateId == null)
                        {
                            connection.Query("delete from TicketStateRelation where BeginTicketStateId = @StateId;", new { StateId = StateId }, transaction);

                            if (!string.IsNullOrEmpty(AllowedStatesIds))
                            {
                                // "3, x, 7" becomes [3, 7]. Dapper expands the array for the in
                                // clause, and ids with no TicketState row add no relation.
                                var allowedIds = AllowedStatesIds.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)).Select(int.Parse).ToArray();
                                connection.Query("insert into TicketStateRelation select @StateId, id from TicketState where id in @AllowedIds;", new { StateId = StateId, AllowedIds = allowedIds }, transaction);
                            }
                        }
                    }

                    // Adds a relation from the process's behavior-1 state to this state. It is
                    // skipped when that state already transits to all states or the relation
                    // already exists.
                    if (FirstAssing)
                    {
                        const string sql = @"
if not exists (select 1 from TicketState where TransitToAllStates = 1 and TicketTypeId = @TicketTypeId and TicketStateBehaviorId = 1 and Removed is null) 
begin
	if not exists (select 1 from TicketStateRelation where BeginTicketStateId = (select id from TicketState where TicketStateBehaviorId = 1 and TicketTypeId = @TicketTypeId and Removed is null) and EndTicketStateId = @StateId) 
    begin
		insert into TicketStateRelation select id, @StateId from TicketState where TicketStateBehaviorId = 1 and TicketTypeId = @TicketTypeId and Removed is null
	end
end;";

                        connection.Query(sql, new { TicketTypeId = TicketTypeId, StateId = StateId }, transaction);
                    }
                }

                // Column ids are joined into the in lists of the SQL text. Each list is used only
                // when non-empty, because an empty in list is not valid SQL.
                var mandColumnsJson = JsonConvert.DeserializeObject<List<Column>>(MandatoryColumnsJson);
                var nonMandIds = mandColumnsJson.Where(x => x.Mandatory == false).Select(x => x.ColumnId.ToString()).ToArray();

                if (nonMandIds.Count() > 0)
                {
                    string colParam = String.Join(",", nonMandIds);
                    connection.Query(@"delete from TicketStateRequiredColumn where TicketStateId = @StateId and ColumnId in (" + colParam + ");", new { StateId = StateId }, transaction);
                }

                var mandIds = mandColumnsJson.Where(x => x.Mandatory == true).Select(x => x.ColumnId.ToString()).ToArray();

                if (mandIds.Count() > 0)
                {
                    string colParam = String.Join(",", mandIds);
                    // Only ids present in tColumn and not yet required for this state are
                    // inserted, so the same id posted twice adds no duplicate.
                    connection.Query(@"
insert into TicketStateRequiredColumn
select @StateId, iColumnId from tColumn where iColumnId in (" + colParam + @") and iColumnId not in (
	select ColumnId from TicketStateRequiredColumn WHERE TicketStateId = @StateId);", new { StateId = StateId }, transaction);
                }

                // A new state's custom columns were created without an id, so they are given the
                // fresh StateId before their values are saved.
                if (CustomCols.Id == 0)
                    CustomCols.Id = StateId;

                CustomCols.UpdateValues();
            }

        }

        /// <summary>
        /// Used when the state does not route by approval result, so that the outcome ids are not
        /// stored.
        /// </summary>
        private void NullOnApprovalStates()
        {
            OnRejectedStateId = null;
            OnApprovalStateId = null;
            OnCanceledStateId = null;
            OnExpiredStateId = null;
        }

        /// <summary>
        /// Collects every ticket whose section belongs to the process and calls
        /// spUpdateSlaPausedHours for each one in turn. Each ticket is marked processed so that the
        /// loop ends. The command timeout is 300 seconds. A null ticketTypeId matches no tickets.
        /// </summary>
        private void RecalcSlaPausedHoursForProcess(int? ticketTypeId)
        {
            int timeout = 300;
            string queryText = @"create table #ticketsToUpdate ( id int primary key, processed int)

            insert into #ticketsToUpdate 
		    select iHdTicketId,0 from tHdTicket t 
			join tHdSection s on t.liHdTicketHdSectionId = s.iHdSectionId
			join TicketType tt on s.TicketTypeId=tt.id
			where tt.id=@ticketTypeId

            while(exists(select 1 from #ticketsToUpdate where processed=0))
            begin

	            declare @id int;
	            select @id=id from #ticketsToUpdate where processed=0

	            exec spUpdateSlaPausedHours @id
	            update #ticketsToUpdate set processed=1 where id = @id
            end

            drop table #ticketsToUpdate";

            using (var scope = ConnectionScope.Get())
            {
                var connection = scope.Connection;
                var transaction = scope.Transaction;
                
                connection.Execute(queryText, new { ticketTypeId = ticketTypeId }, transaction, timeout);
            }
        }

        /// <summary>
        /// Counts other live states with the same name, either in this process or among states
        /// without a process. Among the latter, behaviors 1, 2, 3 and 11 are ignored. Excluding its
        /// own id lets an existing state keep its name.
        /// </summary>
        public bool StateNameDuplicated(string stateName)
        {
            int count;

            using (var scope = ConnectionScope.Get())
                count = scope.Connection.Query<int>("select count(*) from TicketState where ((TicketTypeId is null and TicketStateBehaviorId not in (1, 2, 3, 11)) or TicketTypeId = @ProcessId) and id != @StateId and TicketState = @stateName and Removed is null", new { ProcessId = TicketTypeId, StateId = StateId, stateName = stateName }, scope.Transaction).SingleOrDefault();

            return count > 0;
        }

        /// <summary>
        /// Returns the name of another live behavior-2 state in the process, or null when there is
        /// none. SingleOrDefault throws if there are several.
        /// </summary>
        public static string GetUsedAssignedState(int processId, int stateId)
        {
            string stateName;

            using (var scope = ConnectionScope.Get())
                stateName = scope.Connection.Query<string>("select TicketState from TicketState where TicketTypeId = @processId and id != @stateId and TicketStateBehaviorId = 2 and Removed is null", 
                    new { processId = processId, stateId = stateId }, scope.Transaction).SingleOrDefault();

            return stateName;
        }

        //Vrati nazov stavu od ktoreho neexistuje uvodna cesta
        public static string ValidateStateCanFollowNew(int processId, int stateId)
        {
            // Returns an empty string when the process's behavior-1 state transits to all states
            // or already leads to stateId. Otherwise it returns that state's name, or null when
            // the process has no live behavior-1 state.
            string stateName = "";
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.Query<int>(@"
if not exists (select 1 from TicketState where TransitToAllStates = 1 and TicketTypeId = @processId AND TicketStateBehaviorId = 1 and Removed is null)
begin select count(*) as cnt from TicketStateRelation where BeginTicketStateId = (select id from TicketState where TicketStateBehaviorId = 1 AND TicketTypeId = @processId and Removed is null) AND EndTicketStateId = @stateId end
else begin select 1 as cnt end;", new { processId = processId, stateId = stateId }, scope.Transaction).SingleOrDefault() == 0)
                {
                    stateName = scope.Connection.Query<string>("select TicketState from TicketState where TicketTypeId = @processId and TicketStateBehaviorId = 1 and Removed is null", new { processId = processId }, scope.Transaction).SingleOrDefault();
                }
            }

            return stateName;
        }
    }
}
