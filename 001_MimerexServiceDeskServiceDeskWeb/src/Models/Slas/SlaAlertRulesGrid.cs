/*
 * Shows the alert rules of one SLA in a sortable grid, under an access attribute listing three
 * roles. Each constructor sets iSlaId, declares the columns and then loads saved grid state. The
 * nested SlaAlertRulesSelectResponse builds the SQL and filters tSlaAlertRule rows by iSlaId
 * through the @slaId parameter. Both the initial load and "select" callbacks go through it.
 * InitialSelect also returns iSlaId in AdditionalParameters under the same key the dictionary
 * constructor parses. While rows render, CustomViewParameters passes hour values to time cells
 * with their flags and turns the severity id into an icon.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    [AccessAuthorizeAttribute(Roles = "Administrator,SectionAdmin,SettingsManager")]
    public class SlaAlertRulesGrid : WebGrid
    {
        public int iSlaId { get; set; }

        public const string PROFILE_NAME = "Hd\\SlaAlertRuleListCtrl";

        /// <summary>
        /// Column positions, counting up from cIcon at 0. Severity's value 11 is repeated by hand
        /// as the Index of the column added by name in DeclareColumns, so inserting a member before
        /// it breaks that match.
        /// </summary>
        public enum ColumnIds
        {
            cIcon = 0,

            sToRole,
            sInactiveRole,
            fInactiveHours,
            FirstReactionExpireHours,
            fDeadlineExpireHours,
            fRepeatEveryHours,
            fSummarySendHour,
            InternalTargetExpireHours,

            cCheckBoxSelect,
            SendByEmail,
            Severity
        };

        public SlaAlertRulesGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();

            LoadState();
        }

        public SlaAlertRulesGrid(int slaId) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            iSlaId = slaId;

            DeclareColumns();

            LoadState();
        }

        public SlaAlertRulesGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            // Reads the id stored under "iSlaId", the key InitialSelect writes; int.Parse throws
            // KeyNotFoundException when the key is absent and FormatException when the text is not
            // a number.
            iSlaId = int.Parse(additionalData["iSlaId"]);

            DeclareColumns();

            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }
        public override void LoadDefaultState()
        {
            // The default column layout comes from a state string held in the localized resources.
            LoadState(GetStateString(Localization.Admin_SlaAlertRules_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var cb = new SlaAlertRulesSelectResponse(this, ctx);
            cb.Execute();

            // Set after Execute, so the response carries the SLA id alongside the selected rows.
            cb.AdditionalParameters["iSlaId"] = iSlaId.ToString();

            return cb;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SlaAlertRulesSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model gives no response, and so does any callback name other than "select",
            // because resp stays null.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new SlaAlertRulesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Each hour column passes its raw value with unlimited set for the TimeCell view;
            // these branches differ only in the column name.
            if (dbColumn == "fInactiveHours")
            {
                return new Dictionary<string, object> { { "value", rowData["fInactiveHours"] }, { "unlimited", true } };
            }
            else if (dbColumn == "FirstReactionExpireHours")
            {
                return new Dictionary<string, object> { { "value", rowData["FirstReactionExpireHours"] }, { "unlimited", true } };
            }
            else if (dbColumn == "fDeadlineExpireHours")
            {
                return new Dictionary<string, object> { { "value", rowData["fDeadlineExpireHours"] }, { "unlimited", true } };
            }
            else if (dbColumn == "InternalTargetExpireHours")
            {
                return new Dictionary<string, object> { { "value", rowData["InternalTargetExpireHours"] }, { "unlimited", true } };
            }
            else if (dbColumn == "fRepeatEveryHours")
            {
                return new Dictionary<string, object> { { "value", rowData["fRepeatEveryHours"] }, { "unlimited", true } };
            }
            else if (dbColumn == "fSummarySendHour")
            {
                // The summary hour gets convertToUserTime instead of unlimited, so it is shifted
                // to the user's time rather than shown as a span.
                return new Dictionary<string, object> { { "value", rowData["fSummarySendHour"] }, { "convertToUserTime", true } };
            }
            else if (dbColumn == "Severity")
            {
                var returnDict = new Dictionary<string, object>();

                var iconList = new List<System.Tuple<string, string, string>>();

                // Ids 1 to 3 each add one tuple of icon name, CSS class and severity text; for
                // example id 2 gives ("Warning", "alert-icon-medium", text). Any other id leaves
                // the list empty, so no icon is passed, and showText is false.
                if ((int)rowData["AlertSeverityId"] == 1)
                {
                    iconList.Add(new Tuple<string, string, string>("WarningSolid", "alert-icon-high", rowData["AlertSeverity"].ToString()));
                }
                if ((int)rowData["AlertSeverityId"] == 2)
                {
                    iconList.Add(new Tuple<string, string, string>("Warning", "alert-icon-medium", rowData["AlertSeverity"].ToString()));
                }
                if ((int)rowData["AlertSeverityId"] == 3)
                {
                    iconList.Add(new Tuple<string, string, string>("WarningSolid", "alert-icon-low", rowData["AlertSeverity"].ToString()));
                }
               
                returnDict.Add("showText", false);
                returnDict.Add("icons", iconList);

                return returnDict;
            }

            // Columns not handled above fall back to the WebGrid defaults.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // Severity is added by name rather than through AddDbColumn with a ColumnIds member,
            // so its position and sort key are set on the returned column.
            var sevColumn = AddColumn(Localization.AlertSeverity, "Severity", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // 11 equals (int)ColumnIds.Severity.
            sevColumn.Index = 11;
            // Sorting uses the computed SeverityOrder instead of the severity text; it reverses
            // the id, so id 1 sorts as 3, id 3 as 1 and unknown ids as 0.
            sevColumn.OrderBy = "[SeverityOrder]";

            AddDbColumn(Localization.WarningReceiver, ColumnIds.sToRole, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.InactiveUsers, ColumnIds.sInactiveRole, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.InactiveHours, ColumnIds.fInactiveHours, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.FirstReactionExpires, ColumnIds.FirstReactionExpireHours, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DeadlineExpires, ColumnIds.fDeadlineExpireHours, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.InternalTargetExpires, ColumnIds.InternalTargetExpireHours, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Repeats, ColumnIds.fRepeatEveryHours, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SendWhen, ColumnIds.fSummarySendHour, SqlDbType.Int, "Grid/Cells/TimeCell", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SendAlertByMail, ColumnIds.SendByEmail, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Row values that are not shown as columns; AlertSeverityId and AlertSeverity feed the
            // Severity icon built in CustomViewParameters.
            AddDataColumn("id", true);
            AddDataColumn("AlertSeverityId", false);
            AddDataColumn("AlertSeverity", false);
        }

        public override string DefaultSortExpression()
        {
            return "sToRole ASC";
        }

        public class SlaAlertRulesSelectResponse : SelectCallbackResponse
        {
            public SlaAlertRulesSelectResponse(SlaAlertRulesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public SlaAlertRulesSelectResponse(CallbackModel model, SlaAlertRulesGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // The resource text is spliced into an N'...' literal with every apostrophe
                // doubled, so "it's" becomes "it''s" and the literal ends only at its own closing
                // quote. When liInactiveRoleStringId is 9 that text is appended to the role name.
                // The left joins keep rules whose strings or severity are missing, with NULL in
                // those columns. The severity text is selected twice: as AlertSeverity for the
                // icon tuple and as Severity for the column itself.
                _query = @"
select
	sar.id,
	tr.mString sToRole,
	case when sar.liInactiveRoleStringId=9 then ir.mString + N' " + Localization.RequestWithoutSolver.Replace("'", "''") + @"'  else ir.mString end as sInactiveRole,
	fInactiveHours,
    FirstReactionExpireHours,
	fDeadlineExpireHours,
	InternalTargetExpireHours,
	fRepeatEveryHours,
	fSummarySendHour,
    tas.TicketAlertSeverity as AlertSeverity,
    sar.TicketAlertSeverityId as AlertSeverityId,
    sar.SendByEmail,
    tas.TicketAlertSeverity as Severity,
    case when TicketAlertSeverityId = 1 then 3
         when TicketAlertSeverityId = 2 then 2
         when TicketAlertSeverityId = 3 then 1
         else 0
    end as SeverityOrder
from tSlaAlertRule sar
	left join tString tr on tr.iStringId=sar.liToRoleStringId
	left join tString ir on ir.iStringId=sar.liInactiveRoleStringId
    left join TicketAlertSeverity tas on tas.id = sar.TicketAlertSeverityId
where liSlaId=@slaId";

                // Binds the SLA id as a typed Int32 parameter instead of writing it into the SQL
                // text.
                _whereParameters.Add("slaId", ((SlaAlertRulesGrid)_grid).iSlaId, DbType.Int32);
            }
        }
    }
}
