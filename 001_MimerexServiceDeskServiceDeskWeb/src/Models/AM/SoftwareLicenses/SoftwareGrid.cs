/*
 * Builds the software licensing grid, where each row is one product with its counts of
 * installations, device, user and core licenses, stock, unlicensed installations and wasted
 * licenses, all computed by one SQL select. The grid object holds four filters: cost center,
 * organization, an upper bound on node ids, and a search text. The nested select response reads
 * these filters to decide which joins and conditions go into the query, which temporary tables are
 * created in front of it, and which parameters are bound. InitialSelect writes the filters into
 * AdditionalParameters, and the dictionary constructor reads them back, so a refresh rebuilds the
 * same filters. CustomViewParameters and RowClass then style the returned rows, finding cells
 * through the ColumnIds names, which equal the SQL column aliases.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    /// <summary>
    /// Grid model for the Software profile. The constructors set the filters, declare the columns
    /// and load the saved state, and the nested SoftwareSelectResponse turns those filters into
    /// SQL.
    /// </summary>
    public class SoftwareGrid : WebGrid
    {
        /// <summary>
        /// Profile name passed to the base grid constructor by the main constructor.
        /// </summary>
        public const string PROFILE_NAME = "Software";

        public int? OrganizationId { get; set; }
        /// <summary>
        /// Upper bound on node ids. When it is above zero, most branches of the query keep only
        /// nodes whose id is below it. The main constructor fills it from ObjectService, and a
        /// refresh may overwrite it.
        /// </summary>
        public int? OverNodeId { get; set; }
        /// <summary>
        /// Product name search. When it holds non-whitespace text, the query adds every product as
        /// a candidate row and filters all joined rows by name.
        /// </summary>
        public string SearchedText { get; set; }
        public string CostCenter { get; set; }

        #region konstruktory
        /// <summary>
        /// Main constructor. The filters come from the arguments, except OverNodeId, which is
        /// looked up here on every construction. LoadState runs last, after the columns have been
        /// declared by DeclareColumns.
        /// </summary>
        public SoftwareGrid(string costCenter = null, int? organizationId = null, string searchedText = null) : base(PROFILE_NAME)
        {
            // Asset-management profile type, with row highlighting and click-through to a URL
            // turned on.
            ProfileType = GridProfileType.AM;
            AllowHighlight = true;
            AllowClickToUrl = true;
            CostCenter = costCenter;
            OrganizationId = organizationId;
            SearchedText = searchedText;

            var computerObjectService = new ObjectService();
            // The dictionary constructor passes through this line too, so this lookup runs before
            // a refresh may replace the value with overNodeId from the request.
            OverNodeId = computerObjectService.GetFirstOverLicComputerNodeId();

            // The fourth display option follows the current user's ProductDetailHorizontal
            // setting; the other three are passed as false.
            DisplayOptions = new TableDisplayOptions(false, false, false, CurrentUserSettings.ProductDetailHorizontal.Value);

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Refresh the grid from detail
        /// </summary>
        /// <param name="additionalData">costCenter, organizationId, overNodeId</param>
        public SoftwareGrid(Dictionary<string, string> additionalData) : this((string)null)
        {
            // The (string)null cast in the chained call selects the main constructor with every
            // filter null, so any key missing here stays null. additionalData must not be null,
            // because ContainsKey is called on it directly.
            if (additionalData.ContainsKey("costCenter"))
            {
                // These keys match the ones InitialSelect writes into AdditionalParameters, so a
                // refresh restores the same cost center and search text.
                CostCenter = additionalData["costCenter"]?.ToString();
            }
            if (additionalData.ContainsKey("searchedText"))
            {
                SearchedText = additionalData["searchedText"]?.ToString();
            }
            // TryParse rejects the empty string that InitialSelect writes for a null id. For
            // example, organizationId "" leaves OrganizationId null, "12" sets it to 12, and "0"
            // sets it to 0, which the select treats as no organization filter.
            if (additionalData.ContainsKey("organizationId") && int.TryParse(additionalData["organizationId"], out int oId))
            {
                OrganizationId = oId;
            }
            // A parsed overNodeId replaces the value looked up by the main constructor. An empty
            // or non-numeric value keeps the looked-up value.
            if (additionalData.ContainsKey("overNodeId") && int.TryParse(additionalData["overNodeId"], out int overNodeId))
            {
                OverNodeId = overNodeId;
            }
        }

        #endregion

        /// <summary>
        /// vynutí vrácení prázdných výsledků vyhledávání
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default state comes from the localized Asset_Software_StateString resource, passed
        /// through GetStateString and then applied by LoadState.
        /// </summary>
        public override void LoadDefaultState()
            => LoadState(GetStateString(Localization.Asset_Software_StateString));

        /// <summary>
        /// Marks inactive products. A row whose Valid value is false gets the grid-ticket-closed
        /// class. True, a missing key, or a non-bool value such as a database null all return null,
        /// so the row gets no extra class.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // When the key is absent, TryGetValue leaves val null, which then fails the bool test
            // below.
            rowData.TryGetValue(nameof(ColumnIds.Valid), out var val);
            if (val is bool)
            {
                bool inactive = !(bool)val;
                if (inactive)
                {
                    return "grid-ticket-closed";
                }
            }
            return null;
        }

        /// <summary>
        /// Builds and runs the first select. The filters are copied into AdditionalParameters so
        /// they can be sent back later and the dictionary constructor can rebuild an equal grid.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SoftwareGrid.SoftwareSelectResponse(this, ctx)
            {
                AdditionalParameters = {
                    ["costCenter"] = CostCenter,
                }
            };

            // Nullable ToString gives an empty string for null. For example, OrganizationId null
            // becomes "" and OverNodeId 350 becomes "350".
            resp.AdditionalParameters["organizationId"] = OrganizationId.ToString();
            resp.AdditionalParameters["overNodeId"] = OverNodeId.ToString();
            resp.AdditionalParameters["searchedText"] = SearchedText;

            // Runs the select synchronously, unlike HandleCallbackAsync; the response is returned
            // already filled.
            resp.Execute();

            return resp;
        }

        /// <summary>
        /// Returns a response bound to the callback model without executing it, unlike
        /// InitialSelect and HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
            => new SoftwareGrid.SoftwareSelectResponse(model, this, ctx);

        /// <summary>
        /// Handles only the callback named exactly "select" (the comparison is case-sensitive). A
        /// null model or any other callback name returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(Grid.Callbacks.CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new SoftwareGrid.SoftwareSelectResponse(model, this, ctx);
                // The select is awaited, so the returned response already holds its results.
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Supplies per-cell view data for the columns drawn with FabricIconStringCell. Count
        /// columns get their number as text plus a colour class. Stock columns replace the 999999
        /// marker with a localized word. Warning gets an icon list. Every other column falls back
        /// to the base grid.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == nameof(ColumnIds.InstWihoutLicenses))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();
                // The cell value is turned into text and parsed, so that text must be an integer.
                // For example, 3 gives customText "3" and customClass "cell-color cell-color-red",
                // while 0 gives "cell-color " with no red class.
                int value = int.Parse(rowData[nameof(ColumnIds.InstWihoutLicenses)].ToString());
                customProperties.Add("customText", value.ToString());
                customProperties.Add("customClass", "cell-color " + (value > 0 ? "cell-color-red" : ""));
                customProperties.Add("maxImagesCount", 0);
                return customProperties;
            }
            else if (dbColumn == nameof(ColumnIds.Balance))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();
                // Balance turns red only when it is negative, the opposite direction from the
                // other count columns. The query derives it as device, user and core stock plus
                // wasted licenses minus unlicensed installations, or 0 when any license of the
                // product is floating. For example, stock 3 + 1 + 0, wasted 2 and unlicensed 8
                // give -2, which shows red, and Risk becomes 2 × nPrice. A Balance of 0 or 5
                // leaves Risk null.
                int value = int.Parse(rowData[nameof(ColumnIds.Balance)].ToString());
                customProperties.Add("customText", value.ToString());
                customProperties.Add("customClass", "cell-color " + (value < 0 ? "cell-color-red" : ""));
                customProperties.Add("maxImagesCount", 0);
                return customProperties;
            }
            else if (dbColumn == nameof(ColumnIds.LicWithoutReason))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();
                // Counts licenses assigned to nodes where no covered installation was found; any
                // positive count turns red.
                int value = int.Parse(rowData[nameof(ColumnIds.LicWithoutReason)].ToString());
                customProperties.Add("customText", value.ToString());
                customProperties.Add("customClass", "cell-color " + (value > 0 ? "cell-color-red" : ""));
                customProperties.Add("maxImagesCount", 0);
                return customProperties;
            }
            else if (dbColumn == nameof(ColumnIds.StockPerDevice))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();
                int value = int.Parse(rowData[nameof(ColumnIds.StockPerDevice)].ToString());
                // The query writes 999999 into StockPerDevice when any device license of the
                // product is multi-device (MultiPc not 0). That marker is shown as the localized
                // Unlimited2 text instead of a number.
                customProperties.Add("customText", value == 999999 ? Resources.Localization.Unlimited2 : value.ToString());
                customProperties.Add("maxImagesCount", 0);
                return customProperties;
            }
            else if (dbColumn == nameof(ColumnIds.StockPerUser))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();
                int value = int.Parse(rowData[nameof(ColumnIds.StockPerUser)].ToString());
                // Same marker rule as StockPerDevice, driven here by MultiUsr in the query.
                customProperties.Add("customText", value == 999999 ? Resources.Localization.Unlimited2 : value.ToString());
                customProperties.Add("maxImagesCount", 0);
                return customProperties;
            }
            else if (dbColumn == nameof(ColumnIds.Warning))
            {
                Dictionary<string, object> customProperties = new Dictionary<string, object>();

                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();
                // The query writes the localized Warning text into this column in each of its
                // three warning cases and an empty string otherwise. Comparing with the same
                // resource therefore decides whether the red icon is shown; a blank cell gives an
                // empty icon list.
                if (rowData[nameof(ColumnIds.Warning)].ToString() == Resources.Localization.Warning)
                {
                    // The tuple holds an icon name, a CSS class and the localized Warning text.
                    icons.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", Resources.Localization.Warning));
                }

                // The icons entry is added even when the list is empty, so the cell always finds
                // the key.
                customProperties.Add("icons", icons);
                return customProperties;
            }
            // Columns without special rendering use the base grid's view parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Declares the grid columns. Every ColumnIds member used here, except the checkbox, is
        /// turned into a name by nameof and must equal a column alias in the query result.
        /// </summary>
        public override void DeclareColumns()
        {
            // Checkbox selection column: not filterable, centered and permanent.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // Warning and the count and stock columns use FabricIconStringCell, which gets its
            // text, class and icons from CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.Warning, ColumnIds.Warning, System.Data.SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Product, ColumnIds.Product, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.coProducer, ColumnIds.Publisher, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // The trailing arguments give the three colour-coded count columns the no-padding-cell
            // class.
            AddDbColumn<ColumnIds>(Localization.InstallationsWithoutAssignedLicenses, ColumnIds.InstWihoutLicenses, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, "no-padding-cell");
            AddDbColumn<ColumnIds>(Localization.LicenseAssignedWithoutReason, ColumnIds.LicWithoutReason, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, "no-padding-cell");
            AddDbColumn<ColumnIds>(Localization.Balance, ColumnIds.Balance, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, "no-padding-cell");
            AddDbColumn<ColumnIds>(Localization.LicensesStockPerDevice, ColumnIds.StockPerDevice, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicensesStockPerUser, ColumnIds.StockPerUser, System.Data.SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Installations, ColumnIds.Installations, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.OperatingSystem, ColumnIds.OperatingSystem, System.Data.SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductType, ColumnIds.ProductType, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Audit, ColumnIds.Audit, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.AlternativeApprovedSoftware, ColumnIds.ApprovedSoftware, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ApprovedVersion, ColumnIds.ApprovedVersion, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicensesStockPerCore, ColumnIds.StockPerCore, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductDescription, ColumnIds.ProductDescription, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductStatus, ColumnIds.ProductStatus, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductStatusUpdated, ColumnIds.ProductStatusUpdated, System.Data.SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductStatusUpdatedBy, ColumnIds.ProductStatusUpdatedBy, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CostOfMissingLicenses, ColumnIds.Risk, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ShareLicense, ColumnIds.SharedLicense, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.SpecialInstallation, ColumnIds.SpecialInstallation, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.TotalLicensesPerCore, ColumnIds.TotalLicensesPerCore, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.TotalLicensesPerDevice, ColumnIds.TotalLicensesPerDevice, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.TotalLicensesPerUser, ColumnIds.TotalLicensesPerUser, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Licenses, ColumnIds.TotalLicenses, System.Data.SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.UnlimitedFloating, ColumnIds.UnlimitedFloating, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.WillBeRetired, ColumnIds.WillBeRetired, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Certified, ColumnIds.Certified, System.Data.SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Language, ColumnIds.Language, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ValidProduct, ColumnIds.Valid, System.Data.SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Version, ColumnIds.Version, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Edition, ColumnIds.Edition, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            //not visible in data and columns
            AddDataColumn("ProductId", true);
            AddDataColumn(nameof(ColumnIds.Certified), false);
            
            //custom property columns (referred as CPC.CustProperty)
            AddCustomColumns("ProductCust", PrefixProduct);
        }

        /// <summary>
        /// Default sort shows the highest product ids first. ProductId is a column of the result,
        /// so the sort works on the outer select.
        /// </summary>
        public override string DefaultSortExpression() => "ProductId DESC";

        #region SELECT
        /// <summary>
        /// Select callback for this grid. It reads the owning SoftwareGrid's filters through _grid,
        /// builds the SQL in FormatQuery, binds the parameters, and puts the temp table setup in
        /// front when the query is wrapped.
        /// </summary>
        public class SoftwareSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Used by InitialSelect, which has no callback model.
            /// </summary>
            public SoftwareSelectResponse(SoftwareGrid grid, ControllerContext ctx)
                : base(grid, ctx) { }
            /// <summary>
            /// Used when a callback model is available, from GetSelCallRes and HandleCallbackAsync.
            /// </summary>
            public SoftwareSelectResponse(CallbackModel model, SoftwareGrid grid, ControllerContext ctx)
                : base(model, grid, ctx) { }

            /// <summary>
            /// Builds the product summary query. The innermost union produces rows with the same
            /// seventeen columns from several sources: current installations; license totals and
            /// stock; device licenses with no covered installation on the assigned node; user
            /// licenses with no covered installation on any computer whose parent is the assigned
            /// node; shared and special installations; and software profile errors. Grouping by
            /// ProductId sums the counts and takes the maximum of the flags. Product details are
            /// then joined, and Balance, the stock columns and Warning are derived.
            /// </summary>
            protected override void FormatQuery()
            {
                // Each flag is computed once and reused, so a filter adds its join or condition to
                // every branch that has a slot for it. In the installation branch, a row counts as
                // unlicensed when no covering license, trial or transfer is found, and it also
                // sets Error unless the product type id is 2.
                bool useCostCenterFilter = UseCostCenterFilter();
                // Organization filtering takes two routes. Installation, shared and profile
                // branches join the #org temp table on the node. License branches instead join
                // tblProperty and tblKind on the license's OrganizationNodeId, with kind code 48
                // and @organizationId.
                bool useOrganizationFilter = UseOrganizationFilter();
                // The node limit adds a NodeId < @overNodeId test, written with "and" or "where"
                // to fit the branch it lands in. The license-total branch that reads tblLicHist
                // without its items gets no such test.
                bool useOverLicenseFilter = UseOverLicenseFilter();
                // When searching, an extra branch adds every product with IsSearch 1 and zero
                // counts. The name filter from LikeFilterWoDiacritics applies to all joined rows,
                // so only matching products remain. The outer where keeps rows with installations,
                // device licenses or user licenses, and it also keeps search matches that have
                // none of these.
                var searchedText = ((SoftwareGrid)_grid).SearchedText;
                // A search of whitespace only behaves like no search: no extra branch, no name
                // filter, and no IsSearch test.
                bool isSearching = !string.IsNullOrWhiteSpace(searchedText);
                
                // The text is built by an inner string.Format that fills placeholders {0} to {58}.
                // The outer string.Format runs again on the finished SQL with no arguments, so any
                // brace reaching the generated text, including the search filter, must be doubled.
                _query = string.Format(string.Format(@"
SELECT * FROM (select 
    *, 
    case when Balance<0 then - Balance*nPrice else null end Risk
from
    (
select
        case 
        when sums.Error=1 then '{0}'
        when prop.bPropertyValue=1 and p.ProductStateId in (1) then '{1}'
        when p.ProductStateId in (5, 6) then '{2}'
        else ''
    end Warning,
    case 
        when p.lintProductCategoryId = 1 then cast(1 as bit)
        else cast(0 as bit)
    end OperatingSystem,
    sums.ProductId,
    p.FullName Product,
    c.txtName Publisher,
    sums.InstCnt Installations,
    sums.LicPcAllCnt TotalLicensesPerDevice,
    case when sums.MultiPc=0 then sums.LicPcStockCnt else 999999 end StockPerDevice,
    cast(sums.InstNotLicCnt as int) InstWihoutLicenses,
    sums.WastedLicCnt LicWithoutReason,
    sums.LicTransCnt SharedLicense,
    sums.LicTrialCnt SpecialInstallation,
    sums.LicUsrAllCnt TotalLicensesPerUser,
    sums.StockCoreCnt as StockPerCore,
    sums.TotalCoreCnt as TotalLicensesPerCore,
    sums.TotalCoreCnt + sums.LicPcAllCnt + sums.LicUsrAllCnt TotalLicenses,
    case when sums.MultiUsr=0 then sums.LicUsrStockCnt else 999999 end StockPerUser,
    case when sums.MultiFloat=1 then 0 else sums.LicPcStockCnt+sums.LicUsrStockCnt+sums.StockCoreCnt+sums.WastedLicCnt-sums.InstNotLicCnt end Balance,
    cast(case when sums.MultiFloat=1 then 1 else 0 end as bit) UnlimitedFloating,
    sums.IsSearch,
    dlt.txtText ProductType,
    p.txtDescription ProductDescription,
    p.nPrice,
    case when pp.lintProductPackId is null and pp2.lintProductId is not null then 1 else 0 end InPack,
    p.lintProductTypeId,
    p.lintProductCategoryId,
    p.bolValid Valid,
    p.SamTypeId,
    st.Name Audit,
    p.ProductStateId,
	ps.ProductState ProductStatus,
    p.SupportedVersion ApprovedVersion,
    p.txtVersion Version,
    p.txtEdition Edition,
    p.ProductRejectedFrom WillBeRetired,
    p.ProductStateModifiedPersonId,
    prsn.sPerson ProductStatusUpdatedBy,
    p.ProductStateModifiedDate ProductStatusUpdated,
    p.AlternateApprovedProduct ApprovedSoftware,
    case when p.txtCertifiedBy = '__ALC__' then CAST(1 as bit) else CAST(0 as bit) end as Certified,
    lang.txtText as [Language]
    {3}	
from (
    select 
        ProductId,
        sum(Inst) InstCnt,
        sum(LicPcAll) LicPcAllCnt,
        sum(LicPcStock) LicPcStockCnt,
        sum(InstNotLic) InstNotLicCnt,
        sum(WastedLic) WastedLicCnt,
        max(MultiFloat) MultiFloat,
        max(MultiPc) MultiPc,
        max(Error) Error,
        sum(LicTrans) LicTransCnt,
        sum(LicTrial) LicTrialCnt,
        sum(LicUsrAll) LicUsrAllCnt,
        sum(LicUsrStock) LicUsrStockCnt,
        sum(TotalCoreCnt) TotalCoreCnt,
        sum(StockCoreCnt) StockCoreCnt,
        max(MultiUsr) MultiUsr,
        max(IsSearch) IsSearch
    from (
            --instalace, chyba bez licence
            select
                ipc.lintProductId ProductId,
                1 Inst,
                0 LicPcAll,
                0 LicPcStock,
                case when isnull(coalesce(lpc.ProductId,it.lintProductId,lt.lintProductId),0)=0 then 1 else 0 end InstNotLic,
                0 WastedLic,
                case when p.lintProductTypeId!=2 and isnull(coalesce(lpc.ProductId,it.lintProductId,lt.lintProductId),0)=0 then 1 else 0 end Error,
                0 MultiFloat,
                0 MultiPc,
                0 LicTrans,
                0 LicTrial,
                0 LicUsrAll,
                0 LicUsrStock,
                0 TotalCoreCnt,
                0 StockCoreCnt,
                0 MultiUsr,
                0 IsSearch
            from tblInstHist ipc
                join tblProduct p on p.intProductId=ipc.lintProductId
                join tblNode n on n.intNodeId=ipc.lintComputerNodeId
                join tblClass cl on cl.intClassId=n.lintClassId and cl.bComputer=1
                {4}
                {5}
                left join vInstTrial it on it.lintComputerNodeId=ipc.lintComputerNodeId and it.lintProductId=ipc.lintProductId
                left join vLicTrans lt on lt.NodeId=ipc.lintComputerNodeId and lt.lintProductId=ipc.lintProductId
                left join (
                    select
                        lcpp.ComputerId,
                        lcpp.ProductId
                    from vLicProductCoveredOnComputer lcpp
                    group by lcpp.ComputerId,lcpp.ProductId
                ) lpc on lpc.ComputerId=ipc.lintComputerNodeId and lpc.ProductId=ipc.lintProductId
            where ipc.Uninstalled is null
                and n.IsRemoved = 0 and n.IsDiscarded = 0
            {6}
            union all
            
            --licence Total a Stock DEV i USR
            select 
                t.lintProductId,
                0 Inst,
                sum(t.TotalDevCnt) TotalDevCnt,
                sum(t.TotalDevCnt)-sum(t.AssDevCnt) StockDevCnt,
                0 InstNotLic,
                0 WastedLic,
                0 Error,
                max(MultiFloat) MultiFloat,
                max(MultiDev) MultiPc,
                0 LicTrans,
                0 LicTrial,
                sum(t.TotalUsrCnt) LicUsrAll,
                sum(t.TotalUsrCnt)-sum(t.AssUsrCnt) LicUsrStock,
                sum(t.TotalCoreCnt) TotalCoreCnt,
                sum(t.TotalCoreCnt)-sum(t.AssCoreCnt) StockCoreCnt,
                max(MultiUsr) MultiUsr,
                0 IsSearch
            from (
                select
                    lh.lintProductId,
                    case when lh.LicTypeId={7} then 1 else 0 end bolMulti,
                    case when lh.LicKindId not in ({8},{9}) then lh.LicenseCount-isnull(lhi.AllItmCnt,0) else 0 end TotalDevCnt,
                    case when lh.LicKindId={10} then lh.LicenseCount-isnull(lhi.AllItmCnt,0) else 0 end TotalUsrCnt,
                    case when lh.LicKindId={11} then lh.LicenseCount-isnull(lhi.AllItmCnt,0) else 0 end TotalCoreCnt,
                    0 AssDevCnt,
                    0 AssUsrCnt,
                    0 AssCoreCnt,
                    case when lh.LicTypeId IN ({12},{13}) then 1 else 0 end MultiFloat,
                    case when lh.LicKindId not in ({14},{15}) and lh.LicTypeId={16} then 1 else 0 end MultiDev,
                    case when lh.LicKindId={17} and lh.LicTypeId={18} then 1 else 0 end MultiUsr
                from tblLicHist lh
                {19}
                    --vsechny polozky opdocitat (pripocitaji se v dalsim unionu)
                    left join (
                        select
                            lhi.lintLicHistId,
                            sum(LicensesCount) AllItmCnt
                        from tblLicHistItem lhi 
    
                        group by lhi.lintLicHistId
                    ) lhi on lhi.lintLicHistId=lh.intLicHistId
                    --zrusene licence
                
                where lh.IsValid=1
                {20}
                union all 

                --polozky licence pro NS=NULL nebo NS
                select
                    lh.lintProductId,
                    case when lh.LicTypeId={21} then 1 else 0 end bolMulti,
                    case when lh.LicKindId not in ({22},{23}) then count(*) else 0 end TotalDevCnt,
                    case when lh.LicKindId={24} then count(*) else 0 end TotalUsrCnt,
                    case when lh.LicKindId={25} then sum(LicensesCount) else 0 end TotalCoreCnt,
                    case when lh.LicKindId not in ({26},{27}) then count(lhi.NodeId) else 0 end AssDevCnt,
                    case when lh.LicKindId={28} then count(lhi.NodeId) else 0 end AssUsrCnt,
                    case when lh.LicKindId={29} then sum(lhi.LicensesCount) else 0 end AssCoreCnt,
                    case when lh.LicTypeId IN ({30},{31}) then 1 else 0 end MultiFloat,
                    case when lh.LicKindId not in ({32},{33}) and lh.LicTypeId={34} then 1 else 0 end MultiDev,
                    case when lh.LicKindId={35} and lh.LicTypeId={36} then 1 else 0 end MultiUsr
                from tblLicHistItem lhi
                    join tblLicHist lh on lh.intLicHistId=lhi.lintLicHistId
                    {37}
                where lh.IsValid=1
                {38}
                {39}
                group by lh.lintProductId, lh.LicKindId, lh.LicTypeId
            ) t
            group by t.lintProductId
        
            union all
            
            --wasted DEV
            select
            t.ProdId,
            0 Inst,
            0 LicAll,
            0 LicStock,
            0 InstNotLic,
            sum(lhi.LicensesCount),
            1 Error,
            0 MultiFloat,
            0 MultiPc,
            0 LicTrans,
            0 LicTrial,
            0 LicUsrAll,
            0 LicUsrStock,
            0 TotalCoreCnt,
            0 StockCoreCnt,
            0 MultiUsr,
            0 IsSearch
            from (
                select
                    lh.lintProductId ProdId,
                    lhi.intLicHistItemId
                from tblLicHist lh
                      {40}
                    join tblLicHistItem lhi on lhi.lintLicHistId = lh.intLicHistId and lhi.NodeId is not null
                    join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
                    left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
                    left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=lhi.NodeId and ih.Uninstalled is null
                        and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
                where lh.IsValid=1
                    and lh.LicKindId!={41}
                    and lh.LicTypeId != {42}
                    and lh.NoProductInstallation != 1
                    {43}
                    {44}
                group by lh.lintProductId, lhi.intLicHistItemId
                having max(ih.intInstHistId) is null
            ) t
            join tblLicHistItem lhi on lhi.intLicHistItemId=t.intLicHistItemId
            group by t.ProdId
            
            union all

            --wasted USR
            select
                lh.lintProductId,
                0 Inst,
                0 LicPcAll,
                0 LicPcStock,
                0 InstNotLic,
                1 WastedLic,
                1 Error,
                0 MultiFloat,
                0 MultiPc,
                0 LicShared,
                0 LicSpec,
                0 LicUsrAll,
                0 LicUsrStock, 		
                0 TotalCoreCnt,
                0 StockCoreCnt,		
                0 MultiUsr,
                0 IsSearch
            from tblLicHist lh
                  {45}
                join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId and lhi.NodeId is not null
                join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
                left join (
                    select
                        np.lintParentNodeId,
                        pc.intNodeId
                    from tblNodeParent np
                        join tblNode pc on pc.intNodeId=np.lintNodeId
                        join tblClass c on c.intClassId=pc.lintClassId and c.bComputer=1
                ) pcs on pcs.lintParentNodeId=lhi.NodeId
                left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=pcs.intNodeId and pih.Uninstalled is null    --instalace baliku				
                left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=pcs.intNodeId and ih.Uninstalled is null
                    and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
            where lh.LicKindId={46}
                and lh.NoProductInstallation!=1
                and lh.IsValid=1
                {47}
                {48}
            group by lh.intLicHistId, lh.lintProductId,lhi.intLicHistItemId,lh.lintProductId,lhi.NodeId
            having count(ih.intInstHistId)=0
            
            union all
            
            --specinst a sdilena
            select
                ltt.lintProductId,
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                ltt.LicTrans,
                ltt.LicTrial,
                0,
                0,
                0,
                0,
                0,
                0 IsSearch
            from (
                    select lintProductId, NodeId, 1 LicTrans, 0 LicTrial from tblLicTrans
                    union
                    select lintProductId, lintComputerNodeId, 0, 1 from tblInstTrial
                ) ltt
                join vSwInst_ProductComputer ipc on ipc.lintComputerNodeId=ltt.NodeId and ipc.lintProductId=ltt.lintProductId
                {49}
                {50}
                {51}

            union all
            
            --chyby z profilu
            select 
                swp.liProductId ProductId, 
                0 Inst,
                0 LicAll,
                0 LicStock,
                0 instNotLic,
                0 WastedLic,
                1 Error,
                0 MultiFloat,
                0 MultiPc,
                0 LicTrans,
                0 LicTrial,
                0 LicUsrAll,
                0 LicUsrStock,
                0 TotalCoreCnt,
                0 StockCoreCnt,
                0 MultiUsr,
                0 IsSearch
            from (
                    
                    select 
                        pr.liProductId,
                        n.intNodeId
                    from tblNode n 
                        join vSwProfileProduct_Node pr on pr.liNodeId=n.intNodeId
                        left join vSwInst_ProductComputer ipc on ipc.lintComputerNodeId=n.intNodeId and ipc.lintProductId=pr.liProductId
                    where pr.liSwPresenceId=2
                        and ipc.lintProductId is null
                        and n.IsRemoved = 0 and n.IsDiscarded = 0
                            
                    union all
                        
                    
                    select 
                        pr.liProductId,
                        n.intNodeId
                    from tblNode n 
                        join vSwProfileProduct_Node pr on pr.liNodeId=n.intNodeId
                        left join vSwInst_ProductComputer ipc on ipc.lintComputerNodeId=n.intNodeId and ipc.lintProductId=pr.liProductId
                    where pr.liSwPresenceId=3							
                        and ipc.lintProductId is not null
                        and n.IsRemoved = 0 and n.IsDiscarded = 0

                    union all

                    
                    select
                        ipc.lintProductId,
                        n.intNodeId
                    from vSwInst_ProductComputer ipc 
                        join tblNode n on n.intNodeId=ipc.lintComputerNodeId
                        left join vSwProfileProduct_Node pr on pr.liNodeId=n.intNodeId and ipc.lintProductId=pr.liProductId
                    where n.bSwAllAllowed=0 and n.liSwProfileId is not null
                        and pr.liProductId is null
                        and n.IsRemoved = 0 and n.IsDiscarded = 0
                ) swp
                {52}
                {53}
                {54}
                {55}
        ) vsum
    group by vsum.ProductId
    ) sums
    join tProperty prop on prop.sProperty=N'NonClasProdStateWarn'
    join tblProduct p on p.intProductId=sums.ProductId
    left join tblDict lang on lang.lintNameLangId = p.lintLangId
    join SamType st on st.id=p.SamTypeId
    join tblDict dlt on dlt.lintProductTypeId=p.lintProductTypeId
    join ProductState ps on ps.id=p.ProductStateId
    left join tPerson prsn on prsn.iPersonId=p.ProductStateModifiedPersonId
    left join tblCompany c on c.intCompanyId=p.lintProducerCompanyId
    left join (select lintProductPackId from tblProductPack group by lintProductPackId) pp on pp.lintProductPackId=sums.ProductId
    left join (select lintProductId from tblProductPack group by lintProductId) pp2 on pp2.lintProductId=sums.ProductId
    {56}
    {57}
) v
where (v.Installations>0 or v.TotalLicensesPerDevice>0 or v.TotalLicensesPerUser>0 {58})
) AS ADOLISTCTRL 
",
                    Localization.Warning, //cislo 0 tpd- problem v licenci, nema instalace
                    Localization.Warning, //cislo 1 - prop + stav produktu = pod vedenim, vyzaduje zmenu
                    Localization.Warning, //cislo 2 - nepotvrzeno, vyzaduje zmenu
                    SelectCustomColumns(),
                    useCostCenterFilter ? "join #dep dep on dep.NodeId=ipc.lintComputerNodeId" : "",
                    useOrganizationFilter ? "join #org org on org.NodeId=ipc.lintComputerNodeId" : "",
                    useOverLicenseFilter ? "and ipc.lintComputerNodeId < @overNodeId" : "",
                    2,
                    2,
                    5,
                    2,
                    5,
                    2,
                    3,
                    2,
                    5,
                    2,
                    2,
                    2,
                    useOrganizationFilter ? string.Format(@"join tblProperty po on po.lintNodeId=lh.OrganizationNodeId
                    join tblKind ko on ko.intKindId=po.lintKindId and ko.intKindCode={0} and po.lintNodeId=@organizationId", 48) : "",
                    useCostCenterFilter ? "and lh.txtDepartment=@costCenter" : "",
                    2,
                    2,
                    5,
                    2,
                    5,
                    2,
                    5,
                    2,
                    5,
                    2,
                    3,
                    2,
                    5,
                    2,
                    2,
                    2,
                    useOrganizationFilter ? string.Format(@"join tblProperty po on po.lintNodeId=lh.OrganizationNodeId
                                                    join tblKind ko on ko.intKindId=po.lintKindId and ko.intKindCode={0} and po.lintNodeId=@organizationId", 48) : "",
                    useCostCenterFilter ? "and lhi.txtDepartment=@costCenter" : "",
                    useOverLicenseFilter ? "and lhi.NodeId < @overNodeId" : "",
                    useOrganizationFilter ? string.Format(@"join tblProperty po on po.lintNodeId=lh.OrganizationNodeId
                                                    join tblKind ko on ko.intKindId=po.lintKindId and ko.intKindCode={0} and po.lintNodeId=@organizationId", 48) : "",
                    2,
                    4,
                    useCostCenterFilter ? "and lhi.txtDepartment=@costCenter" : "",
                    useOverLicenseFilter ? "and lhi.NodeId < @overNodeId" : "",
                    useOrganizationFilter ? string.Format(@"join tblProperty po on po.lintNodeId=lh.OrganizationNodeId
                                                 join tblKind ko on ko.intKindId=po.lintKindId and ko.intKindCode={0} and po.lintNodeId=@organizationId", 48) : "",
                    2,
                    useCostCenterFilter ? "and lhi.txtDepartment=@costCenter" : "",
                    useOverLicenseFilter ? "and lhi.NodeId < @overNodeId" : "",
                    useCostCenterFilter ? "join #dep dep on dep.NodeId=ltt.NodeId" : "",
                    useOrganizationFilter ? "join #org org on org.NodeId=ltt.NodeId" : "",
                    useOverLicenseFilter ? "where ltt.NodeId < @overNodeId" : "",
                    useCostCenterFilter ? "join #dep dep on dep.NodeId=swp.intNodeId" : "",
                    useOrganizationFilter ? "join #org org on org.NodeId=swp.intNodeId" : "",
                    useOverLicenseFilter ? "where swp.intNodeId < @overNodeId" : "",
                    isSearching ? @"
                union all

                -- add all products if we search by product name
                select
                    p.intProductId as ProductId,
                    0 Inst,
                    0 LicPcAll,
                    0 LicPcStock,
                    0 InstNotLic,
                    0 WastedLic,
                    0 Error,
                    0 MultiFloat,
                    0 MultiPc,
                    0 LicShared,
                    0 LicSpec,
                    0 LicUsrAll,
                    0 LicUsrStock,
                    0 TotalCoreCnt,
                    0 StockCoreCnt,
                    0 MultiUsr,
                    1 IsSearch
                from tblProduct as p" : "",
                    CustomColumnsJoin(),
                    isSearching ? "where (1=1 " + Global.StringLib.LikeFilterWoDiacritics("p.FullName", searchedText).Replace("{", "{{").Replace("}", "}}") + ")" : "",
                    isSearching ? "or v.IsSearch = 1" : ""
));

                // OrganizationId is read once and bound with 0 mapped to null.
                // UseOrganizationFilter already treats 0 as no filter, so @organizationId only
                // matters when it is positive.
                int? organizationId = ((SoftwareGrid)_grid).OrganizationId;

                // All four parameters are added on every call, whether or not their filter is
                // active.
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                // The cost center is bound as given, including null. It is read both by the
                // department conditions and by the #dep setup in WrapQueryWithTempTable.
                _whereParameters.Add("costCenter", ((SoftwareGrid)_grid).CostCenter, DbType.String);
                _whereParameters.Add("organizationId", organizationId != 0 ? organizationId : null, DbType.Int32);
                // Bound even when null or zero; the query refers to @overNodeId only when
                // UseOverLicenseFilter is true.
                _whereParameters.Add("overNodeId", ((SoftwareGrid)_grid).OverNodeId, DbType.Int32);
            }

            /// <summary>
            /// Adds the ProductCust join under the alias CPC only when the active view shows a
            /// custom column with that prefix, so hidden custom columns add no join. The alias must
            /// stay CPC to match the prefix checked here.
            /// </summary>
            private string CustomColumnsJoin()
            {
                if (!((SoftwareGrid)_grid).ActiveView.IsAnyCustomColumnVisible("CPC"))
                    return "";

                return "left join ProductCust CPC on CPC.ProductId = p.intProductId";
            }

            /// <summary>
            /// True only for a positive id; null, 0 and negative values leave the organization
            /// joins and the #org table out.
            /// </summary>
            private bool UseOrganizationFilter() => ((SoftwareGrid)_grid).OrganizationId.HasValue && ((SoftwareGrid)_grid).OrganizationId.Value > 0;

            /// <summary>
            /// Returns a license condition "lh.OrganizationNodeId is null" when OrganizationId is
            /// exactly 0, and an empty string otherwise, including when it is null.
            /// </summary>
            private string GetNullOrganizationFilter()
            {
                if (!(((SoftwareGrid)_grid).OrganizationId.HasValue && ((SoftwareGrid)_grid).OrganizationId.Value == 0))
                    return "";
                return " and lh.OrganizationNodeId is null ";
            }

            /// <summary>
            /// Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a cost center of " " still
            /// turns the filter on.
            /// </summary>
            private bool UseCostCenterFilter() => !string.IsNullOrEmpty(((SoftwareGrid)_grid).CostCenter);

            /// <summary>
            /// True only for a positive OverNodeId; null or 0 means no node id limit.
            /// </summary>
            private bool UseOverLicenseFilter() => ((SoftwareGrid)_grid).OverNodeId.HasValue && ((SoftwareGrid)_grid).OverNodeId.Value > 0;

            /// <summary>
            /// The base wrapping runs first, and then the temp table script is placed in front of
            /// the whole wrapped text, so #dep and #org exist before the statement that joins them.
            /// </summary>
            protected override void WrapQuery()
            {
                base.WrapQuery();

                WrapQueryWithTempTable();
            }

            /// <summary>
            /// Gives the possible-values query the same temp table setup, in the same order after
            /// the base wrapping.
            /// </summary>
            protected override void WrapQueryForPossibleValues()
            {
                base.WrapQueryForPossibleValues();

                WrapQueryWithTempTable();
            }

            /// <summary>
            /// Prepends creation of #dep and #org, guarded by the same Use* checks that FormatQuery
            /// uses, so each temp table is created exactly when the query text joins it.
            /// </summary>
            private void WrapQueryWithTempTable()
            {
                // Each table is dropped if left over, recreated with NodeId as its primary key,
                // and filled with computer nodes only (class bComputer = 1). #dep takes nodes with
                // a property of kind code 57 whose value equals @costCenter. #org takes nodes with
                // a property of kind code 48 whose ParentNodeId equals @organizationId.
                _query = " \r\n" + //odeberme select * jinak nefunguje OPTION (RECOMPILE)
                    (UseCostCenterFilter() ? string.Format(@"
if exists (select 1 where object_id('tempdb..#dep') is not null) drop table #dep
create table #dep (NodeId int primary key) 
insert into #dep (NodeId)
select
	p.lintNodeId
from tblProperty p
	join tblKind k on k.intKindId=p.lintKindId and k.intKindCode={0}
	join tblNode n on n.intNodeId=p.lintNodeId
	join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
where p.txtValue=@costCenter
", 57) : "") +

                (UseOrganizationFilter() ? string.Format(@"
if exists (select 1 where object_id('tempdb..#org') is not null) drop table #org
create table #org (NodeId int primary key) 
insert into #org (NodeId)
select
	p.lintNodeId
from tblProperty p
	join tblKind k on k.intKindId=p.lintKindId and k.intKindCode={0}
	join tblNode n on n.intNodeId=p.lintNodeId
	join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
where p.ParentNodeId=@organizationId",
48) : "")

+ _query;
            }

        }

        #endregion

        /// <summary>
        /// Column identifiers. Code turns them into strings with nameof, so each member used as a
        /// data column must match a result alias in the query and a key in rowData; renaming one
        /// means changing the SQL alias too.
        /// </summary>
        public enum ColumnIds
        {
            /// <summary>
            /// Used only for the checkbox column, which has no SQL alias.
            /// </summary>
            cCheckBoxSelect,
            Warning,
            Product,
            TotalLicensesPerDevice,
            UnlimitedFloating,
            Installations,
            SpecialInstallation,
            SharedLicense,
            /// <summary>
            /// Found by nameof in CustomViewParameters, where negative values are coloured.
            /// </summary>
            Balance,
            ProductType,
            Publisher,
            Audit,
            Empty1,
            Empty2,
            ProductDescription,
            Risk,
            StockPerDevice,
            /// <summary>
            /// Must stay spelled exactly as the alias in the query's select list, because nameof of
            /// this member is used as the row key.
            /// </summary>
            InstWihoutLicenses,
            LicWithoutReason,
            StockPerUser,
            TotalLicensesPerUser,
            ApprovedSoftware,
            ProductStatus,
            ApprovedVersion,
            ProductStatusUpdatedBy,
            ProductStatusUpdated,
            WillBeRetired,
            Empty3,
            OperatingSystem,
            StockPerCore,
            TotalLicensesPerCore,
            TotalLicenses,
            Certified,
            Language,
            /// <summary>
            /// Read in RowClass; a false value marks the row as inactive.
            /// </summary>
            Valid,
            Version,
            Edition
        };
    }
}
