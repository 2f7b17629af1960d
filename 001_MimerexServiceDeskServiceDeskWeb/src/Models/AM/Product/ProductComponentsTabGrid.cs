/*
 * Lists the products that are valid components of one product pack. Rows come from products joined
 * to tblProductPack, keeping only those where the pack id equals ProductId and bolValid is 1. Each
 * constructor sets the highlight and click-to-URL flags, declares the columns and then loads saved
 * state under PROFILE_NAME. Selection goes through the nested
 * ProductDetailObjectsTabSelectResponse, which builds the SQL and binds the grid's ProductId as
 * @productId, so ProductId must be set before a select runs. InitialSelect executes the query
 * synchronously, HandleCallbackAsync executes it asynchronously, and GetSelCallRes only builds the
 * response.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;

using Mimerex.API.Utils;
using System.Collections.Generic;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class ProductComponentsTabGrid : WebGrid
    {
        /// <summary>
        /// Grid profile name that every constructor hands to the WebGrid base, alongside
        /// GridProfileType.AM.
        /// </summary>
        public const string PROFILE_NAME = "Console\\Product_Detail_Components";

        public int ProductId { get; set; }

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public ProductComponentsTabGrid(int productId) : base(PROFILE_NAME)
        {
            this.ProfileType = GridProfileType.AM;
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;
            this.ProductId = productId;

            DeclareColumns();

            LoadState();
        }

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public ProductComponentsTabGrid() : base(PROFILE_NAME)
        {
            this.ProfileType = GridProfileType.AM;
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;

            DeclareColumns();

            LoadState();
        }
        /// <summary>
        /// Runs the parameterless constructor first, so columns and state exist before ProductId is
        /// read from the "productId" entry. A missing or non-numeric value leaves ProductId at 0:
        /// "42" gives 42, while "abc" gives 0.
        /// </summary>
        public ProductComponentsTabGrid(Dictionary<string, string> additionalData) : this()
        {
            if (additionalData.ContainsKey("productId") && int.TryParse(additionalData["productId"], out int id))
                ProductId = id;
        }

        public override bool EmptyInitialSelect() => true;
              

        /// <summary>
        /// Loads the default layout from the localized Asset_ProductComponents_StateString resource
        /// through GetStateString.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_ProductComponents_StateString));
        }

        /// <summary>
        /// Builds the select response, copies ProductId as a string into AdditionalParameters under
        /// "productId", and runs it synchronously before returning it.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            ProductDetailObjectsTabSelectResponse resp = new ProductDetailObjectsTabSelectResponse(this, ctx);
            resp.AdditionalParameters["productId"] = ProductId.ToString();
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Returns the response without executing it, leaving execution to the caller.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ProductDetailObjectsTabSelectResponse(model, this, ctx);
        }
        #region async
        /// <summary>
        /// Handles only the "select" callback and runs its query asynchronously. A null model or
        /// any other callback name yields null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new ProductDetailObjectsTabSelectResponse(model, this, ctx);
                await ((ProductDetailObjectsTabSelectResponse)resp).ExecuteAsync();
            }
            return resp;
        }
        #endregion

        /// <summary>
        /// Metóda pre deklaráciu stĺpcov.
        /// </summary>
        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, gccfNoFilter | gccfAlignCenter | gccfPermanentCheckbox);
            AddDbColumn<ColumnIds>(Localization.Product, ColumnIds.txtProductName, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Language, ColumnIds.Language, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Type, ColumnIds.ProductType, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.coProducer, ColumnIds.CompanyName, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.CertifiedBy, ColumnIds.txtCertifiedBy, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Audit, ColumnIds.bolValid, SqlDbType.Bit, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.AlternativeApprovedSoftware, ColumnIds.AlternateApprovedProduct, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ProductStatus, ColumnIds.ProductState, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ApprovedVersion, ColumnIds.SupportedVersion, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ProductStatusUpdatedBy, ColumnIds.ModifiedPerson, SqlDbType.NVarChar, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ProductStatusUpdated, ColumnIds.ProductStateModifiedDate, SqlDbType.DateTime, null, gccfSortable | gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.WillBeRetired, ColumnIds.ProductRejectedFrom, SqlDbType.DateTime, null, gccfSortable | gccfAlignLeft, false, false);
            AddDataColumn("intProductId", true);
        }

        /// <summary>
        /// Sorts rows by intProductId with the highest first, so ids 3, 9 and 5 show as 9, 5, 3.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "intProductId DESC";
        }
              
        /// <summary>
        /// Every member except cCheckBoxSelect names a result column. ProductType, CompanyName,
        /// Language, ProductState and ModifiedPerson are aliases defined in FormatQuery, and the
        /// rest are expected from P_P.*.
        /// </summary>
        public enum ColumnIds
        {
            txtProductName,
            Language,
            ProductType,
            CompanyName,
            txtCertifiedBy,
            bolValid,
            AlternateApprovedProduct,
            ProductState,
            SupportedVersion,
            ModifiedPerson,
            ProductStateModifiedDate,
            ProductRejectedFrom,
            cCheckBoxSelect
        }

        /// <summary>
        /// Select response shared by InitialSelect, GetSelCallRes and HandleCallbackAsync; both of
        /// its constructors pass straight to the base.
        /// </summary>
        public class ProductDetailObjectsTabSelectResponse : SelectCallbackResponse
        {
            public ProductDetailObjectsTabSelectResponse(ProductComponentsTabGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public ProductDetailObjectsTabSelectResponse(CallbackModel model, ProductComponentsTabGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// The inner joins to SamType, ProductState and vProductType drop any product without a
            /// matching row. Company, language and modifying person are left joins, which give
            /// nulls when absent. The outer join to tblProductPack keeps only products with a valid
            /// pack row for the requested pack. The format string has no placeholders, and the id
            /// is supplied as a parameter, not as text.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = string.Format(@"SELECT 
	P.*
FROM 
	(SELECT
		P_P.*,
		P_PT.txtProductType ProductType,	
		P_C.txtName CompanyName,
		P_L.txtLang [Language],
		ps.ProductState ProductState,
		tP.sPerson ModifiedPerson
	FROM vProduct AS P_P
		join SamType st on st.id=P_P.SamTypeId
		join ProductState ps on ps.id=P_P.ProductStateId
		INNER JOIN (SELECT intProductTypeId,txtProductType FROM vProductType) AS P_PT ON P_PT.intProductTypeId=P_P.lintProductTypeId
		LEFT JOIN tblCompany AS P_C ON P_C.intCompanyId=P_P.lintProducerCompanyId
		LEFT JOIN (SELECT intNameLangId,txtLang FROM vLang) AS P_L ON P_L.intNameLangId=P_P.lintLangId
		left join tPerson tP on tP.iPersonId = P_P.ProductStateModifiedPersonId
) AS P
	INNER JOIN tblProductPack AS PP ON PP.lintProductId=P.intProductId
WHERE PP.bolValid=1
	AND PP.lintProductPackId=@productId");

                // Casts the base grid back to ProductComponentsTabGrid to read ProductId. The name
                // "productId" must match @productId in the query.
                _whereParameters.Add(
                "productId",
                ((ProductComponentsTabGrid)_grid).ProductId,
                DbType.Int32);
            }
        }
    }    
}
