/*
 * Defines a grid that lists the SLA rights granted to one person or one role. The owner id comes
 * from a constructor argument or from additional callback data. Each constructor sets the grid
 * flags, declares the columns and then loads the state saved under PROFILE_NAME. InitialSelect,
 * GetSelCallRes and HandleCallbackAsync all create the nested SlasRightsSelectResponse. Its
 * FormatQuery chooses a person query or a role query depending on which owner id is set. RowClass
 * styles rows inherited through a role or through another section, and CustomViewParameters turns
 * section cells into tile models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{ 
    /// <summary>
    /// Access is limited to the three roles named in AccessAuthorize.
    /// </summary>
    [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
    public class SlasRightsGrid : WebGrid
    { /* NOTE - Each webgrid should be inherited from WebGrid class or implement its features. */

        #region Public const
        /// <summary>
        /// Webová konstanta pro nastavení pod kterým názvem profilu se mají data v databázi ukládat/načítat.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\PersonSlaRightsListCtrl";
        #endregion



        #region Public values
        /// <summary>
        /// Exactly one owner id is set by the id-based constructors. Both InitialSelect and
        /// FormatQuery test iPersonId first, so if both ids were set the person branch would win.
        /// </summary>
        public int? iPersonId { get; set; }
        /// <summary>
        /// When this is the only id set, or when neither id is set, the role branch is taken.
        /// </summary>
        public int? iRoleId { get; set; }
        #endregion
        #region Public grid constructors
        /// <summary>
        /// Leaves both owner ids null.
        /// </summary>
        public SlasRightsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            // Every constructor declares the columns before loading the saved state, always in
            // this order.
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// isPerson decides which owner id receives id; the other id stays null.
        /// </summary>
        public SlasRightsGrid(int id, bool isPerson) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            if (isPerson)
                iPersonId = id;
            else
                iRoleId = id;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The iPersonId key wins when it is present. Otherwise the iRoleId key must exist and hold
        /// an integer, or the dictionary indexer or int.Parse throws.
        /// </summary>
        public SlasRightsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            if (additionalData.ContainsKey("iPersonId"))
                iPersonId = int.Parse(additionalData["iPersonId"]);
            else
                iRoleId = int.Parse(additionalData["iRoleId"]);

            DeclareColumns();
            LoadState();
        }
        #endregion

        #region Public grid methods
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Pokud do konstruktoru předáme jako první parametr prázdný string, tato metoda
        /// nám s vygenerováním výchozího stavu gridu pomáhá (převážně pro obecné použití na celé stránce).
        /// </summary>
        public override void LoadDefaultState()
        {
            // NOTE: Setting Grid defautlt state. Because we can find default grid state redistered chanels in standard
            // database 'Sys.sys_WebGridState', we need to manually set grid state. This string should be handled in
            // method before SendQueryAsync (must override this method in grids) and should be generated dynamicly. For
            // now, this process is not automated and should be handled manually for every grid.
            LoadState(GetStateString(Localization.Admin_SlaRights_StateString));
        }

        /// <summary>
        /// Runs the query synchronously, then stores the owner id in AdditionalParameters. The key
        /// names match the ones the dictionary constructor reads.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new SlasRightsSelectResponse(this, ctx);
            resp.Execute();
            // When iPersonId is null, the role key is written even if iRoleId is also null; a null
            // nullable int converts to an empty string.
            if (iPersonId.HasValue)
                resp.AdditionalParameters["iPersonId"] = iPersonId.ToString();
            else
                resp.AdditionalParameters["iRoleId"] = iRoleId.ToString();

            return resp;
        }

        /// <summary>
        /// Handles select callback.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Unlike InitialSelect, this returns the response without executing it and without
            // adding the owner parameter.
            return new SlasRightsSelectResponse(model, this, ctx); // NOTE: handle select statement with specific settings.
        }

        /// <summary>
        /// Asynchronně zpracovává callback zaslaný z frontendové aplikace. Nutné pro práci s gridem.
        /// </summary>
        /// <param name="model">Model callbacku včetně informací od frontendu.</param>
        /// <param name="ctx">Kontext aktuálního controlleru s dodatečnými informacemi.</param>
        /// <returns>Vrací callback responsi, která se zpracovává na frontendu.</returns>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            // Stays null for any callback other than "select", so the caller gets null for those
            // callbacks.
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new SlasRightsSelectResponse(model, this, ctx);
                // The response reads the owner id from this grid instance when it builds its
                // query.
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Poskytuje css classu pro aktuální řádek gridu.
        /// </summary>
        /// <param name="rowData">Kolekce sloupců aktuálního řádku (názvy sloupců jsou ve formátu: sloupecK).</param>
        /// <param name="ctx">Kontext aktuálního controlleru s dodatečnými informacemi.</param>
        /// <returns>Textový řetězec obsahující css class zadaný pro aktuální řádek gridu.</returns>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // The class string ends with a space so that further classes can be appended.
            string classType = "";
            // A row is styled as closed when it comes through a role (strRole is not empty) or
            // when its rights come from a different section. Rights granted directly to the owner
            // on the same section keep an empty class.
            if ((string)rowData["strRole"] != "" || (string)rowData["SlaRightsSectionName"] != "")
            {
                classType += "grid-ticket-closed ";
            }
            return classType;
        }

        /// <summary>
        /// Poskytuje dodatečné modifikátory pro model formátovacího partial view.
        /// </summary>
        /// <param name="dbColumn">Název SQL sloupce v současné době renderovaného do buňky gridu.</param>
        /// <param name="rowData">Kolekce všech sloupců zpracovávaného řádku (názvy sloupců jsou ve formátu: sloupecK).</param>
        /// <param name="ctx">Kontext aktuálního controlleru s dodatečnými informacemi.</param>
        /// <returns>Objekt obsahující dodatečné modifikátory modelu partial view pro formátování buňky.</returns>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Builds section icon URLs from the current request context.
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
            // Overwrites rowData in place, so later reads of the same row see the hex colour. If
            // this method runs again for the same row, TryParse fails on the "#..." value and the
            // colour is not converted twice.
            if (rowData["TileColor"] != null)
            {
                if (Int32.TryParse(rowData["TileColor"]?.ToString(), out int tileColorNumeric))
                {
                    rowData["TileColor"] = "#" + API.Utils.StringExtensions.GetTileColorHexaString(tileColorNumeric);
                }
            }
            // Uses the same in-place pattern as the colour: a numeric icon id is replaced by an
            // action URL.
            if (rowData["LibraryIconId"] != null)
            {
                if (Int32.TryParse(rowData["LibraryIconId"]?.ToString(), out int iconId))
                {
                    // The URL includes the section-icon cache version, so a change in that value
                    // produces new icon URLs.
                    rowData["LibraryIconId"] = urlHelper.DefaultAction("Icon", "Section", new { Id = iconId, Version = CacheParams.SectionIcons.Value });
                }
            }

            // The tile's isRemoved flag is set for rows reached through a role. tileType falls
            // back to 1 when the column is null; a non-null value is unboxed as int and must be
            // stored as one.
            if(dbColumn == "sHdSection")
            {
                Dictionary<string, object> viewModel = new Dictionary<string, object>();
                var sectionTile = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.SectionTile { tile = (string)rowData["LibraryIconId"], color = (string)rowData["TileColor"], isShortcut = (rowData["TargetHdSectionId"] != null) ? true : false, isRemoved = (!string.IsNullOrEmpty((string)rowData["strRole"])), tileType = (rowData["TileType"] != null) ? (int)rowData["TileType"] : 1, name = (string)rowData["sHdSection"] };
                viewModel.Add("section", sectionTile);
                return viewModel;
            }
            // A non-empty SlaRightsSectionName means the section takes its SLA rights from another
            // section. This tile is always marked as removed and shows that other section's name,
            // while keeping this row's icon and colour.
            if (dbColumn == "SlaRightsSectionName" && (string)rowData["SlaRightsSectionName"] != "")
            {
                Dictionary<string, object> viewModel = new Dictionary<string, object>();
                var sectionTile = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.SectionTile { tile = (string)rowData["LibraryIconId"], color = (string)rowData["TileColor"], isShortcut = (rowData["TargetHdSectionId"] != null) ? true : false, isRemoved = true, tileType = (rowData["TileType"] != null) ? (int)rowData["TileType"] : 1, name = (string)rowData["SlaRightsSectionName"] };
                viewModel.Add("section", sectionTile);
                return viewModel;
            }
            // All other columns, and rows with no source-section name, fall back to the base view
            // parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // A null view path is passed for the SLA name, the default flag and the role column,
            // while both section columns use SectionCell, which receives the "section" tile model.
            AddDbColumn(Localization.SLA, ColumnIds.sSla, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.Service, ColumnIds.sHdSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft );

            // Shows the default flag from the tSlaRights row.
            AddDbColumn(Localization.DefaultSLA, ColumnIds.bSlaRightsDefault, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Shows an empty value for rights granted directly to the owner, and the granting
            // role's name for inherited rights.
            AddDbColumn(Localization.SetInRole, ColumnIds.strRole, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SlaRightsSectionName, ColumnIds.SlaRightsSectionName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // These data columns supply the values that RowClass and CustomViewParameters read by
            // name, so renaming or dropping one affects those lookups. Only iSlaRightsId is passed
            // true.
            AddDataColumn("iSlaRightsId", true);
            AddDataColumn("liSlaRightsSlaId", false);
            AddDataColumn("strRole", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileType", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TargetHdSectionId", false);
            AddDataColumn("SlaRightsSectionName", false);
        }

        /// <summary>
        /// Sorts by SLA name ascending when no other sort is set.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "sSla ASC";
        }
        #endregion

        #region Public grid enums
        /// <summary>
        /// Column keys for the grid. sIcon and empty are declared here but are not added as columns
        /// in DeclareColumns.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            sSla,
            sHdSection,
            empty,
            bSlaRightsDefault,
            strRole,
            cCheckBoxSelect,
            SlaRightsSectionName
        }
        #endregion



        /// <summary>
        /// Builds the SQL for this grid from the owner id held by the grid that created it.
        /// </summary>
        public class SlasRightsSelectResponse : SelectCallbackResponse
        {
            #region Constructor
            public SlasRightsSelectResponse(SlasRightsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public SlasRightsSelectResponse(CallbackModel model, SlasRightsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }
            #endregion


            /// <summary>
            /// Both branches UNION ALL two selects: rights granted to the owner itself, with
            /// strRole '', and rights inherited through roles, with the role name in strRole.
            /// Removed sections, removed SLAs and shortcut sections are excluded. The join on
            /// hds.SlaRightsSectionId means that a right stored for one section also lists every
            /// section whose rights point to it. SlaRightsSectionName names that source section
            /// when it differs from the listed one.
            /// </summary>
            protected override void FormatQuery()
            {
                // The grid field is cast to SlasRightsGrid, which holds because both constructors
                // accept only that type.
                if(((SlasRightsGrid)_grid).iPersonId != null)
                {
                    // Inherited rows come from every role the person belongs to in tRolePerson. A
                    // person in two such roles can therefore see the same SLA and section once per
                    // role.
                    _query = @"
SELECT slr.*, sla.sSla, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, '' AS strRole,
case when hds.SlaRightsSectionId != hds.iHdSectionId then (SELECT sHdSection FROM tHdSection T WHERE T.iHdSectionId = hds.SlaRightsSectionId) else '' end AS SlaRightsSectionName
FROM tSlaRights slr
INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId
INNER JOIN tHdSection hds ON hds.SlaRightsSectionId=slr.liHdSectionId
WHERE hds.dHdSectionRemoved IS NULL 
AND sla.dSlaRemoved IS NULL 
AND hds.TargetHdSectionId iS NULL
AND slr.liSlaRightsPersonId = @personId
UNION ALL
SELECT slr.*, sla.sSla, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, ro.sRole AS strRole,
case when hds.SlaRightsSectionId != hds.iHdSectionId then (SELECT sHdSection FROM tHdSection T WHERE T.iHdSectionId = hds.SlaRightsSectionId) else '' end AS SlaRightsSectionName
FROM tSlaRights slr
INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId
INNER JOIN tHdSection hds ON hds.SlaRightsSectionId = slr.liHdSectionId
INNER JOIN tRole ro ON ro.iRoleId = slr.liSlaRightsRoleId
WHERE hds.dHdSectionRemoved IS NULL 
AND sla.dSlaRemoved IS NULL 
AND hds.TargetHdSectionId iS NULL
AND slr.liSlaRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId)";
                    // The id is bound as an Int32 parameter rather than written into the SQL text.
                    _whereParameters.Add("personId", ((SlasRightsGrid)_grid).iPersonId, DbType.Int32);
                }
                else
                {
                    // The second select takes rights of roles that contain this role as a member
                    // in tRoleRole. For example, if role 4 is a member of role 9, role 9's rights
                    // appear with strRole set to role 9's name.
                    _query = @" 
SELECT slr.*, sla.sSla, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, '' AS strRole,
case when hds.SlaRightsSectionId != hds.iHdSectionId then (SELECT sHdSection FROM tHdSection T WHERE T.iHdSectionId = hds.SlaRightsSectionId) else '' end AS SlaRightsSectionName
FROM tSlaRights slr
INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId
INNER JOIN tHdSection hds ON hds.SlaRightsSectionId=slr.liHdSectionId
WHERE hds.dHdSectionRemoved IS NULL 
AND sla.dSlaRemoved IS NULL 
AND hds.TargetHdSectionId iS NULL
AND slr.liSlaRightsRoleId = @roleId
UNION ALL
SELECT slr.*, sla.sSla, hds.sHdSection, hds.LibraryIconId, hds.TileType, hds.TileColor, hds.TargetHdSectionId, ro.sRole AS strRole,
case when hds.SlaRightsSectionId != hds.iHdSectionId then (SELECT sHdSection FROM tHdSection T WHERE T.iHdSectionId = hds.SlaRightsSectionId) else '' end AS SlaRightsSectionName
FROM tSlaRights slr
INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId
INNER JOIN tHdSection hds ON hds.SlaRightsSectionId = slr.liHdSectionId
INNER JOIN tRole ro ON ro.iRoleId = slr.liSlaRightsRoleId
WHERE hds.dHdSectionRemoved IS NULL 
AND sla.dSlaRemoved IS NULL 
AND hds.TargetHdSectionId iS NULL
AND slr.liSlaRightsRoleId IN (SELECT DISTINCT liRoleRoleRoleId FROM tRoleRole WHERE liRoleRoleMemberRoleId = @roleId)";
                    // A null iRoleId is bound as a null parameter, so both equality and IN
                    // comparisons match no rows.
                    _whereParameters.Add("roleId", ((SlasRightsGrid)_grid).iRoleId, DbType.Int32);
                }
            }
        }
    }

}
