/*
 * Provides a single-select grid of software licences that can be assigned to a computer for a
 * given product. Both public constructors fix a product id and a comma-separated computer id
 * string, declare the columns and load the saved grid state. The select callback then runs
 * AssignLicenseSelectorSelectResponse, whose FormatQuery builds the SQL and its parameters from
 * those two values. The query ranks rows by cost-centre match and detected activation key into a
 * Priority column, which is the default sort. CustomViewParameters turns row data into the icon
 * and date cell values.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Mvc;
    using MimerexAPI = Mimerex.API;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

    [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager")]
    public class AssignLicenseSelectorGrid : WebGrid
    {
        /// <summary>
        /// Member names serve as column names: AddDbColumn takes them and CustomViewParameters
        /// compares dbColumn against their ToString(). Each must therefore equal a column or alias
        /// produced by FormatQuery, such as txtLicType, dteDateExpire, or LicenseCount coming
        /// through B.*.
        /// </summary>
        public enum ColumnIds
        {
            Icon, Name, txtLicType, AvailableLicenses, ActivationKey, txtInventoryNum, txtDepartment, txtInvoice, ValidFrom, dteDateExpire, LicKind, LicOrganization, UId, PrimaryProduct, LicenseCount
        }

        public const string PROFILE_NAME = "Console\\CLicAssignDlg.Lic.State";

        /// <summary>
        /// Restricts licences to those whose coverage includes this product. A value of 0 or less
        /// drops every product condition from the query and skips the activation key lookup.
        /// </summary>
        public int ProductId { get; set; }

        /// <summary>
        /// Comma-separated computer ids. FormatQuery uses them only when they contain exactly one
        /// id.
        /// </summary>
        public string ComputerIds { get; set; }


        /// <summary>
        ///  Selector grid which lists licenses with the detected product activation key at first place.
        /// </summary>
        public AssignLicenseSelectorGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            DeclareColumns();

            // A missing key or a value that does not parse as an int gives 0. For example, "abc"
            // gives 0, and the query then runs without a product filter.
            ProductId = additionalData.ContainsKey("productId") && int.TryParse(additionalData["productId"], out int productId) ? productId : 0;
            // A missing "computerIds" leaves this null. FormatQuery hands it to ToIntList and
            // treats an empty result as computer id 0.
            ComputerIds = additionalData.ContainsKey("computerIds") ? additionalData["computerIds"] : null;
            Mode = SelectMode.Single;
            QueryAll = true;

            ProfileType = GridProfileType.AM;

            LoadState();
        }

        /// <summary>
        /// Selector grid which lists licenses with the detected product activation key at first place.
        /// </summary>
        public AssignLicenseSelectorGrid(int productId, string computerIds) : base(PROFILE_NAME)
        {
            ProductId = productId;
            ComputerIds = computerIds;

            DeclareColumns();
            LoadState();
            Mode = SelectMode.Single;
            QueryAll = true;

            ProfileType = GridProfileType.AM;
        }

        /// <summary>
        /// For derived grids with their own name. Unlike the public constructors, it declares no
        /// columns, loads no state and sets neither QueryAll nor the ids, so ProductId stays 0 and
        /// ComputerIds stays null until they are set.
        /// </summary>
        protected AssignLicenseSelectorGrid(string name) : base(name)
        {
            Mode = SelectMode.Single;

            ProfileType = GridProfileType.AM;
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_ObjectSoftware_AssignLicense_StateString));
        }
        /// <summary>
        /// Copies the grid's own ProductId and ComputerIds into AdditionalParameters as strings and
        /// runs the response synchronously with Execute. A null ComputerIds is copied as null.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            AssignLicenseSelectorSelectResponse resp = new(this, ctx);
            resp.AdditionalParameters["productId"] = ProductId.ToString();
            resp.AdditionalParameters["computerIds"] = ComputerIds;
            resp.Execute();
            return resp;
        }


        /// <summary>
        /// Creates the response without executing it, unlike InitialSelect and HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AssignLicenseSelectorSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; a null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, System.Web.Mvc.ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new AssignLicenseSelectorSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Both date columns send the raw value together with a formatWithoutTime key holding
            // null to DateTimeCell.cshtml.
            if (dbColumn == ColumnIds.ValidFrom.ToString())
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }
            if (dbColumn == ColumnIds.dteDateExpire.ToString())
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }
            // The query selects Icon as null, so the icon comes from the hidden ItemId column
            // instead. A row with an ItemId (a licence item) shows ButtonControl with the
            // Assignment tooltip, and a row whose ItemId is null shows SSLCertificate with the
            // License tooltip.
            if (dbColumn == ColumnIds.Icon.ToString())
            {
                var res = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();
                var hasItem = ((int?)rowData["ItemId"]).HasValue;
                var icoName = hasItem ? "ButtonControl" : "SSLCertificate";
                var tooltip = hasItem ? Localization.Assignment : Localization.License;
                icons.Add(new Tuple<string, string, string>(icoName, "fabric-icon__primary", tooltip));
                res.Add("icons", icons);
                return res;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // Rendered through FabricIconStringCell from the icons list that CustomViewParameters
            // builds for this column.
            AddDbColumn(Localization.Icon, ColumnIds.Icon,
                SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft,
                false, false, null);

            AddDbColumn(Localization.LicenseName, ColumnIds.Name , SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.LicenseType, ColumnIds.txtLicType , SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.AvailableLicenses, ColumnIds.AvailableLicenses, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.ActivationKey, ColumnIds.ActivationKey, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.LicenseInventoryNumber, ColumnIds.txtInventoryNum, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.CostCenter, ColumnIds.txtDepartment, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.Document, ColumnIds.txtInvoice, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.QuantityUnit, ColumnIds.LicKind, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.Organization, ColumnIds.LicOrganization, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.LicenseIdInExternalSystem, ColumnIds.UId, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.PrimaryProduct, ColumnIds.PrimaryProduct, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.Quantity, ColumnIds.LicenseCount, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Both date columns go through DateTimeCell, which receives its parameters from
            // CustomViewParameters.
            AddDbColumn(Localization.ValidFrom, ColumnIds.ValidFrom, SqlDbType.DateTime,
                "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);

            AddDbColumn(Localization.ValidTo, ColumnIds.dteDateExpire, SqlDbType.DateTime,
                "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);

            // Hidden data columns. Id carries intLicHistId and ItemId carries intLicHistItemId;
            // ItemId must be present because the Icon logic reads it.
            AddDataColumn("Id", false);
            AddDataColumn("ItemId", false);
            AddDataColumn("Name", false);
            // Adds the LicHistCust custom columns; the query selects them through
            // SelectCustomColumns in placeholder {0} and joins LicHistCust under the CLICHIST
            // alias.
            AddCustomColumns("LicHistCust", PrefixLicense);
        }

        public override string DefaultSortExpression()
        {
            return "[Priority] ASC";
        }

        /// <summary>
        /// Select response whose FormatQuery reads the owning grid's ProductId and ComputerIds to
        /// build _query and bind its parameters.
        /// </summary>
        public class AssignLicenseSelectorSelectResponse : SelectCallbackResponse
        {
            public AssignLicenseSelectorSelectResponse(AssignLicenseSelectorGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }
            public AssignLicenseSelectorSelectResponse(CallbackModel model, AssignLicenseSelectorGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }


            /// <summary>
            /// In the string.Format call, {0} adds the custom column selects. {1} inserts the
            /// branch for items from vSwLic_ProductComputer whose NodeId is null, followed by UNION
            /// ALL, only when computersId &gt; 0. {2}, {5} and {6} are licence type ids, and {4} is
            /// the product coverage condition. {3} is the Unlimited2 text with quotes doubled,
            /// because it is inlined as a SQL string literal. {7} and {8} are the CLICHIST alias.
            /// </summary>
            protected override void FormatQuery()
            {
                var productId = ((AssignLicenseSelectorGrid)_grid).ProductId;

                var computerIdsStr = ((AssignLicenseSelectorGrid)_grid).ComputerIds;
                var computerIds = MimerexAPI.Utils.StringExtensions.ToIntList(computerIdsStr, ',');
                // Exactly one id is required. "12" gives 12, while "12,15" or an empty list gives
                // 0, which drops the item branch and makes the @computerId lookups use node 0.
                var computersId = computerIds.Count != 1 ? 0 : computerIds.First();

                // Item-less licences of type 2 show the Unlimited2 text as AvailableLicenses;
                // other licences show LicenseCount minus the summed LicensesCount of their items.
                // For example, 10 minus items totalling 7 shows "3". A licence is kept only if it
                // is type 2 or 3 or has more than 0 remaining. Rows with a licence organization
                // are kept only when its value equals the computer's inherited value, with null
                // treated as empty on both sides.
                _query = string.Format(@"select
	                    aux2.*, 
                        LicKind,
	                    prod.txtName PrimaryProduct,
	                    ROW_NUMBER() OVER(ORDER BY aux2.AssignPriority asc, aux2.intLicHistItemId desc) [Priority],
                        null Icon
                        {0}	
                    from (
	                    SELECT *
	                    FROM (
		                    SELECT 
			                    B.*,
			                    B.intLicHistId Id,
			                    B.intLicHistItemId ItemId,
                                B.LicenseCount [Count],
			                    B.intCount AvailableLicenses,
			                    LH2.txtLicName [Name],
			                    LH2.txtLicName,
			                    LH2.dteDate ValidFrom,
			                    LH2.dteDateExpire,
			                    LCT.LicType AS txtLicType,
			                    D.IdNumber		AS txtInvoice,
			                    LH2.lintProductId LicProductId,
			                    pklo.txtValue LicOrganization,
			                    LH2.UId
		                    FROM (
                                {1}
				                    SELECT /* licence bez položek, kde PRODUKT je produkt i nahradni produkt */
					                    LH.intLicHistId,
					                    NULL intLicHistItemId,
					                    LH.txtActivationKey ActivationKey,
					                    LH.txtInventoryNum,
					                    LH.txtDepartment,
					                    LH.LicKindId,
                                        LH.LicenseCount,
					                    CASE WHEN LH.LicTypeId = {2} THEN '{3}'
						                    ELSE cast((LH.LicenseCount - ISNULL(LHA.intActiveAssignedCount, 0)) as nvarchar)
					                    END AS intCount
				                    FROM (
						                    SELECT 
							                    lh.intLicHistId,
							                    lh.txtActivationKey,
							                    lh.txtInventoryNum,
							                    lh.txtDepartment,
							                    lh.LicenseCount,
							                    lh.LicTypeId,
							                    lh.LicKindId
						                    FROM tblLicHist lh
							                    join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
						                    WHERE {4} lh.IsValid=1
							                    and lh.LicKindId!=case when (select 1 from vPropertyKindInherited where intKindCode=5 and lintNodeId=@computerId)=1 then 0 else 2 end
							                    and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled = 1)
					                    ) AS LH
					                    LEFT JOIN 
							                    (SELECT /* pocet pridelenych polozek */
								                    lintLicHistId,
								                    SUM(LicensesCount) AS intActiveAssignedCount
							                    FROM tblLicHistItem
							                    GROUP BY lintLicHistId) AS LHA 
						                    ON LH.intLicHistId=LHA.lintLicHistId
					                    WHERE LH.LicTypeId IN ({5}, {6}) 
						                    OR (LH.LicenseCount - ISNULL(LHA.intActiveAssignedCount, 0)) > 0
			                    ) AS B
			                    INNER JOIN tblLicHist AS LH2 ON B.intLicHistId=LH2.intLicHistId
			                    LEFT JOIN vLicHist_InvoiceDocumentLast AS idl ON B.intLicHistId=idl.LicHistId
			                    LEFT JOIN tblDocument AS D ON D.id=idl.AMDocumentId
			                    LEFT JOIN LicType LCT ON LCT.id=LH2.LicTypeId
			                    LEFT JOIN vPropertyKind pklo on pklo.lintNodeId=LH2.OrganizationNodeId and pklo.intKindCode=48
			                    left join vPropertyKindInherited pkno on pkno.lintNodeId=@computerId and pkno.intKindCode=48
			                    WHERE (LH2.OrganizationNodeId is null or isnull(pklo.txtValue,'')=isnull(pkno.txtValue,''))
		                    ) AS AUX
	                    left join (
		                    select
			                    NodeId,
			                    Centre
		                    from vNodeCostCentre
	                    ) cc on cc.NodeId=@computerId
	                    cross apply (
		                    select 
			                    case isnull(AUX.txtDepartment,'')
				                    when cc.Centre then 1 
				                    when '' then 2
				                    else 5
			                    end + 
			                    case when isnull(AUX.ActivationKey,'')=@detAKkey 
				                    then 0 
				                    else 2 
			                    end AssignPriority
	                    ) prio
	                    outer apply (select top 1 1 Pack from tblProductPack where lintProductPackId=AUX.LicProductId) pp
                    ) aux2
                    left join LicHistCust {7} on {8}.LicHistId = aux2.intLicHistId
                    left join LicKind lk on lk.id=aux2.LicKindId
                    left join tblProduct prod on prod.intProductId = aux2.LicProductId
