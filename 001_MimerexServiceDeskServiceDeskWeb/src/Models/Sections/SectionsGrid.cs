/*
 * Shows service sections in a configurable web grid. It declares the visible, hidden and custom
 * columns, restores a saved layout under PROFILE_NAME, and builds the SQL that fills the rows.
 * Each select, whether initial or from a "select" callback, creates a SectionsSelectResponse. Its
 * FormatQuery assembles the query, inserts or drops the custom-table join through
 * ReplaceQueryMarks according to the active view, and binds the removed-items and locale
 * parameters. When rows are rendered, RowClass marks removed sections. CustomViewParameters turns
 * raw icon and color values into URLs and hex colors, then builds tile and link data for the
 * section, SLA-rights and process cells.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.View;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    /// <summary>
    /// Grid over tHdSection rows, where ordinary sections and shortcut sections, which point at a
    /// target section, arrive as one result set from two UNION ALL branches.
    /// </summary>
    public class SectionsGrid : WebGrid
    {
        /// <summary>
        /// Member names double as column names. CustomViewParameters reads row values by
        /// ToViewString of a member, such as TargetSectionName or SlaRightsSectionName, and the
        /// query produces columns aliased with those same names.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            sHdSection,
            nHdSectionOrder,
            mHdSectionDesc,
            bHdSectionFolder,
            sHdSectionEmail,
            sHdSectionMessageTagPrefix,
            sHdSectionMessageTagSuffix,
            TicketType,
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
            NewTicketFormColumns,
            sHdSectionNewHdTicketUrl,            
            sHdSectionUserShowFields,
            nHdSectionUserReopenDays,
            nHdSectionAutoCloseDays,
            bHdSectionHdTicketUserRead,            
            sHdSectionHdTicketCustomWorkflowUrl,
            sLocale,
            DefaultTimeZone,
            EffectiveShowInServiceCatalog,
            LicenceType,
            PersonCount,
            ForceUseSolverLicense,
            Keywords,
            DefaultTemplateName,
            TargetSectionName,
            IconName,
            /// <summary>
            /// Identifies the selection checkbox column, which DeclareColumns adds first, ahead of
            /// all data columns.
            /// </summary>
            cCheckBoxSelect,
            EwsServerName,
            EwsClientId,
            EwsTenantId,
            UserManagerCanReadTickets,

            /// <summary>
            /// UseFeedback and CustomFeedbackUrl become grid columns only when the feedback feature
            /// is activated, although the query selects both values in either case.
            /// </summary>
            UseFeedback,
            CustomFeedbackUrl,
            SlaRightsSectionName
        }        

        /// <summary>
        /// DeclareColumns runs before LoadState, so the saved state is applied to a grid whose
        /// column set already exists.
        /// </summary>
        public SectionsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Runs the parameterless constructor first, so columns and saved state are in place before
        /// ShowRemoved is overridden.
        /// </summary>
        public SectionsGrid(Dictionary<string, string> additionalData) : this()
        {
            // Only the "showRemoved" key is read. Its value goes through bool.Parse, so "true" or
            // "False" work, and any other text throws FormatException. Without the key,
            // ShowRemoved keeps the value it had after LoadState. It later becomes the
            // @showRemovedItems query parameter.
            if (additionalData.ContainsKey("showRemoved"))
            {
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout string comes from the localized resource Hd_HdSectionListCtrl and is
        /// applied through the same LoadState path as a saved profile.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Hd_HdSectionListCtrl), null);
        }

        /// <summary>
        /// Used for the first load. The response is built without a callback model and executed
        /// synchronously before it is returned.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var result = new SectionsSelectResponse(this, ctx);
            result.Execute();
            return result;
        }

        /// <summary>
        /// Unlike InitialSelect, this returns the response unexecuted, so running it is left to the
        /// caller.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SectionsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model yields null. Only the "select" callback is handled: it builds a response
        /// from the model and awaits its execution. Any other callback name also returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new SectionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// A row gets the "grid-ticket-closed " class, with a trailing space, when its removal date
        /// is set. All other rows get an empty string. This relies on dHdSectionRemoved being
        /// declared as a data column so that it is present in rowData.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var cls = "";
            if (rowData["dHdSectionRemoved"] != null)
            {
                cls = cls + "grid-ticket-closed ";
            }
            return cls;
        }

        /// <summary>
        /// Rewrites four raw values in rowData in place before choosing parameters for the
        /// requested column. The method runs per cell on the same row, so later calls see already
        /// converted strings. Those no longer parse as integers, which leaves them unchanged. For
        /// example, LibraryIconId 12 becomes a Section/Icon URL once and stays a URL.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);
            
            // A numeric tile color, for example 255, is replaced by "#" followed by the string
            // GetTileColorHexaString returns. Non-numeric text is left as it was.
            if (rowData["TileColor"] != null)
            {
                int color;
                if (int.TryParse(rowData["TileColor"]?.ToString(), out color))
                {
                    rowData["TileColor"] = "#" + ((int?)color).GetTileColorHexaString();
                }
            }

            // A numeric icon id becomes a URL to the Section controller's Icon action. The id and
            // the current section-icon cache value are passed as route values.
            if (rowData["LibraryIconId"] != null)
            {
                int icon;
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out icon))
                {
                    rowData["LibraryIconId"] = urlHelper.DefaultAction("Icon", "Section", new { id = icon, o_t = CacheParams.SectionIcons.Value });
                }
            }

            // The "Inherit" values come from the SLA-rights section, which the query joins as SS.
            // They are converted the same way as the row's own tile values.
            if (rowData["TileColorInherit"] != null)
            {
                int color;
                if (int.TryParse(rowData["TileColorInherit"]?.ToString(), out color))
                {
                    rowData["TileColorInherit"] = "#" + ((int?)color).GetTileColorHexaString();
                }
            }

            if (rowData["LibraryIconIdInherit"] != null)
            {
                int icon;
                if (int.TryParse(rowData["LibraryIconIdInherit"]?.ToString(), out icon))
                {
                    rowData["LibraryIconIdInherit"] = urlHelper.DefaultAction("Icon", "Section", new { id = icon, o_t = CacheParams.SectionIcons.Value });
                }
            }

            // The section-name cell gets a SectionTile for SectionCell.cshtml. Its string casts
            // rely on the conversions above having turned icon and color into strings. A shortcut
            // is recognized by a non-empty TargetSectionName, which the query fills only in its
            // second, shortcut branch. TileType falls back to 1 when null.
            if (dbColumn == ToViewString(ColumnIds.sHdSection))
            {
                var returnValue = new Dictionary<string, object>();

                var section = new SectionTile()
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = !string.IsNullOrEmpty((string)rowData[ToViewString(ColumnIds.TargetSectionName)]),
                    isRemoved = rowData["dHdSectionRemoved"] != null,
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                    name = (string)rowData[ToViewString(ColumnIds.sHdSection)],
                };

                returnValue.Add("section", section);
                return returnValue;
            }

            // The query returns '' for SlaRightsSectionName when a section is its own SLA-rights
            // section. So only sections that take SLA rights from another section get a tile here,
            // built from that section's inherited icon, color, tile type and shortcut target.
            if (dbColumn == ToViewString(ColumnIds.SlaRightsSectionName) && (string)rowData[ToViewString(ColumnIds.SlaRightsSectionName)] != "")
            {
                var returnValue = new Dictionary<string, object>();

                var section = new SectionTile()
                {
                    tile = (string)rowData["LibraryIconIdInherit"],
                    color = (string)rowData["TileColorInherit"],
                    isShortcut = rowData["TargetHdSectionIdInherit"] != null,
                    isRemoved = true,
                    tileType = rowData["TileTypeInherit"] != null ? (int)rowData["TileTypeInherit"] : 1,
                    name = (string)rowData[ToViewString(ColumnIds.SlaRightsSectionName)],
                };

                returnValue.Add("section", section);
                return returnValue;
            }

            // The process cell is rendered by LinkCell.cshtml as a link to the Process Index page
            // for the row's TicketTypeId. The link opens in a new tab and carries the hiddenLink
            // flag.
            if (dbColumn == ToViewString(ColumnIds.TicketType))
            {
                return new Dictionary<string, object>
                {
                    { "text", (string)rowData[ToViewString(ColumnIds.TicketType)] },
                    { "url", urlHelper.DefaultAction("Index", "Process", new { Id = (int?)rowData["TicketTypeId"] }) },
                    { "openNewTab", true },
                    { "hiddenLink", true }
                };
            }

            // Every other column, including those with no custom view, uses the base grid's
            // parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The order of these calls sets the default column order. Visible database columns come
        /// first. Hidden data columns follow; the query must return them, and RowClass and
        /// CustomViewParameters read them from rowData. Last come custom columns from
        /// tHdSectionCust under PrefixSection.
        /// </summary>
        public override void DeclareColumns()
        {
            // The checkbox cannot be filtered, is centered, and carries the permanent-checkbox
            // flag.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect,
                EGridListHeaderDataFlag.gccfNoFilter |
                EGridListHeaderDataFlag.gccfAlignCenter |
                EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // This column is rendered by SectionCell.cshtml, which receives the "section" tile
            // that CustomViewParameters builds for sHdSection.
            AddDbColumn<ColumnIds>(Localization.Service, ColumnIds.sHdSection, SqlDbType.NVarChar,
                 viewName: "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
                 flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.OrderInTree, ColumnIds.nHdSectionOrder, SqlDbType.Int,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.mHdSectionDesc, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Folder, ColumnIds.bHdSectionFolder, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Email, ColumnIds.sHdSectionEmail, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Prefix, ColumnIds.sHdSectionMessageTagPrefix, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Sufix, ColumnIds.sHdSectionMessageTagSuffix, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // LinkCell.cshtml receives the text, URL and tab flags that CustomViewParameters
            // returns for TicketType.
            AddDbColumn<ColumnIds>(Localization.Process, ColumnIds.TicketType, SqlDbType.NVarChar,
                viewName: "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ServiceName, ColumnIds.sHdSectionShort, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Phone, ColumnIds.sHdSectionPhone, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ImapServer, ColumnIds.sHdSectionImapServer, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ImapPort, ColumnIds.ImapPort, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ImapSSL, ColumnIds.bHdSectionImapSsl, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.UserNameForReadingMessages, ColumnIds.sHdSectionMailboxLogin, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
                       
            AddDbColumn<ColumnIds>(Localization.ReadOnlyUnreadMessages, ColumnIds.bHdSectionMessageReadOnlyUnread, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.MarkReadMessages, ColumnIds.bHdSectionMessageMarkRead, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.MoveReadMessagesTo, ColumnIds.sHdSectionMessageFolder, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.RemoveReadMessages, ColumnIds.bHdSectionMessageRemove, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.OptionalFieldsNewRequest, ColumnIds.NewTicketFormColumns, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.NewTicketUrl, ColumnIds.sHdSectionNewHdTicketUrl, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.OptionalUserFields, ColumnIds.sHdSectionUserShowFields, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ReopenIntervalDays, ColumnIds.nHdSectionUserReopenDays, SqlDbType.Int,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.UserSeeTickets, ColumnIds.bHdSectionHdTicketUserRead, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.UserManagerCanReadTickets, ColumnIds.UserManagerCanReadTickets, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.CustomWorkflowUrl, ColumnIds.sHdSectionHdTicketCustomWorkflowUrl, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            
            AddDbColumn<ColumnIds>(Localization.coLang, ColumnIds.sLocale, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.TimeZone, ColumnIds.DefaultTimeZone, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ShowInServiceCatalogue, ColumnIds.EffectiveShowInServiceCatalog, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // The licence type and person count come from COALESCE in the query. The user-licence
            // view is used first, and the solver-licence view when the user view has no row.
            AddDbColumn<ColumnIds>(Localization.DrawsLicense, ColumnIds.LicenceType, SqlDbType.Int,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.DrawsLicenseNumber, ColumnIds.PersonCount, SqlDbType.Int,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.RequireSolverLicence, ColumnIds.ForceUseSolverLicense, SqlDbType.Bit,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Keywords, ColumnIds.Keywords, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.DefaultTemplate, ColumnIds.DefaultTemplateName, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.SectionShortcutTargetSection, ColumnIds.TargetSectionName, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.IconName, ColumnIds.IconName, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ExchangeServer, ColumnIds.EwsServerName, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.ApplicationClientId, ColumnIds.EwsClientId, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.TenantId, ColumnIds.EwsTenantId, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // This column shares SectionCell.cshtml with the name column. Its tile is built from
            // the SLA-rights section's inherited values.
            AddDbColumn<ColumnIds>(Localization.SlaRightsSectionName, ColumnIds.SlaRightsSectionName, SqlDbType.NVarChar,
                flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
                viewName: "~/Views/Shared/Grid/Cells/SectionCell.cshtml");

            // The two feedback columns are added only when the feedback feature is activated.
            if (ActivationHelper.IsSdFeedbackActivated)
            {
                AddDbColumn<ColumnIds>(Localization.UseFeedbackColumn, ColumnIds.UseFeedback, SqlDbType.Bit, 
                    flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

                AddDbColumn<ColumnIds>(Localization.FeedbackURL, ColumnIds.CustomFeedbackUrl, SqlDbType.NVarChar,
                    flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            }

            // iHdSectionId is the row key. It is marked with isKey and is never shown as a column.
            AddDataColumn("iHdSectionId", isKey: true);
            // These hidden columns feed CustomViewParameters. LibraryIconId, TileColor and
            // TileType build the name tile, and dHdSectionRemoved drives both the isRemoved flag
            // and RowClass.
            AddDataColumn("LibraryIconId");
            AddDataColumn("dHdSectionRemoved");
            AddDataColumn("TileColor");
            AddDataColumn("TileType");
            // TargetSectionName is also carried as data, because the isShortcut test reads it even
            // when its visible column is hidden.
            AddDataColumn(ToViewString(ColumnIds.TargetSectionName));
            AddDataColumn("TargetHdSectionId");
            AddDataColumn("HomePage");
            // The page's commands (Form for a new ticket) read whether the selected section is a folder.
            AddDataColumn("bHdSectionFolder");

            // These columns are aliases for values of the SLA-rights section SS. They supply the
            // tile shown in the SlaRightsSectionName cell.
            AddDataColumn("TileColorInherit");
            AddDataColumn("TileTypeInherit");
            AddDataColumn("TargetHdSectionIdInherit");
            AddDataColumn("LibraryIconIdInherit");
            AddDataColumn(ToViewString(ColumnIds.SlaRightsSectionName));
            // TicketTypeId supplies the Id route value of the process link.
            AddDataColumn("TicketTypeId");

            //Custom columns
            AddCustomColumns("tHdSectionCust", PrefixSection);
        }

        /// <summary>
        /// Sorts by section name ascending, which produces the expression "sHdSection ASC".
        /// </summary>
        public override string DefaultSortExpression()
        {
            return $"{ToViewString(ColumnIds.sHdSection)} ASC";
        }

        /// <summary>
        /// The doubled backslash in the literal yields the profile name Hd\HdSectionListCtrl, which
        /// the constructor passes to the base grid.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\HdSectionListCtrl";

        /// <summary>
        /// string.Replace changes every occurrence of the placeholder, so both UNION branches get
        /// the same result. When the active view shows any custom column with PrefixSection, that
        /// result is a JOIN to tHdSectionCust aliased CSECTION. Otherwise the placeholder is
        /// removed.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return orig.Replace("[$tSectionCust_CSECTION_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixSection) ? "JOIN tHdSectionCust CSECTION ON S.iHdSectionId = CSECTION.liHdSectionId" : "");
        }

        /// <summary>
        /// Runs the section query for both the initial load and "select" callbacks. The two
        /// constructors differ only in whether a callback model is passed to the base.
        /// </summary>
        public class SectionsSelectResponse : SelectCallbackResponse
        {
            public SectionsSelectResponse(SectionsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public SectionsSelectResponse(CallbackModel model, SectionsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // NewTicketFormColumns joins titles with FOR XML PATH(''), each prefixed ", ",
                // then STUFF deletes the first character. The ord value sets the order. A
                // section's configured form columns come first, in their Order. If none are
                // configured, the sHdTicket column, @Description and @Attachments take ord 0, 1
                // and 2. Required columns of the process's state with behavior id 1, other than
                // the listed exclusions and configured ones, take ord 4. Where DefaultTimeZone or
                // DefaultLanguageId is NULL, localized StringLoc text with the global value in
                // parentheses is shown instead.
                _query = string.Format(@"SELECT 
        S.iHdSectionId,
		S.sHdSection,
		S.sHdSectionShort,
		S.mHdSectionDesc,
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
		S.AllowSkipCustomForm,
		S.DefaultLanguageId,
		CASE 
            WHEN S.DefaultTimeZone IS NULL 
                THEN (SELECT String FROM StringLoc WHERE StringId = 1 AND LocaleId = @localeId) + ' (' + (SELECT sPropertyValue FROM tProperty WHERE sProperty='DefaultTimeZone') + ')'
            ELSE S.DefaultTimeZone
        END as DefaultTimeZone,
        S.CreateNewFollowingRequest,
		S.CreateNewFollowingRequestToSection,
		S.ShowInServiceCatalog,
		S.ForceUseSolverLicense,
		S.Keywords,
        S.TicketNameTemplate,
		S.DefaultTicketTemplateId,
		S.TargetHdSectionId,
		IconName = ISNULL(S.IconName, (SELECT L.Name FROM LibraryIcon L WHERE L.Id = S.LibraryIconId)),
		S.LibraryIconId,
        S.HomePage,
        S.EwsServerName,
        S.EwsClientId,
        S.EwsTenantId,
        NewTicketFormColumns = (select stuff((
            select ', ' + col.sTitle
            from (
		        select C.iColumnId, C.sTitle, 0 as ord, TC.[Order]
		        from NewTicketFormColumn TC
		        join tColumn C on TC.ColumnId = C.iColumnId
		        where TC.SectionId = S.iHdSectionId
		        union
		        select iColumnId, sTitle, 0 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn in ('sHdTicket') and not exists (select 1 from NewTicketFormColumn where SectionId=S.iHdSectionId)
		        union all
		        select iColumnId, sTitle, 1 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn = '@Description'
		        and not exists (select * from NewTicketFormColumn where SectionId = S.iHdSectionId)
		        union all
		        select iColumnId, sTitle, 2 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn = '@Attachments'
		        and not exists (select * from NewTicketFormColumn where SectionId = S.iHdSectionId)
		        union all
		        select C.iColumnId, C.sTitle, 4 as ord, C.nOrder as [Order]
		        from TicketTypeColumn as TTC
		        join tColumn as C on C.iColumnId = TTC.ColumnId
		        join TicketState TS on TS.TicketTypeId = S.TicketTypeId and TS.TicketStateBehaviorId = 1
		        where TTC.TicketTypeId = S.TicketTypeId and C.Removed is null and TS.Removed IS NULL
		        and C.sColumn not in ('InternalTarget', 'sHdTicketGroup', 'Impact', 'Urgency', 'iHdTicketSolverOrder')
		        and C.iColumnId in (select ColumnId from TicketStateRequiredColumn where TicketStateId = TS.id)
		        and not exists (select * from NewTicketFormColumn where SectionId = S.iHdSectionId and ColumnId = C.iColumnId)
		        ) col
		        order by ord, [Order]
            for xml path('')
        ), 1, 1, '')),
		SE.EffectiveShowInServiceCatalog,
		S.sHdSection as sHdSectionIcon,
        CASE 
            WHEN S.DefaultLanguageId IS NULL
                THEN (SELECT String FROM StringLoc WHERE StringId = 1 AND LocaleId = @localeId) + ' (' + (SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLanguageId) + ')'
            ELSE L.sLocale
        END as sLocale,
		NULL as TargetSectionName,
		DefaultTemplate.Name as DefaultTemplateName,
        Type.TicketType,
		COALESCE(CSECUSERLIC.LicenceType, CSECSOLVERLIC.LicenceType) LicenceType,
		COALESCE(CSECUSERLIC.PersonCount, CSECSOLVERLIC.PersonCount) PersonCount,
        SS.LibraryIconId AS LibraryIconIdInherit, SS.TileColor AS TileColorInherit, SS.TargetHdSectionId AS TargetHdSectionIdInherit, SS.TileType AS TileTypeInherit,
        case when S.SlaRightsSectionId != S.iHdSectionId then SS.sHdSection else '' end AS SlaRightsSectionName
        {0}
		FROM tHdSection as S
			JOIN vHdSectionEffectiveShowInServiceCatalog SE ON SE.iHdSectionId = S.iHdSectionId
			JOIN TicketType Type ON Type.id = S.TicketTypeId
            JOIN tHdSection as SS ON SS.iHdSectionId = S.SlaRightsSectionId
            [$tSectionCust_CSECTION_join$]
			LEFT JOIN TicketTemplate DefaultTemplate ON S.DefaultTicketTemplateId = DefaultTemplate.id
		    LEFT JOIN tLocale L ON L.iLocaleId = S.DefaultLanguageId
            LEFT JOIN vSectionUserLicence CSECUSERLIC ON S.iHdSectionId = CSECUSERLIC.SectionId
            LEFT JOIN vSectionSolverLicence CSECSOLVERLIC ON S.iHdSectionId = CSECSOLVERLIC.SectionId
WHERE S.TargetHdSectionId IS NULL AND (S.dHdSectionRemoved IS NULL OR @showRemovedItems = 1)

UNION ALL

SELECT	S.iHdSectionId,
		S.sHdSection,
		S.sHdSectionShort,
		S.mHdSectionDesc,
		S.nHdSectionOrder,
		S.liHdSectionParentHdSectionId,
		Target.liHdSectionBuildingId,
		Target.sHdSectionEmail,
		Target.sHdSectionMessageTagPrefix,
		Target.sHdSectionMessageTagSuffix,
		S.bHdSectionDefault,
		Target.sHdSectionPhone,
		Target.sHdSectionImapServer,
		Target.sHdSectionUserShowFields,
		Target.nHdSectionUserReopenDays,
		Target.bHdSectionMessageRemove,
		Target.sHdSectionMailboxLogin,
		Target.sHdSectionMailboxPassword,
		Target.bHdSectionHdTicketUserRead,
		Target.UserManagerCanReadTickets,
		CAST (0 AS BIT) bHdSectionFolder,
		Target.sHdSectionNewHdTicketUrl,
		Target.sHdSectionHdTicketCustomWorkflowUrl,
		S.dHdSectionRemoved,
		Target.bHdSectionMessageReadOnlyUnread,
		Target.bHdSectionMessageMarkRead,
		Target.sHdSectionMessageFolder,
		Target.bHdSectionImapSsl,
		Target.TicketTypeId,
		Target.ImapPort,
		Target.UseFeedback,
		Target.CustomFeedbackUrl,
		S.TileColor,
		S.TileType,
		Target.AllowSkipCustomForm,
		Target.DefaultLanguageId,
		CASE 
            WHEN Target.DefaultTimeZone IS NULL 
                THEN (SELECT String FROM StringLoc WHERE StringId = 1 AND LocaleId = @localeId) + ' (' + (SELECT sPropertyValue FROM tProperty WHERE sProperty='DefaultTimeZone') + ')'
            ELSE Target.DefaultTimeZone
        END as DefaultTimeZone,
		Target.CreateNewFollowingRequest,
		Target.CreateNewFollowingRequestToSection,
		S.ShowInServiceCatalog,
		Target.ForceUseSolverLicense,
		S.Keywords,
		S.TicketNameTemplate,
		S.DefaultTicketTemplateId,
		S.TargetHdSectionId,
		IconName = ISNULL(S.IconName, (SELECT L.Name FROM LibraryIcon L WHERE L.Id = S.LibraryIconId)),
		S.LibraryIconId,
        S.HomePage,
        Target.EwsServerName,
        Target.EwsClientId,
        Target.EwsTenantId,
        NewTicketFormColumns = (select stuff((
            select ', ' + col.sTitle
            from (
		        select C.iColumnId, C.sTitle, 0 as ord, TC.[Order]
		        from NewTicketFormColumn TC
		        join tColumn C on TC.ColumnId = C.iColumnId
		        where TC.SectionId = Target.iHdSectionId
		        union
		        select iColumnId, sTitle, 0 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn in ('sHdTicket') and not exists(select 1 from NewTicketFormColumn where SectionId=S.iHdSectionId)
		        union all
		        select iColumnId, sTitle, 1 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn = '@Description'
		        and not exists (select * from NewTicketFormColumn where SectionId = Target.iHdSectionId)
		        union all
		        select iColumnId, sTitle, 2 as ord, 0
		        from tColumn
		        where sTable = 'tHdTicket' and sColumn = '@Attachments'
		        and not exists (select * from NewTicketFormColumn where SectionId = Target.iHdSectionId)
		        union all
		        select C.iColumnId, C.sTitle, 4 as ord, C.nOrder as [Order]
		        from TicketTypeColumn as TTC
		        join tColumn as C on C.iColumnId = TTC.ColumnId
		        join TicketState TS on TS.TicketTypeId = Target.TicketTypeId and TS.TicketStateBehaviorId = 1 and TS.Removed IS NULL
		        where TTC.TicketTypeId = Target.TicketTypeId and C.Removed is null
		        and C.sColumn not in ('InternalTarget', 'sHdTicketGroup', 'Impact', 'Urgency', 'iHdTicketSolverOrder')
		        and C.iColumnId in (select ColumnId from TicketStateRequiredColumn where TicketStateId = TS.id)
		        and not exists (select * from NewTicketFormColumn where SectionId = S.iHdSectionId and ColumnId = C.iColumnId)
		        ) col
		        order by ord, [Order]
            for xml path('')
        ), 1, 1, '')),
		SE.EffectiveShowInServiceCatalog,
		S.sHdSection as sHdSectionIcon,
        CASE 
            WHEN Target.DefaultLanguageId IS NULL 
                THEN (SELECT String FROM StringLoc WHERE StringId = 1 AND LocaleId = @localeId) + ' (' + (SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLanguageId) + ')'
            ELSE L.sLocale
        END as sLocale,
		Target.sHdSection as TargetSectionName,
		DefaultTemplate.Name as DefaultTemplateName,
        Type.TicketType, 
		COALESCE(CSECUSERLIC.LicenceType, CSECSOLVERLIC.LicenceType) LicenceType,
		COALESCE(CSECUSERLIC.PersonCount, CSECSOLVERLIC.PersonCount) PersonCount,
        SS.LibraryIconId AS LibraryIconIdInherit, SS.TileColor AS TileColorInherit, SS.TargetHdSectionId AS TargetHdSectionIdInherit, SS.TileType AS TileTypeInherit,
        case when S.SlaRightsSectionId != S.iHdSectionId then SS.sHdSection else '' end AS SlaRightsSectionName
        {0}
		FROM tHdSection as S 
			JOIN vHdSectionEffectiveShowInServiceCatalog SE ON SE.iHdSectionId = S.iHdSectionId 
			JOIN tHdSection Target ON S.TargetHdSectionId = Target.iHdSectionId 
			JOIN TicketType Type ON Type.id=Target.TicketTypeId 
            JOIN tHdSection as SS ON SS.iHdSectionId = S.SlaRightsSectionId
            [$tSectionCust_CSECTION_join$]
			LEFT JOIN TicketTemplate DefaultTemplate ON S.DefaultTicketTemplateId = DefaultTemplate.id 
            LEFT JOIN tLocale L ON L.iLocaleId = Target.DefaultLanguageId
            LEFT JOIN vSectionUserLicence CSECUSERLIC ON Target.iHdSectionId = CSECUSERLIC.SectionId
            LEFT JOIN vSectionSolverLicence CSECSOLVERLIC ON Target.iHdSectionId = CSECSOLVERLIC.SectionId
        WHERE S.dHdSectionRemoved IS NULL OR @showRemovedItems = 1", SelectCustomColumns());

                // The placeholder is swapped only after string.Format. It contains no braces, so
                // Format leaves it intact. The cast holds because both constructors accept only a
                // SectionsGrid.
                _query = ((SectionsGrid)_grid).ReplaceQueryMarks(_query);

                // Becomes 1 when the grid shows removed items, which lets rows with a removal date
                // pass both WHERE clauses.
                _whereParameters.Add("showRemovedItems", _grid.ShowRemoved, DbType.Boolean);
                // The current person's locale selects the StringLoc text used in the
                // DefaultTimeZone and sLocale fallbacks.
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                // The default database locale fills the parentheses of the sLocale fallback for
                // sections that have no language of their own.
                _whereParameters.Add("defaultLanguageId", tLocale.GetDefaultDbLocaleId(), DbType.Int32);
            }
        }
    }
}
