/*
 * Defines a product search grid. Each space-separated search term must appear in the product's
 * full name, ignoring case. Every constructor stores the search text and declares the columns.
 * InitialSelect and HandleCallbackAsync then build a ProductsListSelectResponse, whose FormatQuery
 * reads that text back from the grid to build parameterized SQL. An empty search returns no rows.
 * Otherwise at most 500 matching products come back, with producer and type. CustomViewParameters
 * turns each row's bolValid flag into the icon data for the icon column.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Text;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ProductsList : WebGrid
    {
        public const string PROFILE_NAME = "Asset\\ProductsList";
        /// <summary>
        /// The check runs after trimming and after turning '*' into spaces, so "ab*" is cut to
        /// "ab", has length 2, and finds nothing.
        /// </summary>
        private const int minimalSearchLength = 3;
        public string SearchedValue { get; private set; }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {

            UrlHelper url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "sIcon")
            {
                Dictionary<string, object> ret = new Dictionary<string, object>();

                List<Tuple<string, string, string>> data = new List<Tuple<string, string, string>>();
                // The cast needs bolValid in every row; the data column declared in DeclareColumns
                // supplies it.
                if ((bool)rowData["bolValid"])
                {
                    data.Add(new Tuple<string, string, string>("ServerProcesses", "fabric-icon__yellow", Localization.ValidProduct));
                }
                else
                {
                    data.Add(new Tuple<string, string, string>("ServerProcesses", "fabric-icon__grey", Localization.InvalidProduct));
                }

                // The icon cell shows only the coloured icon, with the validity text as its
                // tooltip data rather than as visible text.
                ret.Add("showText", false);
                ret.Add("icons", data);
                return ret;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Metoda provede inicialni nalezeni radku gridu.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {

            ProductsListSelectResponse res = new ProductsListSelectResponse(this, ctx);
            // This is the same key the dictionary constructor reads, so later callbacks can
            // rebuild the grid with the same search.
            res.AdditionalParameters["searchedValue"] = SearchedValue.ToString();
            res.Execute();

            return res;
        }

        /// <summary>
        /// Metoda vraci odpovedni tridu pro dany model
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ProductsListSelectResponse(model, this, ctx);
        }

        public override bool EmptyInitialSelect() { return true; }

        /// <summary>
        /// Metoda definuje sloupce.
        /// </summary>
        public override void DeclareColumns()
        {
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft;
            // This column's cell view gets its parameters from CustomViewParameters, not from the
            // query's empty sIcon value.
            AddDbColumn<ColumnIds>(Localization.Icon, ColumnIds.sIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", flags);
            AddDbColumn<ColumnIds>(Localization.coProduct, ColumnIds.FullName, SqlDbType.NVarChar, null, flags);
            AddDbColumn<ColumnIds>(Localization.coProducer, ColumnIds.producer, SqlDbType.NVarChar, null, flags);
            AddDbColumn<ColumnIds>(Localization.coProductType, ColumnIds.type, SqlDbType.NVarChar, null, flags);

            AddDataColumn("intProductId", true);
            AddDataColumn("bolValid", false);
        }

        public override string DefaultSortExpression()
        {
            // FullName must match the alias in the select query for this sort to apply.
            return "FullName ASC";
        }

        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            // Only "select" callbacks are handled; any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new ProductsListSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public class ProductsListSelectResponse : SelectCallbackResponse
        {

            public ProductsListSelectResponse(ProductsList grid, ControllerContext ctx) : base((WebGrid)grid, ctx) { }
            public ProductsListSelectResponse(CallbackModel model, ProductsList grid, ControllerContext ctx) : base(model, (WebGrid)grid, ctx) { }

            protected override void FormatQuery()
            {
                // The empty search still returns every expected column, so the grid gets zero rows
                // with its normal layout.
                if (string.IsNullOrEmpty(((ProductsList)this._grid).SearchedValue))
                {
                    this._query = @"select top 0 '' sIcon, '' intProductId, '' FullName, '' bolValid, '' producer, '' type";
                    return;
                }

                // The WHERE text comes from BuildLikeQuery, which also registers the @searchN
                // parameters. Search terms are never joined into the SQL directly.
                this._query = $@"select top 500 '' sIcon, intProductId, FullName, tblProduct.bolValid, tblCompany.txtName producer, tblDict.txtText type
                                FROM tblProduct
                                JOIN tblProductType ON tblProduct.lintProductTypeId = intProductTypeId
                                JOIN tblDict ON tblDict.lintProductTypeId = intProductTypeId
                                LEFT JOIN tblCompany ON intCompanyId = lintProducerCompanyId
                                WHERE " + this.BuildLikeQuery();
            }

            private string BuildLikeQuery()
            {
                string search = ((ProductsList)this._grid).SearchedValue?.Trim();
                // This condition is always false. It is returned when the search is null or too
                // short, so the query runs but matches nothing.
                string result = "0=1";
                if (search == null)
                    return result;

                // Lowercasing here matches LOWER(FullName) in the condition. Each '*' becomes a
                // separator instead of a wildcard.
                search = search.Replace('*', ' ').Trim().ToLower();

                if (search.Length < ProductsList.minimalSearchLength)
                    return result;

                // Double spaces give empty parts. An empty part becomes "%%", which matches any
                // non-null name.
                string[] parts = search.Split(' ');
                if (parts.Length == 0)
                    return result;

                StringBuilder like = new StringBuilder("");
                int i = 0;
                // For "hp laser" this builds "LOWER(FullName) LIKE @search0 AND LOWER(FullName)
                // LIKE @search1", with parameter values "%hp%" and "%laser%".
                foreach (var item in parts)
                {
                    string paramName = "@search" + i;
                    like.Append($"LOWER(FullName) LIKE {paramName}");
                    _whereParameters.Add(paramName, $"%{item}%", DbType.String);
                    i++;
                    // " AND " goes between terms only, never after the last one.
                    if (i != parts.Length)
                        like.Append(" AND ");
                }

                return like.ToString();
            }
        }

        /// <summary>
        /// When the dictionary has no "searchedValue" key, the search is empty and the initial grid
        /// shows no rows.
        /// </summary>
        public ProductsList(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            ShowViews = false;
            SearchedValue = additionalData.ContainsKey("searchedValue") ? additionalData["searchedValue"].ToString() : "";
            Mode = SelectMode.Multi;

            this.QueryAll = true;

            DeclareColumns();
            NoNextLoad = true;
        }

        public ProductsList(string searchedValue) : base(PROFILE_NAME)
        {
            ShowViews = false;
            SearchedValue = searchedValue;
            Mode = SelectMode.Multi;

            this.QueryAll = true;

            DeclareColumns();
            NoNextLoad = true;
        }

        public ProductsList() : base(PROFILE_NAME)
        {
            ShowViews = false;
            SearchedValue = "";
            Mode = SelectMode.Multi;

            this.QueryAll = true;

            DeclareColumns();
            NoNextLoad = true;
        }

        public override void LoadDefaultState()
        {
            // The default layout comes from a localized resource string, not from a profile.
            LoadState(GetStateString(Resources.Localization.Admin_ProductsList_StateString), null);
        }
        /// <summary>
        /// These names match the column aliases in the select query.
        /// </summary>
        private enum ColumnIds
        {
            sIcon,
            FullName,
            producer,
            type
        }
    }
}