",
SelectCustomColumns(),
computersId > 0 ? @"
				                    SELECT  /* nepřiřazené položky, kde PRODUKT je produkt i nahradni produkt */
					                    vSwLic_ProductComputer.intLicHistId,
					                    vSwLic_ProductComputer.intLicHistItemId,
					                    vSwLic_ProductComputer.ActivationKey,
					                    vSwLic_ProductComputer.txtInventoryNum,
					                    vSwLic_ProductComputer.txtDepartment,
					                    LicKindId,
					                    tLH.LicenseCount,
					                    cast(lhi.LicensesCount as nvarchar) AS intCount
				                    FROM 
					                    vSwLic_ProductComputer
					                    LEFT JOIN tblLicHist tLH ON vSwLic_ProductComputer.intLicHistId = tLH.intLicHistId
					                    LEFT JOIN tblLicHistItem lhi ON vSwLic_ProductComputer.intLicHistItemId=lhi.intLicHistItemId
				                    WHERE " + (productId > 0 ? "vSwLic_ProductComputer.lintProductId=@productId AND " : "") + @" vSwLic_ProductComputer.NodeId IS NULL
				                    UNION ALL
                                    " : "",
2,
(Localization.Unlimited2 ?? "").Replace("'", "''"),
productId > 0 ? @"lpc.ProductId=@productId and " : "",
2,
3,
"CLICHIST",
"CLICHIST");

                // @productId appears in the query only when productId > 0, so it is bound only
                // then. @computerId is used unconditionally and is always bound, 0 included.
                if (productId > 0)
                {
                    _whereParameters.Add("productId", ((AssignLicenseSelectorGrid)_grid).ProductId, DbType.Int32);
                }
                _whereParameters.Add("computerId", computersId, DbType.Int32);

                // The detected key is looked up only when there is both a product and a single
                // computer. Otherwise @detAKkey stays null, which never compares equal in SQL, so
                // every row gets the key score of 2.
                string detAKkey = null;
                if (productId > 0 && computersId > 0)
                {
                    IProductService productService = new ProductService();
                    detAKkey = productService.GetDetectedActivationKey(productId, computersId);
                }
                _whereParameters.Add("detAKkey", detAKkey, DbType.String);
            }
        }
    }
}
