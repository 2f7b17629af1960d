/*
 * Defines an administrative grid that lists help-desk section rights for either one person or one
 * role, restricted to three administrative roles. Whichever id is set, person or role, picks one
 * of the two SQL queries in the nested RightsSelectResponse and is echoed back to the client as an
 * additional parameter, so later callbacks can rebuild the grid through the dictionary
 * constructor. DeclareColumns registers the visible and hidden columns. The per-row hooks then
 * turn raw query values into CSS classes and the data for the section and portrait cell views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

using System.Web.Mvc;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
    public class RightsGrid : Grid.WebGrid
    {
        /// <summary>
        /// Profile key handed to the base WebGrid by every constructor.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\PersonSectionRightsListCtrl";

        public enum ColumnIds
        {
            sIcon = 0,
            sHdSection,
            bHdSectionRightsOperator,
            bHdSectionRightsManager,
            bHdSectionRightsSolver,
            Empty1,
            Empty2,
            strRole,
            Reader,
            ExceptionalSolver,
            LicenceType,
            /// <summary>
            /// Members after this one continue from 19, so cCheckBoxSelect is 20 and
            /// IrregularOperator is 21, while the members above run from 0 to 10.
            /// </summary>
            RequesterRole = 19,

            cCheckBoxSelect,
            IrregularOperator,
        }

        /// <summary>
        /// Exactly one of iPersonId and iRoleId is set by the id-taking constructors. FormatQuery
        /// and InitialSelect test iPersonId first and fall back to iRoleId.
        /// </summary>
        public int? iPersonId { get; set; }

        public int? iRoleId { get; set; }

        public RightsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            this.DeclareColumns();
            this.LoadState();
        }

        public RightsGrid(int id, bool isPerson) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            // The flag decides which id is stored, and that in turn decides which query branch
            // FormatQuery uses.
            if (isPerson)
                iPersonId = id;
            else
                iRoleId = id;

            this.DeclareColumns();
            this.LoadState();
        }

        public RightsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            // The keys read here are the same ones InitialSelect writes into AdditionalParameters.
            // If "iPersonId" is absent, "iRoleId" must be present and numeric, or the indexer or
            // int.Parse throws.
            if (additionalData.ContainsKey("iPersonId"))
                iPersonId = int.Parse(additionalData["iPersonId"]);
            else
                iRoleId = int.Parse(additionalData["iRoleId"]);

            this.DeclareColumns();
            this.LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Hd_PersonSectionRightsListCtrl));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse res = new RightsSelectResponse(this, ctx);
            res.Execute();

            // Adds the active id to the response so the client returns it on the next callback.
            if (iPersonId != null)
                res.AdditionalParameters["iPersonId"] = iPersonId.ToString();
            else
                res.AdditionalParameters["iRoleId"] = iRoleId.ToString();

            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new RightsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null when the model is null or its callback is anything other than "select".
        /// </summary>
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new RightsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public override string RowClass(System.Collections.Generic.IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string s = "";

            // A non-empty strRole marks a right inherited through a role, and such rows get the
            // "grid-ticket-closed " class (with a trailing space). Direct rights have a null
            // strRole and get an empty string.
            if (!String.IsNullOrEmpty((string)rowData["strRole"]))
                s += "grid-ticket-closed ";

            return s;
        }

        /// <summary>
        /// Rewrites TileColor and LibraryIconId in rowData itself before choosing a column branch.
        /// On a repeat call for the same row the values are no longer integers, TryParse fails, and
        /// they are left as they are.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);
            if (rowData["TileColor"] != null)
            {
                // For example, an integer color becomes "#" plus the hex string returned by
                // GetTileColorHexaString.
                if (int.TryParse(rowData["TileColor"]?.ToString(), out int color))
                    rowData["TileColor"] = $"#{((int?)color).GetTileColorHexaString()}";
            }
            if (rowData["LibraryIconId"] != null)
            {
                // Replaces the icon id with a Section/Icon action URL. The cache-validity
                // parameter goes into the link so the URL changes when section icons change.
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out int tile))
                    rowData["LibraryIconId"] = url.DefaultAction("Icon", "Section", new { Id = tile, iValidityParam = CacheParams.SectionIcons.Value });
            }

            if (dbColumn == nameof(ColumnIds.RequesterRole))
                return PortraitModel.GetPortraitCellData(null, rowData[nameof(ColumnIds.RequesterRole)], null, false);

            if (dbColumn == nameof(ColumnIds.strRole))
                return PortraitModel.GetPortraitCellData(null, rowData[nameof(ColumnIds.strRole)], null, false);

            // Builds the SectionTile model for SectionCell.cshtml. The string casts on
            // LibraryIconId and TileColor rely on the conversions above, and a null TileType falls
            // back to 1. A row is shown as a shortcut when TargetHdSectionId is set, and as
            // removed when it came through a role.
            if (dbColumn == nameof(ColumnIds.sHdSection))
            {
                var data = new Dictionary<string, object>();
                var icon = new SectionTile()
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = rowData["TargetHdSectionId"] != null,
                    isRemoved = !String.IsNullOrEmpty((string)rowData["strRole"]),
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                    name = (string)rowData["sHdSection"]
                };

                data.Add("section", icon);
                return data;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // Selection checkbox column with filtering disabled and centered alignment.
            this.AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // Visible columns; the NVarChar ones with a view path are rendered by the named cell
            // template rather than as plain text.
            this.AddDbColumn<ColumnIds>(Localization.Service, ColumnIds.sHdSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.MainSolver, ColumnIds.bHdSectionRightsOperator, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.ManagerRole, ColumnIds.bHdSectionRightsManager, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.Solver, ColumnIds.bHdSectionRightsSolver, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.Reader, ColumnIds.Reader, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.ExceptionalSolver, ColumnIds.ExceptionalSolver, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.RequestsReporter, ColumnIds.IrregularOperator, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.ForRequestersFromGroup, ColumnIds.RequesterRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.SetInRole, ColumnIds.strRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.DrawsLicense, ColumnIds.LicenceType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // Hidden data columns that the row hooks read. RowClass needs strRole, and
            // CustomViewParameters needs the icon, tile and target fields.
            AddDataColumn("iHdSectionRightsId", true);
            AddDataColumn("liHdSectionRightsHdSectionId");
            AddDataColumn("liHdSectionRightsPersonId");
            AddDataColumn("liHdSectionRightsRoleId");
            AddDataColumn("strRole");
            AddDataColumn("LibraryIconId");
            AddDataColumn("TileType");
            AddDataColumn("TileColor");
            AddDataColumn("TargetHdSectionId");
        }

        public override string DefaultSortExpression()
        {
            // Orders rows by person id, ascending.
            return "liHdSectionRightsPersonId ASC";
        }

        #region Data

        public class RightsSelectResponse : SelectCallbackResponse
        {
            public RightsSelectResponse(RightsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public RightsSelectResponse(CallbackModel model, RightsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // Person branch: the first half of the UNION ALL returns the person's own rights
                // with a null strRole. The second half returns rights assigned to every role the
                // person belongs to, with strRole set to that role's name. A section can therefore
                // appear more than once. Both halves inner-join tRole on RequesterRoleId, so
                // rights without a matching requester role are dropped. Subquery B lists each
                // section that either has SLA access for a guest person or has
                // ForceUseSolverLicense set. Because UNION removes duplicates, B holds one row per
                // section and the LEFT JOIN does not multiply rows. ISNULL turns a missing match
                // into 0, so LicenceType comes from one of two consecutive tString rows.
                if (((RightsGrid)_grid).iPersonId != null)
                {
                    _query = @"SELECT A.*, mString AS LicenceType FROM(
			SELECT 
			hdsr.*, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, null AS strRole, rr.sRole AS RequesterRole
			FROM tHdSectionRights AS hdsr
			INNER JOIN tHdSection hds ON hds.iHdSectionId=hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsPersonId= @personId
			UNION ALL 
			SELECT hdsr.*,hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, ro.sRole AS strRole, rr.sRole AS RequesterRole 
			FROM tHdSectionRights hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId = hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole ro ON ro.iRoleId = hdsr.liHdSectionRightsRoleId  
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId 
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId)
			) A LEFT JOIN(
			SELECT SA2.liSlaAccessHdSectionId, 1 AS SolverLicence FROM vSlaAccess SA2 
			LEFT JOIN tPerson P2 ON SA2.liSlaAccessPersonId = P2.iPersonId 
			LEFT JOIN tHdSection S2 ON S2.iHdSectionId = SA2.liSlaAccessHdSectionId 
			WHERE P2.bPersonGuest = 1 AND S2.dHdSectionRemoved is null 
			UNION SELECT iHdSectionId, 1 AS SolverLicence  FROM tHdSection WHERE ForceUseSolverLicense = 1 
			) B ON B.liSlaAccessHdSectionId = A.liHdSectionRightsHdSectionId 
			LEFT JOIN tString TS ON ISNULL(B.SolverLicence, 0) + 69 = TS.iStringId";
                    // Binds @personId by name instead of concatenating the value into the SQL.
                    _whereParameters.Add("personId", ((RightsGrid)_grid).iPersonId, DbType.Int32);
                }
                else
                {
                    // Role branch: same shape as above. The first half returns rights assigned
                    // directly to the role. The second half returns rights of the roles found in
                    // tRoleRole for which this role is listed as member, and those rows carry the
                    // parent role's name in strRole.
                    _query = @"SELECT A.*, mString AS LicenceType FROM(
			SELECT hdsr.*, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, null AS strRole, rr.sRole AS RequesterRole 
			FROM tHdSectionRights AS hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId=hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId 
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId= @roleId
			UNION ALL 
			SELECT hdsr.*, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, ro.sRole AS strRole, rr.sRole AS RequesterRole 
			FROM tHdSectionRights hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId = hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole ro ON ro.iRoleId = hdsr.liHdSectionRightsRoleId 
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRoleRoleRoleId FROM tRoleRole WHERE liRoleRoleMemberRoleId = @roleId)
			) A LEFT JOIN(
			SELECT SA2.liSlaAccessHdSectionId, 1 AS SolverLicence FROM vSlaAccess SA2 
			LEFT JOIN tPerson P2 ON SA2.liSlaAccessPersonId = P2.iPersonId 
			LEFT JOIN tHdSection S2 ON S2.iHdSectionId = SA2.liSlaAccessHdSectionId 
			WHERE P2.bPersonGuest = 1 AND S2.dHdSectionRemoved is null
			UNION SELECT iHdSectionId, 1 AS SolverLicence  FROM tHdSection WHERE ForceUseSolverLicense = 1 
			) B ON B.liSlaAccessHdSectionId = A.liHdSectionRightsHdSectionId 
			LEFT JOIN tString TS ON ISNULL(B.SolverLicence, 0) + 69 = TS.iStringId ";
                    // Binds @roleId by name; only one of the two parameters is ever added.
                    _whereParameters.Add("roleId", ((RightsGrid)_grid).iRoleId, DbType.Int32);
                }
            }
        }
        #endregion
    }
}
