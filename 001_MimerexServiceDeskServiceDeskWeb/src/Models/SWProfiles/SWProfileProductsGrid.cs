/*
 * Defines the grid listing every product entry of one profile, including entries that come through
 * member subprofiles, with checkbox selection, highlighting and clickable rows. Each constructor
 * sets ProfileId where given, declares the columns and then loads saved state. The dictionary form
 * reads profileId from callback data. Initial loads and "select" callbacks go through the nested
 * select response, whose query filters on ProfileId. CustomViewParameters turns the numeric
 * presence into an icon and a localized label, and RowClass adds a CSS class to rows coming from a
 * subprofile.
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

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    [AccessAuthorize(Roles = "Administrator,SWProfilesManager,SettingsManager")]
    public class SWProfileProductsGrid : WebGrid
    {
        /// <summary>
        /// Identifier passed to the base grid by all three constructors.
        /// </summary>
        public const string PROFILE_NAME = "Asset\\SWProfileProductsListCtrl";

        public int ProfileId { get; private set; }

        public SWProfileProductsGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            // The dictionary indexer throws KeyNotFoundException if "profileId" is absent, and
            // int.Parse throws FormatException if the value is not an integer.
            ProfileId = int.Parse(additionalData["profileId"]);

            AllowHighlight = true;
            AllowClickToUrl = true;

            // In every constructor DeclareColumns runs before LoadState, so saved state is applied
            // to a grid that already has its columns.
            DeclareColumns();
            LoadState();
        }

        public SWProfileProductsGrid(int profileId)
            : base(PROFILE_NAME)
        {
            ProfileId = profileId;

            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// ProfileId stays 0 here, so a query run from this grid filters on profile id 0.
        /// </summary>
        public SWProfileProductsGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState() =>
            LoadState(
                GetStateString(Localization.Admin_SWProfileProducts_StateString)
            );

        /// <summary>
        /// Executes the query synchronously, then writes ProfileId under "profileId", the same key
        /// the dictionary constructor parses.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SWProfileProductsSelectResponse response = new SWProfileProductsSelectResponse(this, ctx);
            response.Execute();
            response.AdditionalParameters["profileId"] = ProfileId.ToString();
            return response;
        }

        /// <summary>
        /// Returns the response without executing it; InitialSelect and HandleCallbackAsync both
        /// execute theirs.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SWProfileProductsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model returns null. Any callback name other than "select" also returns null,
        /// since response is never assigned.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response = null;

            if (model == null) return null;

            if (model.callback == "select")
            {
                response = new SWProfileProductsSelectResponse(model, this, ctx);
                await response.ExecuteAsync();
            }

            return response;
        }

        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // A row whose subprofile is a non-empty name gets the class, which ends in a space.
            // Rows added directly have NULL there; DBNull.ToString() gives an empty string, so
            // they get string.Empty.
            if (!string.IsNullOrEmpty(rowData["subprofile"]?.ToString()))
            {
                return "grid-ticket-closed ";
            }
            return string.Empty;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);
            if (dbColumn == nameof(ColumnIds.sIcon))
            {
                var result = new Dictionary<string, object>();

                var icons = new List<Tuple<string, string, string>>();

                // Convert.ToInt32 accepts whichever integer type the reader returns, but throws
                // InvalidCastException on DBNull.
                switch (Convert.ToInt32(rowData["liSwPresenceId"]))
                {
                    case 1:
                        // Each tuple holds an icon name, a colour class and a localized label. The
                        // presence colour is used only when bolValid is true. For example,
                        // presence 2 with bolValid false gives DrillDown in grey. The (bool) cast
                        // requires a real boolean in bolValid.
                        icons.Add(new Tuple<string, string, string>("Unknown", (bool)rowData["bolValid"] ? "fabric-icon__green" : "fabric-icon__grey", Localization.Optional));
                        break;
                    case 2:
                        icons.Add(new Tuple<string, string, string>("DrillDown", (bool)rowData["bolValid"] ? "fabric-icon__yellow" : "fabric-icon__grey", Localization.Obligatory));
                        break;
                    case 3:
                        icons.Add(new Tuple<string, string, string>("StatusCircleBlock", (bool)rowData["bolValid"] ? "fabric-icon__red" : "fabric-icon__grey", Localization.Forbidden));
                        break;
                    default:
                        // Any presence outside 1 to 3 gets the optional icon in green, whatever
                        // bolValid holds.
                        icons.Add(new Tuple<string, string, string>("Unknown", "fabric-icon__green", Localization.Optional));
                        break;
                }
                result.Add("showText", false);
                result.Add("icons", icons);

                return result;
            }

            if (dbColumn == nameof(ColumnIds.liSwPresenceId))
            {
                object value = rowData[nameof(ColumnIds.liSwPresenceId)];
                // Only a boxed int matches this pattern. DBNull, another numeric type, or an int
                // outside 1 to 3 falls through to the Optional label below.
                if (value is int i)
                {
                    switch (i)
                    {
                        case 1:
                            return new Dictionary<string, object> { { "value", Localization.Optional } };
                        case 2:
                            return new Dictionary<string, object> { { "value", Localization.Obligatory } };
                        case 3:
                            return new Dictionary<string, object> { { "value", Localization.Forbidden } };
                    }
                }

                return new Dictionary<string, object> { { "value", Localization.Optional } };
            }

            // Every other column keeps the base grid's rendering.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // The ColumnIds names used here match the column aliases in the select query, and the
            // data columns below supply the raw values that RowClass and CustomViewParameters
            // read.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, 
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // The query selects an empty string for sIcon. The visible content is built in
            // CustomViewParameters and drawn by the fabric icon cell view.
            AddDbColumn<ColumnIds>(Localization.Icon, ColumnIds.sIcon, SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            AddDbColumn<ColumnIds>(Localization.coProduct, ColumnIds.name, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Presence, ColumnIds.liSwPresenceId, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Subprofile, ColumnIds.subprofile, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // active comes from the CASE expression in the select query.
            AddDbColumn<ColumnIds>(Localization.Effective, ColumnIds.active, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);


            AddDataColumn("liProductId",true);
            AddDataColumn("liSwProfileId");
            AddDataColumn("bolValid");
            AddDataColumn("liSwPresenceId");
        }

        public override string DefaultSortExpression()
        {
            // Sorts by the composed product name, ascending.
            return $"{nameof(ColumnIds.name)} ASC";
        }

        #region Enums

        /// <summary>
        /// Members are referenced through nameof as column keys, so renaming one changes the key
        /// that the query alias and rowData lookups must match.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            name,
            liSwPresenceId,
            subprofile, 
            active,
            cCheckBoxSelect //checkboxy
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Supplies this grid's SQL by setting _query and adding the profile filter to
        /// _whereParameters.
        /// </summary>
        public class SWProfileProductsSelectResponse : SelectCallbackResponse
        {
            public SWProfileProductsSelectResponse(SWProfileProductsGrid grid, ControllerContext ctx)
                : base(grid, ctx) { }

            public SWProfileProductsSelectResponse(CallbackModel model, SWProfileProductsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // name joins name, version and edition with single spaces, and ISNULL drops NULL
                // parts, so "Office", NULL, "Pro" gives "Office Pro". active is 0 when the same
                // profile has another row for the same product with a higher presence id, so with
                // rows at presence 1 and 3 only the presence-3 row is active. subprofile is the
                // member profile's name, NULL for rows added directly.
                _query = @"
SELECT pfpd.liProductId, pfpd.liSwProfileId, '' AS sIcon, ISNULL(pd.txtName + ' ', '') + ISNULL(pd.txtVersion + ' ', '') + ISNULL(pd.txtEdition, '') name, pd.bolValid, pfpd.liSwPresenceId, pf.sSwProfile subprofile,
CASE WHEN EXISTS(SELECT * FROM tSwProfileProduct pfpd2 WHERE pfpd.liSwProfileId = pfpd2.liSwProfileId AND pfpd.liProductId = pfpd2.liProductId AND pfpd.liSwPresenceId < pfpd2.liSwPresenceId ) THEN CAST(0 as bit) ELSE CAST(1 as bit) END active
FROM tSwProfileProduct pfpd
LEFT JOIN tblProduct pd ON pd.intProductId = pfpd.liProductId
LEFT JOIN tSwProfile pf ON pf.iSwProfileId = pfpd.liMemberSwProfileId
WHERE pfpd.liSwProfileId = @ProfileId";
                // The grid is cast back to read ProfileId, which is bound as an Int32 parameter
                // instead of being written into the SQL text.
                _whereParameters.Add("ProfileId", ((SWProfileProductsGrid)_grid).ProfileId, DbType.Int32);
            }
        }
        #endregion
    }
}
