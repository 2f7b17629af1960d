/*
 * Defines an administrative grid of the service sections the current person works in, together
 * with the select response that builds its SQL. DeclareColumns registers the visible and hidden
 * columns, and each declared name is a field alias selected by FormatQuery.
 * RequiredRolesForSection is read from the request's additional data, formatted into the
 * ftHdSectionAccess call and sent back by InitialSelect under the same key. Before the section
 * cell is rendered, CustomViewParameters rewrites each row's tile color and icon and builds a
 * SectionTile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

using Mimerex.API.Utils;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager, SolverTeam")]
    public class HdSectionList : WebGrid
    {
        #region Declarations

        /// <summary>
        /// Grid name passed to the base class by both public constructors.
        /// </summary>
        public const string PROFILE_NAME = "Console\\HdSectionListCtrl";

        /// <summary>
        /// A missing requiredRolesForSection key or non-integer text leaves 0: "3" gives 3 and "x"
        /// gives 0. A null dictionary throws on ContainsKey.
        /// </summary>
        public HdSectionList(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            ShowViews = false;
            Mode = SelectMode.Multi;            
            RequiredRolesForSection = (additionalData.ContainsKey("requiredRolesForSection") && int.TryParse(additionalData["requiredRolesForSection"], out int requiredRoles)) ? requiredRoles : 0;
            QueryAll = true;
            DeclareColumns();
        }
        /// <summary>
        /// Leaves RequiredRolesForSection at 0, the same as a missing key in the dictionary form.
        /// </summary>
        public HdSectionList() : base(PROFILE_NAME)
        {
            ShowViews = false;
            Mode = SelectMode.Multi;
            QueryAll = true;
            DeclareColumns();
        }

        /// <summary>
        /// These constructors let a derived grid supply its own name. They set only the selection
        /// mode and, in the second form, the role number, and leave ShowViews, QueryAll and
        /// DeclareColumns to the derived class.
        /// </summary>
        protected HdSectionList(string name) : base(name)
        {
            Mode = SelectMode.Multi;
        }
        protected HdSectionList(Dictionary<string, string> additionalData, string name) : base(name)
        {
            Mode = SelectMode.Multi;
            RequiredRolesForSection = (additionalData.ContainsKey("requiredRolesForSection") && int.TryParse(additionalData["requiredRolesForSection"], out int requiredRoles)) ? requiredRoles : 0;
        }

        /// <summary>
        /// Returns true for this grid and for any derived grid that does not override it again.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }
        #endregion

        #region Properties

        public int RequiredRolesForSection { get; set; }

        #endregion

        #region WebGrid overrides
        public override void LoadDefaultState()
        {
            // A state stored in the default profile wins, and Localization.HdSectionList is used
            // only when that lookup yields null.
            var state = LoadDefaultStateFromDefaultProfile() ?? Localization.HdSectionList;
            LoadState(GetStateString(state), null);
        }

        /// <summary>
        /// DeclareColumns passes these to AddDbColumn, and the members it uses match field aliases
        /// in the SELECT of FormatQuery.
        /// </summary>
        private enum ColumnIds
        {
            sIcon,
            sHdSection,
            nHdSectionOrder,
            mHdSectionDesc,
            bHdSectionFolder,
            sHdSectionEmail,
            sHdSectionMessageTagPrefix,
            sHdSectionMessageTagSuffix,
            LocalizedType,
            sHdSectionApprovalSchema,
            sHdSectionShort,            
            sHdSectionPhone,
            sHdSectionImageFile,
            sHdSectionImapServer,
            ImapPort,
            bHdSectionImapSsl,
            sHdSectionMailboxLogin,
            bHdSectionMessageReadOnlyUnread,
            bHdSectionMessageMarkRead,
            sHdSectionMessageFolder,
            bHdSectionMessageRemove,
            sHdSectionNewTicketShowFields,
            sHdSectionNewHdTicketUrl,
            sHdSectionUserShowFields,
            nHdSectionUserReopenDays,
            bHdSectionHdTicketUserRead,
            sHdSectionHdTicketCustomWorkflowUrl,
            IconName,
            UserManagerCanReadTickets            
        }

        /// <summary>
        /// Changes rowData in place for every column. An integer TileColor becomes a "#"-prefixed
        /// hex string, and an integer LibraryIconId becomes a Section/Icon URL whose v value is
        /// CacheParams.SectionIcons. If the same row dictionary comes through again, the converted
        /// strings no longer parse as integers, so nothing is converted twice.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            if (rowData["TileColor"] != null)
            {
                if (int.TryParse(rowData["TileColor"]?.ToString(), out int color))
                {
                    rowData["TileColor"] = "#" + ((int?)color).GetTileColorHexaString();
                }
            }
            if (rowData["LibraryIconId"] != null)
            {
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out int libraryIconId))
                {
                    rowData["LibraryIconId"] = url.DefaultAction("Icon", "Section", new { id = libraryIconId, v = CacheParams.SectionIcons.Value });
                }
            }
            // Only the section-name cell gets a SectionTile, and every other column falls through
            // to the base implementation.
            if (dbColumn == "sHdSection")
            {
                var parameters = new Dictionary<string, object>();
                // The string casts depend on the rewrites above: null stays null, but a boxed
                // integer left unconverted would throw InvalidCastException. TileType defaults to
                // 1 when null. isShortcut and isRemoved test only whether a value is present, and
                // since the query keeps only rows with TargetHdSectionId NULL, isShortcut is false
                // for its rows.
                var section = new SectionTile()
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = rowData["TargetHdSectionId"] != null,
                    isRemoved = rowData["dHdSectionRemoved"] != null,
                    tileType = (rowData["TileType"] != null) ? (int)rowData["TileType"] : 1,
                    name = (string)rowData["sHdSection"]
                };
                parameters.Add("section", section);
                return parameters;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Actual grid column declaration. 
        /// </summary>
        public override void DeclareColumns()
        {
            // This is the only declared column marked sortable. It is paired with the "section"
            // parameter that CustomViewParameters returns for sHdSection.
            AddDbColumn(Localization.Service, ColumnIds.sHdSection, System.Data.SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);

            //Fake column for enable Orderby
            var nHdSectionOrderColumn = AddColumn(Localization.OrderInTree, "nHdSectionOrder", SqlDbType.Int);            
            // Sorting on this column uses the same four fields as DefaultSortExpression:
            // sHdSectionSort, parent id, order number, then short name.
            nHdSectionOrderColumn.Index = 2;
            nHdSectionOrderColumn.OrderBy = "sHdSectionSort,liHdSectionParentHdSectionId,nHdSectionOrder,sHdSectionShort";

            AddDbColumn(Localization.Description, ColumnIds.mHdSectionDesc, System.Data.SqlDbType.NVarChar);            
            AddDbColumn(Localization.Folder, ColumnIds.bHdSectionFolder, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.Email, ColumnIds.sHdSectionEmail, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.Prefix, ColumnIds.sHdSectionMessageTagPrefix, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.Sufix, ColumnIds.sHdSectionMessageTagSuffix, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.Process, ColumnIds.LocalizedType, System.Data.SqlDbType.NVarChar);            
            
            AddDbColumn(Localization.ServiceName, ColumnIds.sHdSectionShort, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.Phone, ColumnIds.sHdSectionPhone, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.ImapServer, ColumnIds.sHdSectionImapServer, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.ImapPort, ColumnIds.ImapPort, System.Data.SqlDbType.Int);
            AddDbColumn(Localization.ImapSSL, ColumnIds.bHdSectionImapSsl, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.UserNameForReadingMessages, ColumnIds.sHdSectionMailboxLogin, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.ReadOnlyUnreadMessages, ColumnIds.bHdSectionMessageReadOnlyUnread, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.MarkReadMessages, ColumnIds.bHdSectionMessageMarkRead, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.MoveReadMessagesTo, ColumnIds.sHdSectionMessageFolder, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.RemoveReadMessages, ColumnIds.bHdSectionMessageRemove, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.NewTicketUrl, ColumnIds.sHdSectionNewHdTicketUrl, System.Data.SqlDbType.NVarChar);            
            AddDbColumn(Localization.OptionalUserFields, ColumnIds.sHdSectionUserShowFields, System.Data.SqlDbType.NVarChar);            
            AddDbColumn(Localization.ReopenIntervalDays, ColumnIds.nHdSectionUserReopenDays, System.Data.SqlDbType.Float);
            AddDbColumn(Localization.UserSeeTickets, ColumnIds.bHdSectionHdTicketUserRead, System.Data.SqlDbType.Bit);
            AddDbColumn(Localization.CustomWorkflowUrl, ColumnIds.sHdSectionHdTicketCustomWorkflowUrl, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.IconName, ColumnIds.IconName, System.Data.SqlDbType.NVarChar);
            AddDbColumn(Localization.UserManagerCanReadTickets, ColumnIds.UserManagerCanReadTickets, System.Data.SqlDbType.Bit);
            // These hidden columns carry the fields that CustomViewParameters reads and the sort
            // fields. iHdSectionId is the only one added with true.
            AddDataColumn("iHdSectionId", true);
            AddDataColumn("dHdSectionRemoved", false);
            AddDataColumn("bHdSectionDefault", false);
            AddDataColumn("sHdSectionSort", false);
            AddDataColumn("liHdSectionParentHdSectionId", false);
            AddDataColumn("nHdSectionOrder", false);
            AddDataColumn("sHdSectionShort", false);
            AddDataColumn("TileType", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TargetHdSectionId", false);

            // The CHDSECTION alias matches the LEFT JOIN of tHdSectionCust in FormatQuery, where
            // SelectCustomColumns fills placeholder {0}.
            AddCustomColumns("tHdSectionCust", "CHDSECTION", "", "");
        }

        public override string DefaultSortExpression()
        {
            // In SQL the trailing ASC binds only to sHdSectionShort, and the earlier fields sort
            // ascending by default.
            return "sHdSectionSort,liHdSectionParentHdSectionId,nHdSectionOrder,sHdSectionShort ASC";
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Returns RequiredRolesForSection as a string under the key the dictionary
            // constructors read, then runs the response with Execute before returning it.
            var response = new SelectResponse(this, ctx) { AdditionalParameters = { ["requiredRolesForSection"] = RequiredRolesForSection.ToString() } };
            response.Execute();
            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Unlike InitialSelect, this returns the response without executing it.
            return new SelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            // A null model returns null. Any callback other than "select" also returns null,
            // because resp is never assigned.
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new SelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        #endregion WebGrid overrides

        public class SelectResponse : SelectCallbackResponse
        {
            public SelectResponse(HdSectionList grid, ControllerContext ctx) : base(grid, ctx)
            {
            }
            public SelectResponse(CallbackModel model, HdSectionList grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // {0} receives the custom columns and {1} the role integer. Rows must match the
                // locale and must not be folders or shortcuts; removed rows are dropped unless
                // @Removed is 1. The person must appear in SLA access, solvers, operators or
                // managers for the section. The section must not be a home page or a direct child
                // of the first home-page section found.
                _query = string.Format(@"
SELECT S.iHdSectionId,
        S.LocalizedSection sHdSection,
        S.LocalizedSectionShort sHdSectionShort,
        S.LocalizedSectionDesc mHdSectionDesc,
        S.nHdSectionOrder,
        S.liHdSectionParentHdSectionId,
        S.liHdSectionBuildingId,
        S.sHdSectionEmail,
        S.sHdSectionMessageTagPrefix,
        S.sHdSectionMessageTagSuffix,
        S.bHdSectionDefault,
        S.sHdSectionPhone,
        S.sHdSectionImapServer,
        S.sHdSectionUserShowFields,
        S.nHdSectionUserReopenDays,
        S.bHdSectionMessageRemove,
        S.sHdSectionMailboxLogin,
        S.sHdSectionMailboxPassword,
        S.bHdSectionHdTicketUserRead,
        S.UserManagerCanReadTickets,
        S.bHdSectionFolder,
        S.sHdSectionNewHdTicketUrl,
        S.sHdSectionHdTicketCustomWorkflowUrl,
        S.dHdSectionRemoved,
        S.bHdSectionMessageReadOnlyUnread,
        S.bHdSectionMessageMarkRead,
        S.sHdSectionMessageFolder,
        S.bHdSectionImapSsl,
        S.TicketTypeId,
        S.ImapPort,
        S.UseFeedback,
        S.CustomFeedbackUrl,
        S.TileColor,
        S.TileType,
        S.LibraryIconId,
        S.AllowSkipCustomForm,
        S.DefaultLanguageId,
        S.DefaultTimeZone,
        S.CreateNewFollowingRequest,
        S.CreateNewFollowingRequestToSection,
        S.ShowInServiceCatalog,
        S.TargetHdSectionId,
	dbo.fnHdSectionWithoutLast(iHdSectionId) as sHdSectionSort, 
	Type.LocalizedType,
    S.IconName
	{0}
FROM ftHdSectionAccess(@personId,{1}, 0) AvailableSections
	    join vHdSectionLoc S on AvailableSections.SectionId = S.iHdSectionId 
	LEFT JOIN vTicketTypeLoc Type ON Type.id=S.TicketTypeId AND Type.TicketTypeLocaleId = @iLocaleId
	LEFT JOIN tHdSectionCust CHDSECTION ON CHDSECTION.liHdSectionId=S.iHdSectionId 
WHERE (S.dHdSectionRemoved IS NULL OR @Removed = 1) AND S.TargetHdSectionId IS NULL AND S.bHdSectionFolder = 0
	AND (
            iHdSectionId IN 
            (
                SELECT iHdSectionId
				FROM
				    (
                        SELECT 
                            liSlaAccessHdSectionId iHdSectionId, 
                            liSlaAccessPersonId iPersonId 
                        FROM vSlaAccess
                        UNION
                        SELECT
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM HdSectionSolver
					    UNION
					    SELECT 
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM vHdSectionOperator
					    UNION
					    SELECT 
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM HdSectionManager
                    ) ST
				WHERE ST.iPersonId = @personId
            )
        )
    AND S.HomePage != 1 
    AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
    AND S.iHdSectionLocaleId = @iLocaleId",
                SelectCustomColumns(), ((HdSectionList)_grid).RequiredRolesForSection);
                // Parameter names match @Removed, @personId and @iLocaleId in the text.
                // ShowRemoved true becomes 1, which brings removed sections back.
                _whereParameters.Add("Removed", _grid.ShowRemoved, DbType.Boolean);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                // One locale id filters both the section view rows and the joined ticket type
                // names.
                _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
            }
        }
    }
}
