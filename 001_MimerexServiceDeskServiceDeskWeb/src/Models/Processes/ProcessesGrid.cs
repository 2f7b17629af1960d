/*
 * Administration grid that lists every ticket type (process) with summary columns, open only to
 * the roles named in its attribute. The constructor declares the columns and then loads the saved
 * state kept under PROFILE_NAME. Rows come from ProcessesSelectResponse, whose SQL collapses each
 * type to one row and formats the approval, auto-close, health-impact and related-ticket
 * summaries. Only the select callback is handled, and it fetches all rows at once.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System.Data;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
    public class ProcessesGrid : WebGrid
    {
        /// <summary>
        /// Profile key passed to the base grid for its saved state.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\CTicketTypeListCtrl.State";

        public ProcessesGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The additional data is accepted but not used; construction is left entirely to the
        /// parameterless constructor.
        /// </summary>
        public ProcessesGrid(Dictionary<string, string> additionalData) : this()
        {

        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }
        public override void LoadDefaultState()
        {
            // The default state comes from a localized state string.
            LoadState(GetStateString(Localization.Admin_Processes_StateString));
        }

        /// <summary>
        /// Runs the query synchronously for the first render, using the grid's current state
        /// instead of a callback model.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            ProcessesSelectResponse res = new ProcessesSelectResponse(this, ctx);
            res.Execute();
            return res;
        }
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ProcessesSelectResponse(model, this, ctx);
        }
        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse callbackResponse = null;
            // A null model gets a null response, and so does any callback other than select.
            if (model == null)
            {
                return null;
            }
            if (model.callback == "select")
            {
                // 65535 rows per select effectively loads the whole list as one page.
                model.recordsPerSelect = 65535;
                callbackResponse = new ProcessesSelectResponse(model, this, ctx);
                await callbackResponse.ExecuteAsync();
            }

            return callbackResponse;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.Name, ColumnIds.TicketType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.Custom, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Description, ColumnIds.Description, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.FirstChangeState, ColumnIds.FirstChangeState, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.FirstApprovalState, ColumnIds.FirstApprovalState, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.BackResolveDeadlineHours, ColumnIds.BackResolveDeadlineHours, SqlDbType.Float, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.AutoClose, ColumnIds.AutoClose, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // The health-impact and related-ticket columns appear only when the matching module is
            // activated. The query returns their values either way.
            if (ActivationHelper.IsConfigurationManagementActivated)
            {
                AddDbColumn(Localization.ObjectHealthImpact, ColumnIds.ObjectHealthImpact, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            }
            if (ActivationHelper.IsSDAdvancedWorkflowActivated)
            {
                AddDbColumn(Localization.AutomaticRequestCreationInStates, ColumnIds.RelatedTicketRules, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            }
            // The behavior id and row id travel with each row as data columns.
            AddDataColumn("TicketTypeBehaviorId", true);
            AddDataColumn("id", true);
        }
        public override string DefaultSortExpression()
        {
            // Sorts by the TicketType alias of the outer query.
            return "TicketType ASC";
        }
        /// <summary>
        /// Member names match the column aliases that the select query produces, except the
        /// checkbox column.
        /// </summary>
        public enum ColumnIds
        {
            TicketType,
            Custom,
            Description,
            FirstChangeState,
            FirstApprovalState,
            BackResolveDeadlineHours,
            AutoClose,
            ObjectHealthImpact,
            RelatedTicketRules,
            cCheckBoxSelect
        }

        /// <summary>
        /// Select response for this grid. It supplies only the SQL and its parameters.
        /// </summary>
        public class ProcessesSelectResponse : SelectCallbackResponse
        {
            public ProcessesSelectResponse(ProcessesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }
            public ProcessesSelectResponse(CallbackModel model, ProcessesGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The inner query builds one row per ticket type. Custom is a tString text chosen
                // by whether the behavior is 1, FirstChangeState is the live state with behavior
                // 2, and AutoClose turns CloseAfterSolution of the live behavior-3 state into Yes,
                // No or empty. Approval is joined to the live approval states, and the WHERE keeps
                // only the first one by Order, or types with none, so a type with two approval
                // states still yields one row, shown for example as "Review (Manually) ...".
                // RelatedTicketRules shows the alphabetically first state that has rules with
                // non-removed templates, plus " ..." when more than one rule exists.
                _query = @"
 SELECT [id],
[TicketType],
[Custom],
[Description],
[FirstChangeState],
[FirstApprovalState],
[TicketTypeBehaviorId],
[BackResolveDeadlineHours],
[AutoClose],
[ObjectHealthImpact],
[RelatedTicketRules]
FROM (
SELECT 
	TT.id,
	TT.TicketType,
	TT.[Description],
	TT.BackResolveDeadlineHours,
    TicketTypeBehaviorId,
	Custom = CASE WHEN TicketTypeBehaviorId = 1 THEN(SELECT mString FROM tString WHERE iStringId = 24) 
		ELSE(SELECT mString FROM tString WHERE iStringId = 23) END, 
	FirstChangeState = (SELECT TicketState FROM TicketState WHERE TicketStateBehaviorId = 2 and TicketTypeId = TT.id and Removed is null), 
	AutoClose = CASE (SELECT CloseAfterSolution FROM TicketState WHERE TicketStateBehaviorId = 3 and TicketTypeId = TT.id and Removed is null)
		WHEN 0 THEN @No
		WHEN 1 THEN @Yes
		ELSE '' END,
	FirstApprovalState = (Approval.TicketState + ' (' + CASE WHEN ApprovalAutoStart = 1 THEN @Automatically + 
		CASE WHEN ApprovalSchemaId IS NOT NULL THEN(SELECT sApprovalSchema FROM tApprovalSchema WHERE iApprovalSchemaId = ApprovalSchemaId) 
		ELSE(SELECT sPerson FROM tPerson WHERE iPersonId = ApprovalPersonId) END 
		ELSE @Manually END) 
		+ ')' + (CASE WHEN (SELECT Count(*) FROM TicketState OAS WHERE OAS.TicketTypeId = TT.id AND IsApprovalState = 1 and Removed is null) > 1 THEN ' ...' ELSE '' END),
    NHI.Name ObjectHealthImpact,
	RelatedTicketRules = RS.TicketState + CASE WHEN RS.RulesCount > 1 THEN ' ...' ELSE '' END
FROM TicketType TT 
	LEFT JOIN TicketState Approval ON TT.id = Approval.TicketTypeId and Approval.IsApprovalState = 1 and Approval.Removed is null
    LEFT JOIN TicketTypeNodeHealthImpact NHI ON TT.TicketTypeNodeHealthImpactId = NHI.id
	LEFT JOIN (SELECT TS.TicketTypeId, MIN(TS.TicketState) TicketState, COUNT(TS.id) RulesCount 
				FROM TicketState TS
				JOIN RelatedTicketRule RTR ON TS.id = RTR.TicketStateId
                JOIN TicketTemplate TT ON TT.id = RTR.TicketTemplateId and TT.RemovedDate IS NULL
				GROUP BY TS.TicketTypeId) AS RS ON RS.TicketTypeId = TT.id
WHERE (Approval.id IS NULL OR  
	Approval.id NOT IN (
		SELECT TS.id 
		FROM TicketState TS 
			INNER JOIN(
				SELECT 
					id, [Order], 
					ROW_NUMBER() OVER(PARTITION BY TicketTypeId ORDER BY[Order]) AS rn 
				FROM TicketState 
				WHERE IsApprovalState = 1 and Removed is null
			) tmp ON tmp.id = TS.id 
		WHERE rn > 1))
) GC  
";
                // Localized words bound to the @Automatically, @Manually, @Yes and @No
                // placeholders in the query.
                _whereParameters.Add("Automatically", Localization.Automatically);
                _whereParameters.Add("Manually", Localization.Manually);
                _whereParameters.Add("Yes", Localization.Yes);
                _whereParameters.Add("No", Localization.No);
            }
        }
    }
}
