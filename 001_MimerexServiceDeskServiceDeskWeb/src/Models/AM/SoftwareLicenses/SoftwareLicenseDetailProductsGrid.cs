/*
 * Lists the products attached to one software license: the license history row's own product,
 * labelled as primary, plus its downgrade products, labelled as secondary. The constructor stores
 * the license id, declares the columns and loads the saved grid state. The initial select,
 * GetSelCallRes and "select" callbacks each build the nested select response, whose query reads
 * that id from the grid. CustomViewParameters compares each row's RecordType text with the same
 * localized label that the query writes, so only primary rows get a star icon.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseDetailProductsGrid : WebGrid
    {
        public const string PROFILE_NAME = @"Console\SoftwareLicense_Detail_Products";

        /// <summary>
        /// CustomViewParameters compares column names with these enum names, and the names match
        /// the column aliases in the query, so renaming a member here means changing the SQL alias
        /// and that comparison too.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect, RecordType, ProductName, Description, ProductType, CompanyName, Valid, Version, Edition
        }

        public int SoftwareLicenseId { get; set; }

        /// <summary>
        /// The license id is assigned before DeclareColumns and LoadState, so it is already set
        /// when those run.
        /// </summary>
        public SoftwareLicenseDetailProductsGrid(int softwareLicenseId) : base(PROFILE_NAME)
        {
            SoftwareLicenseId = softwareLicenseId;

            AllowHighlight = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Reads the "softwareLicenseId" key that InitialSelect writes; a missing key throws
        /// KeyNotFoundException and a non-integer value throws FormatException.
        /// </summary>
        public SoftwareLicenseDetailProductsGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["softwareLicenseId"])) { }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_SoftwareLicenseProductsGrid_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new SoftwareLicenseDetailProductsGridSelectResponse(this, ctx);

            // Stored as text under the same key the dictionary constructor parses back into an
            // int.
            response.AdditionalParameters["softwareLicenseId"] = SoftwareLicenseId.ToString();
            response.Execute();

            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SoftwareLicenseDetailProductsGridSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model yields null, and so does any callback name other than "select", since
            // resp stays null.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new SoftwareLicenseDetailProductsGridSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            if (dbColumn == ColumnIds.RecordType.ToString())
            {
                Dictionary<string, object> view_params = new Dictionary<string, object>();
                List<Tuple<string, string, string>> iccons = new List<Tuple<string, string, string>>();

                // The query returns the localized PrimaryProduct text as RecordType for the
                // license history row, so for example a row whose RecordType is the secondary
                // label gets an empty icon list.
                if (((string)rowData["RecordType"]) == Localization.PrimaryProduct)
                {
                    iccons.Add(new Tuple<string, string, string>("FavoriteStarFill", "fabric-icon__primary", Localization.PrimaryProduct));
                }

                // The cell view gets showText set to false along with the icon list, which may be
                // empty.
                view_params.Add("showText", false);
                view_params.Add("icons", iccons);
                return view_params;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // RecordType is drawn by the Fabric icon cell view, which receives the parameters
            // built in CustomViewParameters.
            AddDbColumn(Localization.RecordType, ColumnIds.RecordType, SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Product, ColumnIds.ProductName, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Notes, ColumnIds.Description, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.ProductType, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.coProducer, ColumnIds.CompanyName, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Valid, ColumnIds.Valid, SqlDbType.Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Version, ColumnIds.Version, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Edition, ColumnIds.Edition, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // ProductId and PrimaryProduct are selected by the query but get no visible header,
            // unlike the columns above.
            AddDataColumn("ProductId");
            AddDataColumn("PrimaryProduct", false);
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override string DefaultSortExpression()
        {
            // Uses the ProductName alias from the query, not the tblProduct column FullName.
            return "ProductName";
        }

        public class SoftwareLicenseDetailProductsGridSelectResponse : SelectCallbackResponse
        {
            public SoftwareLicenseDetailProductsGridSelectResponse(SoftwareLicenseDetailProductsGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public SoftwareLicenseDetailProductsGridSelectResponse(CallbackModel model, SoftwareLicenseDetailProductsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // The UNION merges the license's own product with its downgrade products, and the
                // differing RecordType and PrimaryProduct values keep a product listed once per
                // role. The inner join to vProductType drops rows whose product has no matching
                // type, including ids with no tblProduct row, because lintProductTypeId is then
                // null. The left join to tblCompany keeps products that have no producer.
                _query = @"
    select 
        P.RecordType, 
        tP.intProductId ProductId, 
        tP.FullName ProductName, 
        P.[Desc] [Description], 
        tP.bolValid Valid,
        P_PT.txtProductType ProductType, 
        P_C.txtName CompanyName,
        P.PrimaryProduct,
        tP.txtVersion Version,
        tP.txtEdition Edition
	from (
		select distinct lintProductId ProductId, @primaryProductText as RecordType, 1 as PrimaryProduct, ProductNotes as [Desc] from tblLicHist where intLicHistId = @softwareLicenseId
	        union 
		select distinct ProductId, @secondaryProductText as RecordType,  0 as PrimaryProduct, [Desc] from LicDowngrade where LicHistId = @softwareLicenseId
    ) P
		left join tblProduct tP on tP.intProductId = P.ProductId
		INNER JOIN
        (SELECT intProductTypeId,
                txtProductType
         FROM vProductType) AS P_PT ON P_PT.intProductTypeId=tP.lintProductTypeId
		LEFT JOIN tblCompany AS P_C ON P_C.intCompanyId=tP.lintProducerCompanyId";

                // The license id filters both halves of the UNION; the two localized labels are
                // passed in so the query can return them as RecordType, which CustomViewParameters
                // then matches against.
                _whereParameters.Add("softwareLicenseId", ((SoftwareLicenseDetailProductsGrid)_grid).SoftwareLicenseId, dbType: DbType.Int32);
                _whereParameters.Add("primaryProductText", Localization.PrimaryProduct, dbType: DbType.String);
                _whereParameters.Add("secondaryProductText", Localization.SecondaryProduct, dbType: DbType.String);
            }
        }
    }
}
