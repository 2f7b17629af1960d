/*
 * Defines the grid of help-desk sections shown on the person notification settings page, together
 * with the select response that fills it. The grid declares one visible, sortable section column
 * plus hidden data columns for id, icon, color and tile type. CustomViewParameters turns each
 * row's raw values into a SectionTile for the cell view. Rows come from
 * PersonNotificationsResponse: accessible, non-removed sections in the user's locale, minus the
 * home page and its direct children, plus one synthetic all-services row. InitialSelect runs the
 * query at once. HandleCallbackAsync answers only select callbacks.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonNotificationsGrid : WebGrid
    {
        #region Fields
        /// <summary>
        /// Profile name handed to the WebGrid base, under which the grid's state is stored and
        /// looked up.
        /// </summary>
        public const string PROFILE_NAME = "Console\\PersonNotificationsList";
        #endregion

        #region Props
        public enum ColumnIds
        {
            sHdSection,
            sIcon
        }


        #endregion

        #region Constructors
        /// <summary>
        /// additionalData is accepted but not read. Both constructors end in the same setup with
        /// views hidden.
        /// </summary>
        public PersonNotificationsGrid(Dictionary<string, string> additionalData)
                : base(PROFILE_NAME)
        {
            this.ShowViews = false;
            DeclareColumns();
        }

        public PersonNotificationsGrid()
                : base(PROFILE_NAME)
        {
            this.ShowViews = false;
            DeclareColumns();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Prefers the state saved in the default profile. Only when that returns null is the
        /// built-in state string used.
        /// </summary>
        public override void LoadDefaultState()
        {
            var state = LoadDefaultStateFromDefaultProfile();

            if (state == null)
                state = @"#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qUživatelské nastavení notifikací/q ViewTemplateId=/q-1/q SharedViewId=/q0/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q1/q Visible=/q1/q Width=/q49/q SortOrder=/q-1/q ValuesFilter=/q0/q //><Column ColumnId=/q0/q Visible=/q1/q Width=/q853/q SortOrder=/q1/q SortAsc=/q1/q ValuesFilter=/q0/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";

            this.LoadState(WebGrid.GetStateString(state));
        }

        public override void DeclareColumns()
        {
            // Only sHdSection is a displayed column. The AddDataColumn names below are fetched
            // with each row so that CustomViewParameters can build the tile.
            this.AddDbColumn<ColumnIds>(Localization.Service, ColumnIds.sHdSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDataColumn("iHdSectionId");
            this.AddDataColumn("LibraryIconId");
            this.AddDataColumn("TileColor");
            this.AddDataColumn("TileType");
        }

        public override string DefaultSortExpression()
        {
            // Sorts by the localized section name. The synthetic all-services row is sorted among
            // the real ones by its text.
            return "sHdSection ASC";
        }

        /// <summary>
        /// Runs per cell. TileColor and LibraryIconId are overwritten inside rowData: a parsable
        /// integer color becomes "#" plus its hex string, and an integer icon id becomes an Icon
        /// action URL. A value that no longer parses as an integer is left as it is. Example: the
        /// synthetic row carries TileColor 0 and LibraryIconId 0, so both get converted, but its
        /// iHdSectionId of 0 then sends it to the name-only branch.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            int res;

            if (rowData["TileColor"] != null)
            {
                if(Int32.TryParse(rowData["TileColor"]?.ToString(), out res))
                {
                    rowData["TileColor"] = "#" + ((int?)res).GetTileColorHexaString();
                }
            }

            if (rowData["LibraryIconId"] != null)
            {
                if(Int32.TryParse(rowData["LibraryIconId"]?.ToString(), out res))
                {
                    rowData["LibraryIconId"] = url.DefaultAction("Icon", "Section", new { Id = res, iconCacheFolder = CacheParams.SectionIcons.Value });
                }
            }

            // Real sections (id above 0) in the section column get a full tile. TileType falls
            // back to 1 when null.
            if (dbColumn == "sHdSection" && (int?)rowData["iHdSectionId"] > 0)
            {
                var ret = new Dictionary<string, object>();
                var section = new SectionTile
                {
                   tile = (string)rowData["LibraryIconId"],
                   color = (string)rowData["TileColor"],
                   isShortcut = false,
                   isRemoved = false,
                   tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                   name = (string)rowData["sHdSection"]
                };
                ret.Add("section", section);
                return ret;
            }
            
            // Any other column, and the all-services row, get a tile that carries only the name.
            Dictionary<string, object> ret1 = new Dictionary<string, object>();
            var section1 = new SectionTile
            {
                name = (string)rowData["sHdSection"]
            };
            ret1.Add("section", section1);
            return ret1;

        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Unlike GetSelCallRes, which only builds the response, this runs the query right away
            // for the first page load.
            var resp = new PersonNotificationsResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PersonNotificationsResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null for a null model and for any callback other than "select".
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // Manager callbacku je oddělen od obecné metody kvůli definování typu GridCtrl
            // Definování obecných metod s obecným typem obsazeným v gridu bylo by možné, 
            // kdyby parametr grid byl uložen jako WebGrid. V tu chvíli by nebylo možné ale získat
            // správnou property definovanou ve třídě jako např. Columns.
            if (model == null) return null;


            if (model.callback == "select")
            {
                resp = new PersonNotificationsResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }
        #endregion
    }

    public class PersonNotificationsResponse : SelectCallbackResponse
    {
        private const int RequiredRolesForSections = 23;

        #region Constructors

        public PersonNotificationsResponse(PersonNotificationsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
        {
        }

        public PersonNotificationsResponse(CallbackModel model, PersonNotificationsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
        {
        }
        #endregion

        protected override void FormatQuery()
        {
            // DISTINCT keeps a section from repeating when the access function returns it more
            // than once. The parent test drops children of the first HomePage section found. If no
            // such section exists, the subquery is NULL, the != comparison is unknown, and only
            // parentless sections pass. The UNION branch adds the row (0, 0, 0, 1, '',
            // @allServices).
            _query = @"
                    SELECT 
                        hds.iHdSectionId,                       
                        hds.LibraryIconId,
                        hds.TileColor,
                        hds.TileType,
                        '' as sHdSectionIcon,
                        hds.LocalizedSection as sHdSection 
                    FROM vHdSectionLoc hds
					JOIN
					(
					SELECT DISTINCT SectionId
					FROM ftHdSectionAccess(@currentUserId, @requiredRoles, 0) tpom 
					) AS SectionAccess ON SectionAccess.SectionId = hds.iHdSectionId
                    WHERE dHdSectionRemoved IS NULL and iHdSectionLocaleId = @currentUserLocaleId
                        AND hds.HomePage != 1 
                        AND (hds.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or hds.liHdSectionParentHdSectionId is null)
                    UNION 
                    SELECT 0, 0, 0, 1, '', @allServices";

            // Supplies the four parameters the query names. The all-services label is wrapped in
            // angle brackets, for example "<" + text + ">".
            _whereParameters.Add("currentUserId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
            _whereParameters.Add("currentUserLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
            _whereParameters.Add("allServices", "<" + Localization.AllServices + ">", DbType.String);
            _whereParameters.Add("requiredRoles", RequiredRolesForSections, DbType.Int32);
        }    
    }
}
