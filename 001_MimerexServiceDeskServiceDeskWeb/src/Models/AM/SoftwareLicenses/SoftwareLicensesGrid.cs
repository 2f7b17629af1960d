/*
 * Drives the asset-management grid that lists software license records, optionally narrowed to one
 * product or one node. SoftwareLicensesGrid declares the displayed database columns and the hidden
 * data columns, then loads view state. The nested SoftwareLicensesSelectResponse builds the SQL
 * behind those columns by assembling optional rights, product, object and custom-column fragments
 * around a fixed select. InitialSelect sends ObjectId and ProductId to the client as extra
 * parameters, and the dictionary constructor reads the same keys back. Per row, RowClass and
 * CustomViewParameters turn returned values such as IsLicenseValid, DocumentId and the 999999
 * count marker into CSS classes, links and display text.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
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
    public class SoftwareLicensesGrid : WebGrid
    {
        public const string PROFILE_NAME = "SoftwareLicenses";

        /// <summary>
        /// A non-zero value adds a filter to the query. ObjectId keeps licenses that have an item
        /// on that node. ProductId keeps licenses of that product or licenses with a downgrade row
        /// for it. Null and 0 both mean no filter.
        /// </summary>
        public int? ObjectId { get; set; }
        public int? ProductId { get; set; }

        /// <summary>
        /// The ids are stored before DeclareColumns runs, and LoadState runs last, so the column
        /// set already exists when state is loaded.
        /// </summary>
        public SoftwareLicensesGrid(int? objectId = null, int? productId = null) : base(PROFILE_NAME)
        {
            ProfileType = GridProfileType.AM;

            AllowHighlight = true;
            AllowClickToUrl = true;

            ObjectId = objectId;
            ProductId = productId;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Rebuilds the grid from string parameters such as those InitialSelect sends. It chains to
        /// the default path, so columns are declared and state is loaded with both ids null before
        /// the ids are set here. A missing key or an unparsable value leaves that id null; this
        /// includes the empty string that a null id becomes. "12" becomes 12.
        /// </summary>
        public SoftwareLicensesGrid(Dictionary<string, string> additionalData) : this()
        {
            int objectId;
            if (additionalData.ContainsKey("objectId") && int.TryParse(additionalData["objectId"], out objectId))
            {
                ObjectId = objectId;
            }

            int productId;
            if (additionalData.ContainsKey("productId") && int.TryParse(additionalData["productId"], out productId))
            {
                ProductId = productId;
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Loads the default view from the localized Asset_SoftwareLicenses_StateString, passed
        /// through WebGrid.GetStateString.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(WebGrid.GetStateString(Localization.Asset_SoftwareLicenses_StateString), null);
        }

        /// <summary>
        /// Builds and runs the first select synchronously. Both ids travel as strings. A null int?
        /// gives an empty string through ToString, and the dictionary constructor's TryParse
        /// rejects that, so an absent filter stays absent on later requests.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new SoftwareLicensesSelectResponse(this, ctx)
            {
                AdditionalParameters =
                {
                    ["objectId"] = this.ObjectId.ToString(),
                    ["productId"] = this.ProductId.ToString()
                }
            };
            response.Execute();

            return response;
        }

        /// <summary>
        /// Creates the select response without executing it, unlike InitialSelect and
        /// HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SoftwareLicensesSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled. A null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new SoftwareLicensesSelectResponse(model, this, ctx);
                // The response is executed before it is returned, so the caller receives it
                // already filled.
                await ((SoftwareLicensesSelectResponse) resp).ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Each member name doubles as a column alias and rowData key through ToString, and matches
        /// an alias in FormatQuery's select list, ProductLanguague included. Renaming a member
        /// means changing the SQL alias too. The 27 unvalued members are numbered 0 to 26 in order.
        /// </summary>
        public enum ColumnIds
        {
            ProductName,
            ProductLanguague,
            LicenseType,
            ValidFrom,
            ValidTo,
            Person,
            Document,
            Vendor,
            ActivationKey,
            InventoryNumber,
            Note,
            ValidLicenseCount,
            LicenseName,
            AssignedCount,
            ProductType,
            CostCenter,
            UpgradeTo,
            LicenseModel,
            CertificateNumber,
            CreatedDate,
            AvailableLicenseCount,
            Publisher,
            AutoAssign,
            Organization,
            LicenseIdInExternalSystem,
            RecordType,
            NoProductInstallation,

            /// <summary>
            /// Kept apart from the 0 to 26 range; this checkbox column has no alias in the query.
            /// </summary>
            cCheckBoxSelect = 100
        }

        /// <summary>
        /// rowData["IsLicenseValid"] must hold a boxed bool for the cast to succeed. Invalid
        /// licenses get "grid-ticket-closed " with a trailing space; valid ones get an empty
        /// string.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string rowClass = "";

            if (!(bool)rowData["IsLicenseValid"])
            {
                rowClass += "grid-ticket-closed ";
            }

            return rowClass;
        }

        /// <summary>
        /// Supplies view data for the cells whose templates need it: icons for RecordType, link
        /// data for Document and CertificateNumber, and text for the two count columns. Any other
        /// column, and a link column lacking text or id, falls through to the base implementation.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == ColumnIds.RecordType.ToString())
            {
                var parameters = new Dictionary<string, object>();

                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();

                // RecordType holds one of the three localized labels that FormatQuery writes into
                // its CASE expression, so comparing against the same Localization values
                // identifies it. Any other text leaves the icon list empty. Active gets empty
                // first and second items, while the other two states add the HourGlass and Cancel
                // names with their classes.
                var recordType = rowData[ColumnIds.RecordType.ToString()].ToString();

                if (recordType == Localization.Active)
                    icons.Add(new Tuple<string, string, string>("", "", Localization.Active));

                if (recordType == Localization.ActiveInFuture)
                    icons.Add(new Tuple<string, string, string>("HourGlass", "fabric-icon__yellow", Localization.ActiveInFuture));

                if (recordType == Localization.Archived)
                    icons.Add(new Tuple<string, string, string>("Cancel", "disabled-color", Localization.Archived));

                parameters.Add("icons", icons);

                return parameters;
            }

            if (dbColumn == ColumnIds.Document.ToString())
            {
                var text = (string)rowData[ColumnIds.Document.ToString()];
                // A link is built only when the row has both text and a DocumentId. DocumentId is
                // cast to int, so when present it must be a boxed int. The link targets the
                // AMDocument Index action and opens in a new tab.
                if (!string.IsNullOrEmpty(text) && rowData["DocumentId"] != null)
                {
                    var urlHelper = new UrlHelper(ctx.RequestContext);
                    var url = urlHelper.DefaultAction("Index", "AMDocument", new { id = (int)rowData["DocumentId"] });

                    return new Dictionary<string, object>
                    {
                        { "text", text },
                        { "url", url },
                        { "openNewTab", true },
                        { "showLink", true },
                        { "hiddenLink", false },
                    };
                }
            }
			
			// The query returns 999999 exactly when LicTypeId is 2, and only that value is shown
			// as Localization.Unlimited2. Any other value, such as 25, is shown as digits.
			if (dbColumn == ColumnIds.ValidLicenseCount.ToString())
            {
                var resultData = new Dictionary<string, object>();
                // The value is parsed from its string form, so it must print as an integer.
                var validLicenseCount = int.Parse(rowData[ColumnIds.ValidLicenseCount.ToString()].ToString());
                resultData.Add("customText", validLicenseCount == 999999 ? Localization.Unlimited2 : validLicenseCount.ToString());
                resultData.Add("maxImagesCount", 0);

                return resultData;
            }
            if (dbColumn == ColumnIds.AvailableLicenseCount.ToString())
            {
                var resultData = new Dictionary<string, object>();
                // The same 999999 rule applies here. Otherwise the query subtracts assigned items
                // from LicenseCount, reading a negative count as 0, with no floor. For example, 10
                // licenses with 4 assigned shows 6, and 5 licenses with 7 assigned shows -2.
                // Invalid licenses show 0.
                var availableLicenseCount = int.Parse(rowData[ColumnIds.AvailableLicenseCount.ToString()].ToString());
                resultData.Add("customText", availableLicenseCount == 999999 ? Localization.Unlimited2 : availableLicenseCount.ToString());
                resultData.Add("maxImagesCount", 0);

                return resultData;
            }

            // Mirrors the Document branch, but takes its id from CertificateNumberId; the link
            // also points to AMDocument Index.
            if (dbColumn == ColumnIds.CertificateNumber.ToString())
            {
                var text = (string)rowData[ColumnIds.CertificateNumber.ToString()];
                if (!string.IsNullOrEmpty(text) && rowData["CertificateNumberId"] != null)
                {
                    var urlHelper = new UrlHelper(ctx.RequestContext);
                    var url = urlHelper.DefaultAction("Index", "AMDocument", new { id = (int)rowData["CertificateNumberId"] });

                    return new Dictionary<string, object>
                    {
                        { "text", text },
                        { "url", url },
                        { "openNewTab", true },
                        { "showLink", true },
                        { "hiddenLink", false },
                    };
                }
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The checkbox column comes first. The three FabricIconStringCell columns and the two
        /// LinkCell columns are exactly the ones CustomViewParameters handles, so any new templated
        /// column needs a matching branch there.
        /// </summary>
        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(
                ColumnIds.cCheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter |
                ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter |
                ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn<ColumnIds>(Localization.ActivationKey, ColumnIds.ActivationKey, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.AssetNumber, ColumnIds.InventoryNumber, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicensesAssigned, ColumnIds.AssignedCount, SqlDbType.Int, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.AutomaticAssignment, ColumnIds.AutoAssign, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.WithoutInstallableApplications, ColumnIds.NoProductInstallation, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.AvailableLicenses, ColumnIds.AvailableLicenseCount, SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CertificateNumber, ColumnIds.CertificateNumber, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CostCenter, ColumnIds.CostCenter, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Created, ColumnIds.CreatedDate, SqlDbType.Date, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Document, ColumnIds.Document, SqlDbType.NVarChar,  "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicenseIdInExternalSystem, ColumnIds.LicenseIdInExternalSystem, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicenseType, ColumnIds.LicenseType, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.QuantityUnit, ColumnIds.LicenseModel, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LicenseName, ColumnIds.LicenseName, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Notes, ColumnIds.Note, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Organization, ColumnIds.Organization, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CreatedbyPerson, ColumnIds.Person, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductLanguage, ColumnIds.ProductLanguague, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Product, ColumnIds.ProductName, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ProductType, ColumnIds.ProductType, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.coProducer, ColumnIds.Publisher, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.UpgradeTo, ColumnIds.UpgradeTo, SqlDbType.Date, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.ValidFrom, ColumnIds.ValidFrom, SqlDbType.Date, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.Quantity, ColumnIds.ValidLicenseCount, SqlDbType.Int, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ValidTo, ColumnIds.ValidTo, SqlDbType.Date, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.Vendor, ColumnIds.Vendor, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.RecordType, ColumnIds.RecordType, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Data columns carry query values that the row logic reads. IsLicenseValid feeds
            // RowClass, DocumentId and CertificateNumberId feed the link cells, and CanModify
            // comes from ModifyRights. Each name must match an alias in the query.
            AddDataColumn("SoftwareLicenseId", true);
            AddDataColumn("IsLicenseValid");
            AddDataColumn("DocumentId");
            AddDataColumn("CertificateNumberId");
            AddDataColumn("CanModify");
            AddDataColumn(ColumnIds.ValidFrom.ToString()); // needed for highliting

            // Custom columns come from LicHistCust. CustomColumnsJoin joins that table as CLICHIST
            // only when the active view shows such a column.
            AddCustomColumns("LicHistCust", PrefixLicense, "", "");
        }

        /// <summary>
        /// Lists the newest licenses first, using the CreatedDate alias from the select list.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "CreatedDate DESC";
        }

        /// <summary>
        /// Builds and runs the SQL for this grid. It reads its filters from _grid, which both
        /// constructors type as SoftwareLicensesGrid, so the casts below hold.
        /// </summary>
        public class SoftwareLicensesSelectResponse : SelectCallbackResponse
        {
            public SoftwareLicensesSelectResponse(SoftwareLicensesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public SoftwareLicensesSelectResponse(CallbackModel model, SoftwareLicensesGrid grid,
                ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Composes one SELECT from fixed text plus fragments chosen per call, then registers
            /// the parameters those fragments use. ModifyRights and RightsJoin both depend on
            /// IsAMAdmin because the non-admin CanModify expression reads LRM, which only
            /// RightsJoin joins. ProductCondition and ObjectCondition each supply a join before
            /// WHERE and an AND clause after it, so each pair must be emitted together.
            /// </summary>
            protected override void FormatQuery()
            {
                // Localized labels are written into the SQL as literals for RecordType and
                // Organization, which is why CustomViewParameters can match the returned text
                // against them. RecordType is Active when IsValid is 1. Otherwise it is
                // ActiveInFuture when ValidFrom is later than now, and Archived in every other
                // case. DISTINCT collapses the repeated rows that the LicDowngrade and
                // tblLicHistItem joins can add, since none of their columns are selected.
                // AssignedCount sums LicensesCount over items that have a NodeId.
                _query = string.Format($@"
                    SELECT distinct
	LH.intLicHistId         AS SoftwareLicenseId,
	LH.txtLicName           AS LicenseName,
	LH.dteDate              AS ValidFrom,
	LH.AutoAssign           AS AutoAssign,
	LH.CreatedDate          AS CreatedDate,
	LH.dteDateExpire        AS ValidTo,
	LH.dteUpgradeTo         AS UpgradeTo,
	LH.txtActivationKey     AS ActivationKey,
	LH.txtInventoryNum	    AS InventoryNumber,
	LH.txtDepartment	    AS CostCenter,
    LH.UId                  AS LicenseIdInExternalSystem,
    LH.IsValid                AS IsLicenseValid,
	LH.txtMemo		    AS Note,
    LH.NoProductInstallation NoProductInstallation,
	lk.LicKind              AS LicenseModel,
	LTP.LicType             AS LicenseType,
    CASE WHEN LH.IsValid = 1 THEN '{Localization.Active}' ELSE CASE WHEN LH.dteDate > GetDate() THEN '{Localization.ActiveInFuture}' ELSE '{Localization.Archived}' END END  AS RecordType,
	P.intProductId,
	P.txtProductName		AS ProductName,
	P.txtProductType		AS ProductType,	
	P.txtCompanyName		AS Publisher,
	P.txtProductCategory	AS ProductCategory,
	P.txtLang               AS ProductLanguague,
	U.sPerson               AS Person,
	D.IdNumber				AS Document,
    D.id    				AS DocumentId,
	D.txtResellerCompany	AS Vendor,
	D.txtLink				AS txtLink,
	C.IdNumber				AS CertificateNumber,
    C.CertificateNumberId   AS CertificateNumberId,
	P.bolValid              AS Valid,
	CASE
		WHEN LH.LicTypeId={2} THEN 999999
		WHEN LH.IsValid=0 THEN 0
		ELSE ISNULL(CASE WHEN LH.LicenseCount<0 THEN 0
			ELSE LH.LicenseCount
			END
		,0)
		- ISNULL(LA.intAssignedCount, 0)
	END	as AvailableLicenseCount,
	LA.intAssignedCount AS AssignedCount,
    CASE 
        WHEN LH.LicTypeId={2} THEN 999999
        WHEN LH.LicenseCount<0 THEN 0 ELSE
		CASE WHEN LH.IsValid=0 THEN 0 ELSE
			LH.LicenseCount
		END
	END ValidLicenseCount,
    {ModifyRights()}
	ISNULL(licOrg.txtValue, '{Localization.Unassigned}') as Organization
    {SelectCustomColumns()}	
FROM
	tblLicHist AS LH
	join LicKind lk on lk.id=LH.LicKindId
    {RightsJoin()}
	INNER JOIN ( 
SELECT
	P_P.*,
	P_PT.txtProductType,	
	P_C.txtName					AS txtCompanyName,
	P_PC.txtProductCategory,
	P_L.txtLang,
	st.Name SamType,
	ps.ProductState ProductState,
	p.sPerson ModifiedPerson
FROM vProduct AS P_P
	join SamType st on st.id=P_P.SamTypeId
	join ProductState ps on ps.id=P_P.ProductStateId
	left join tPerson p on p.iPersonId=P_P.ProductStateModifiedPersonId
	INNER JOIN (SELECT intProductTypeId,txtProductType FROM vProductType) AS P_PT ON P_PT.intProductTypeId=P_P.lintProductTypeId
	LEFT JOIN tblCompany AS P_C ON P_C.intCompanyId=P_P.lintProducerCompanyId
	LEFT JOIN (SELECT intProductCategoryId,txtProductCategory FROM vProductCategory) AS P_PC ON P_PC.intProductCategoryId=P_P.lintProductCategoryId
	LEFT JOIN (SELECT intNameLangId,txtLang FROM vLang) AS P_L ON P_L.intNameLangId=P_P.lintLangId
) AS P ON LH.lintProductId=P.intProductId	
	LEFT JOIN 
		(SELECT
			lintLicHistId,
			SUM(LicensesCount) AS intAssignedCount
		FROM tblLicHistItem 
		WHERE NodeId IS NOT NULL
		GROUP BY lintLicHistId
		) AS LA ON LH.intLicHistId=LA.lintLicHistId
	LEFT JOIN tPerson AS U ON LH.CreatedPersonId=U.iPersonId
	LEFT JOIN vLicHist_InvoiceDocumentLast AS idl ON LH.intLicHistId=idl.LicHistId
	LEFT JOIN vDocument AS D ON idl.AMDocumentId=D.id
	LEFT JOIN (SELECT LicHistId,IdNumber, id as CertificateNumberId FROM LicHistDocument AS lhd
		INNER JOIN tblDocument AS d ON d.id=lhd.AMDocumentId and lintDocumentKindId=4
	) AS C ON C.LicHistId=LH.intLicHistId
    {CustomColumnsJoin()}
	LEFT JOIN LicType AS LTP ON LTP.id = LH.LicTypeId
	left join ProductCust CPC on CPC.ProductId=LH.lintProductId
	left join vPropertyKind licOrg on licOrg.lintNodeId = LH.OrganizationNodeId and licOrg.intKindCode = 48
    {ProductCondition(true)}
    {ObjectCondition(true)}
	WHERE InvalidatedDate is null {ProductCondition(false)} {ObjectCondition(false)}");
                
                // All three parameters are added on every call, even when the fragments that
                // reference @personId, @productId or @objectId were left out.
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("productId", ((SoftwareLicensesGrid)_grid).ProductId, DbType.Int32);
                _whereParameters.Add("objectId", ((SoftwareLicensesGrid)_grid).ObjectId, DbType.Int32);
                
            }

            /// <summary>
            /// This is an inner JOIN. While a CLICHIST custom column is visible, only licenses that
            /// have a LicHistCust row are listed; otherwise nothing is joined.
            /// </summary>
            private string CustomColumnsJoin()
            {
                if (!((SoftwareLicensesGrid)_grid).ActiveView.IsAnyCustomColumnVisible("CLICHIST"))
                    return "";

                return "JOIN LicHistCust AS CLICHIST on CLICHIST.LicHistId = LH.intLicHistId";
            }

            /// <summary>
            /// Emits a select-list item ending in a comma, because it sits just before
            /// Organization. Admins get CanModify 1 on every row. Others get 1 only where the LEFT
            /// JOIN to vLicRight_Modify from RightsJoin found a row.
            /// </summary>
            private string ModifyRights()
            {
                if (!PersonPrincipal.CurrentPerson.IsAMAdmin())
                    return "CAST((CASE WHEN LRM.PersonId IS NULL THEN 0 ELSE 1 END) AS BIT) AS CanModify,";

                return "cast(1 as bit) CanModify,";
            }

            /// <summary>
            /// For non-admins, the INNER JOIN to vLicRight_Read keeps only licenses whose
            /// organization node the current person can read. ISNULL(...,0) on both sides lets a
            /// license with no organization match a right row whose NodeId is also null. Admins get
            /// no join and see every license.
            /// </summary>
            private string RightsJoin()
            {
                if (!PersonPrincipal.CurrentPerson.IsAMAdmin())
                    return $@"INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRR.PersonId = @personId
                                                                          LEFT JOIN vLicRight_Modify LRM ON ISNULL(LRM.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRM.PersonId = @personId";

                return "";
            }

            private string ProductCondition(bool joinPart)
            {
                if (!((SoftwareLicensesGrid)_grid).ProductId.HasValue || ((SoftwareLicensesGrid)_grid).ProductId.Value == 0)
                    return string.Empty;

                if (joinPart)
                    return "left join LicDowngrade LD on LH.intLicHistId = LD.LicHistId";

                return @"AND (LH.lintProductId = @productId or LD.ProductId = @productId)";
            }

            private string ObjectCondition(bool joinPart)
            {
                if (!((SoftwareLicensesGrid)_grid).ObjectId.HasValue || ((SoftwareLicensesGrid)_grid).ObjectId.Value == 0)
                    return string.Empty;

                if (joinPart)
                    return "LEFT JOIN tblLicHistItem LHI on LH.intLicHistId = LHI.lintLicHistId ";

                return @"AND LHI.NodeId = @objectId";
            }
        }
    }
}
