/*
 * Lists SLAs in a grid with optional user-defined columns from tSlaCust and an optional view of
 * removed SLAs, under the same three-role access attribute. The constructors declare the columns
 * and load saved state. The dictionary form can also set ShowRemoved. SlasSelectResponse builds
 * the SQL in two steps: string.Format inserts the selected custom columns, then ReplaceQueryMarks
 * adds the tSlaCust join only when one of those columns is visible. ShowRemoved becomes
 * @showRemovedItems. While rows render, RowClass styles removed SLAs and CustomViewParameters
 * turns the opening-hours name into a link.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    [AccessAuthorizeAttribute(Roles = "Administrator, SectionAdmin, SettingsManager")]
    public class SlasGrid : WebGrid
    {
        public enum ColumnIds
        {
            sSla,
            mSlaDesc,
            nSlaQuality,
            nSlaDeadlineHours,
            sSlaUserName,
            sSlaHdSection,
            Reserved1,
            Reserved2,
            nSlaReactionHours,
            sSlaContract,
            sIcon,
            sOpeningHours,
            Pause,
            cCheckBoxSelect,
        }

        public const string PROFILE_NAME = "Hd\\SlaListCtrl";

        public SlasGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();

            LoadState();
        }

        /// <summary>
        /// Runs the parameterless constructor first, then overrides ShowRemoved only when the key
        /// is present; Boolean.Parse accepts "true" or "false" in any letter case and throws
        /// FormatException on other text.
        /// </summary>
        public SlasGrid(Dictionary<string, string> additionalData) : this()
        {
            if (additionalData.ContainsKey("showRemoved"))
            {
                ShowRemoved = Boolean.Parse(additionalData["showRemoved"]);
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_Slas_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var cb = new SlasSelectResponse(this, ctx);
            cb.Execute();

            return cb;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SlasSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new SlasSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            // The opening-hours cell links to the Index action of OpeningHour for liOpeningHoursId
            // and opens in a new tab; the int? cast accepts a null id instead of throwing.
            if (dbColumn == "sOpeningHours")
            {
                return new Dictionary<string, object>
                {
                    { "text", (string)rowData["sOpeningHours"] },
                	{ "url", urlHelper.DefaultAction("Index", "OpeningHour", new { id = (int?)rowData["liOpeningHoursId"] }) },
                    { "openNewTab", true },
                    { "hiddenLink", true }
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string res = "";

            // Rows with a dSlaRemoved value can come back only when ShowRemoved is true. They get
            // the closed-ticket style, and the trailing space lets further class names be
            // appended.
            if (rowData["dSlaRemoved"] != null)
            {
                res += "grid-ticket-closed ";
            }

            return res;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.SLA, ColumnIds.sSla, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Service, ColumnIds.sSlaHdSection, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ReactionHours2, ColumnIds.nSlaReactionHours, System.Data.SqlDbType.Float, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DeadlineHours2, ColumnIds.nSlaDeadlineHours, System.Data.SqlDbType.Float, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Contract, ColumnIds.sSlaContract, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Description, ColumnIds.mSlaDesc, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.QualityIndex, ColumnIds.nSlaQuality, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Rendered through LinkCell, which receives the text, url and flags built in
            // CustomViewParameters.
            AddDbColumn(Localization.OpeningHours, ColumnIds.sOpeningHours, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.PauseSLAWhenWaitingForRequester, ColumnIds.Pause, System.Data.SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Row values that are not shown as columns: dSlaRemoved drives RowClass and
            // liOpeningHoursId builds the opening-hours link.
            AddDataColumn("iSlaId", true);
            AddDataColumn("dSlaRemoved", false);
            AddDataColumn("liOpeningHoursId", false);

            // Adds user-defined SLA columns under PrefixSla; their values come from
            // SelectCustomColumns and the tSlaCust join that ReplaceQueryMarks inserts.
            AddCustomColumns("tSlaCust", PrefixSla, Localization.SLA, "");
        }

        public override string DefaultSortExpression()
        {
            return "sSla ASC";
        }

        /// <summary>
        /// Replaces the placeholder with a LEFT JOIN on tSlaCust aliased CSLA when any PrefixSla
        /// custom column is visible, and with nothing otherwise, so hidden custom columns cost no
        /// join.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return orig.Replace("[$tSlaCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixSla) ? "LEFT JOIN tSlaCust CSLA ON CSLA.liSlaId = SLA.iSlaId" : "");
        }

        public class SlasSelectResponse : SelectCallbackResponse
        {
            public SlasSelectResponse(SlasGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public SlasSelectResponse(CallbackModel model, SlasGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // sSlaHdSection takes the first matching section, ordered by nHdSectionOrder and
                // then name, and adds a suffix counting the rest: three distinct sections give the
                // first name followed by ", (2)...", and one gives just the name. Removed
                // sections, and rights naming a removed person, are skipped. A right with no
                // person passes, because the left join leaves dPersonRemoved NULL. With no section
                // at all the first part is NULL, so under default NULL concatenation the whole
                // value is NULL.
                _query = string.Format(@"
select
	sOpeningHours,
	SLA.*,
	(
		SELECT TOP 1
			sHdSection
		FROM tHdSection s
		INNER JOIN tSlaRights sr ON sr.liHdSectionId = s.iHdSectionId
		LEFT JOIN tPerson p ON p.iPersonId = sr.liSlaRightsPersonId
		WHERE sr.liSlaRightsSlaId = SLA.iSlaId and s.dHdSectionRemoved is null AND p.dPersonRemoved IS NULL
		ORDER BY nHdSectionOrder, sHdSection
	) + (
		SELECT
			CASE WHEN COUNT(DISTINCT liHdSectionId) > 1 THEN ', (' + CONVERT(nvarchar, COUNT(DISTINCT liHdSectionId) - 1) + ')...' ELSE '' END a
		FROM tHdSection s
		INNER JOIN tSlaRights sr ON sr.liHdSectionId = s.iHdSectionId
		LEFT JOIN tPerson p ON p.iPersonId = sr.liSlaRightsPersonId
		WHERE sr.liSlaRightsSlaId = SLA.iSlaId and s.dHdSectionRemoved is null AND p.dPersonRemoved IS NULL
	) as sSlaHdSection
{0}
from tSla SLA
left join tOpeningHours OH ON OH.iOpeningHoursId = SLA.liOpeningHoursId
[$tSlaCust_join$]
where (SLA.dSlaRemoved is null or @showRemovedItems=1)", SelectCustomColumns());
                // Must run after string.Format, because the placeholder is replaced in the
                // formatted text.
                _query = ((SlasGrid)_grid).ReplaceQueryMarks(_query);

                // With ShowRemoved false only rows whose dSlaRemoved is NULL pass the where
                // clause; with true every SLA is returned.
                _whereParameters.Add("showRemovedItems", _grid.ShowRemoved, System.Data.DbType.Boolean);
            }
        }
    }
}
