/*
 * Defines an administrator grid that lists the SLA rights assigned to groups or persons for one
 * help-desk section, limited to the Administrator, SectionAdmin and SettingsManager roles. Each
 * constructor sets the section id where it is given, declares the columns and loads the saved
 * state. Data is fetched through the nested select response, which builds the SQL and binds the
 * section id. When the rights come from another section, the row gets an extra CSS class and a
 * section tile cell, built from values that CustomViewParameters converts in rowData.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.API.Utils;
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager")]
    public class SectionSlasRightsGrid : WebGrid
    {
        #region constructor

        /// <summary>
        /// Passed to the base constructor as the grid's profile name.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\SlaRightsListCtrl";

        public int iHdSectionId { get; set; }

        public SectionSlasRightsGrid()
            : base(PROFILE_NAME)
        {
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        public SectionSlasRightsGrid(int id)
            : base(PROFILE_NAME)
        {
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;
            this.iHdSectionId = id;
            DeclareColumns();
            LoadState();
        }

        public SectionSlasRightsGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;
            // Reads the same key that InitialSelect writes into AdditionalParameters. A missing
            // key throws KeyNotFoundException, and a non-numeric value throws FormatException.
            this.iHdSectionId = int.Parse(additionalData["iHdSectionId"]);
            DeclareColumns();
            LoadState();
        }

        #endregion constructor

        #region Grid Base Method

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_SectionSlasRights_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SectionSlasRightsSelectResponse(this, ctx);
            resp.Execute();
            // Added after Execute so the section id travels with the response under the key the
            // dictionary constructor expects.
            resp.AdditionalParameters["iHdSectionId"] = iHdSectionId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SectionSlasRightsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null for a null model. It also returns null for any callback other than
        /// "select", because resp keeps its default value.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = default;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new SectionSlasRightsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string rClass = "";
            // SlaRightsSectionName is non-empty only when the rights belong to another section,
            // and such rows get the "grid-ticket-closed" class with a trailing space.
            if ((string)rowData["SlaRightsSectionName"] != "")
                rClass += "grid-ticket-closed ";
            return rClass;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "sSlaRightsMember")
            {
                // Member cells return early with portrait data. The last argument is true only for
                // person rows, because group rows have a null person id.
                return PortraitModel.GetPortraitCellData(rowData["liSlaRightsPersonId"], rowData["sSlaRightsMember"], rowData["PersonPortraitHash"]
                    , false, rowData["liSlaRightsPersonId"] != null);
            }

            // Overwrites the numeric colour in rowData with "#" plus its hex string. This must
            // happen before the section tile below casts TileColor to string. A value that does
            // not parse as an int is left unchanged.
            if (rowData["TileColor"] != null)
            {
                if (int.TryParse(rowData["TileColor"]?.ToString(), out int color))
                    rowData["TileColor"] = "#" + API.Utils.StringExtensions.GetTileColorHexaString(color);
            }

            if (rowData["LibraryIconId"] != null)
            {
                // Replaces the icon id in rowData with the Section/Icon URL, carrying the
                // section-icon cache value as v. The tile below reads this URL as a string.
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out int iconId))
                    rowData["LibraryIconId"] = urlHelper.DefaultAction("Icon", "Section", new { id = iconId, v = CacheParams.SectionIcons.Value });
            }

            if (dbColumn == "SlaRightsSectionName" && (string)rowData["SlaRightsSectionName"] != "")
            {
                var data = new Dictionary<string, object>();
                // The tile is always marked removed. It counts as a shortcut when
                // TargetHdSectionId is set, and tileType falls back to 1 when TileType is null.
                var section = new SectionTile()
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = rowData["TargetHdSectionId"] != null,
                    isRemoved = true,
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                    name = (string)rowData["SlaRightsSectionName"]
                };
                data.Add("section", section);

                return data;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        #endregion Grid Base Method

        /// <summary>
        /// The db column ids carry the same names as the aliases the select query returns, such as
        /// sSlaRightsMember and SlaRightsSectionName.
        /// </summary>
        public enum ColumnIds
        {
            Empty = 0
            , sSlaRightsMember, empty
            , bSlaRightsDefault, sSla, cCheckBoxSelect, Type, SlaRightsSectionName
        }

        public override void DeclareColumns()
        {
            // A selection checkbox column, centred, with no filter, and flagged as a permanent
            // checkbox.
            this.AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // table core fields
            AddDbColumn(Localization.GroupPerson, ColumnIds.sSlaRightsMember, SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DefaultSLA, ColumnIds.bSlaRightsDefault, SqlDbType.Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SLA, ColumnIds.sSla, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Rendered by SectionCell.cshtml with the "section" entry that CustomViewParameters
            // builds for non-empty values.
            AddDbColumn(Localization.SlaRightsSectionName, ColumnIds.SlaRightsSectionName, SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/SectionCell.cshtml", flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // additional fields used for creating string for the form
            // The row's key: the page's commands (Edit, Delete) act on the selected assignments.
            AddDataColumn("iSlaRightsId", true);
            // Hidden values that CustomViewParameters reads for the portrait cell and the section
            // tile.
            AddDataColumn("liSlaRightsPersonId", false);
            AddDataColumn("PersonPortraitHash", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileType", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TargetHdSectionId", false);
            AddDataColumn("SlaRightsSectionName", false);
        }

        public override string DefaultSortExpression()
        {
            // Unless the saved state overrides it, rows sort by member name.
            return "sSlaRightsMember ASC";
        }

        public class SectionSlasRightsSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Creates the new instance of SectionSlasRightsSelectResponse with default callback model and calls its base constructor
            /// </summary>
            /// <param name="grid">Validated grid that was used by caller</param>
            /// <param name="ctx">Controller context of the request</param>
            public SectionSlasRightsSelectResponse(SectionSlasRightsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            /// <summary>
            /// Creates the new instance of SectionSlasRightsSelectResponse with custom callback model
            /// </summary>
            /// <param name="model">Callback model that was used for the callback validation</param>
            /// <param name="grid">Validated grid that was used by caller</param>
            /// <param name="ctx">Controller context of the request</param>
            public SectionSlasRightsSelectResponse(CallbackModel model, SectionSlasRightsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The Type column is a SQL literal built from the localized "Group" and
                // "PersonShort" strings in the default database culture, with single quotes
                // doubled to keep the literal valid. Rights are read for hds.SlaRightsSectionId,
                // the section that supplies this section's rights. When that differs from the
                // section itself, its name fills SlaRightsSectionName, and otherwise the value is
                // ''. The member is the role name when a role matches, else the person name. Group
                // rows pass the dPersonRemoved test because their joined person columns are null.
                // Rights pointing to a removed SLA are dropped.
                _query = @"
                SELECT
	                sr.iSlaRightsId,
	                sr.liSlaRightsPersonId,
	                case when sr.liSlaRightsPersonId is null then '" + Localization.ResourceManager.GetString("Group", Database.tLocale.GetDefaultDbCultureInfo())?.Replace("'", "''") + @"' else '" + Localization.ResourceManager.GetString("PersonShort", Database.tLocale.GetDefaultDbCultureInfo())?.Replace("'", "''") + @"' end as Type,
	                case when r.iRoleId is null then p.sPerson else r.sRole end as sSlaRightsMember, 
	                sr.bSlaRightsDefault,
	                tSla.sSla,
	                p.PersonPortraitHash,
                    hds.LibraryIconId, hds.TileColor, hds.TargetHdSectionId, hds.TileType,
	                case when hds.SlaRightsSectionId != hds.iHdSectionId then (SELECT sHdSection FROM tHdSection T WHERE T.iHdSectionId = hds.SlaRightsSectionId) else '' end AS SlaRightsSectionName                    
                from tSlaRights as sr left join tRole as r on r.iRoleId=sr.liSlaRightsRoleId
	                left join tPerson as p on p.iPersonId=sr.liSlaRightsPersonId 
	                inner join tSla ON iSlaId = liSlaRightsSlaId 
	                inner join tHdSection hds on hds.iHdSectionId = @sectionId
                where sr.liHdSectionId=hds.SlaRightsSectionId
	                AND tSla.dSlaRemoved IS NULL
	                AND p.dPersonRemoved IS NULL ";

                // Binds @sectionId from the owning grid. The query's inner join on tHdSection
                // needs this id.
                _whereParameters.Add("sectionId", ((SectionSlasRightsGrid)_grid).iHdSectionId, DbType.Int32);
            }
        }
    }
}
