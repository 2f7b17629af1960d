/*
 * Lists the software items of one computer node in a grid: which columns it shows, how some cells
 * are drawn, and the SQL that fills them. A grid takes its object id from a constructor argument
 * or a dictionary, declares its columns and then loads its layout. Data requests go through
 * ObjectSoftwareSelectResponse, whose FormatQuery builds one query and binds the grid's ObjectId
 * as @objectId. InitialSelect also returns that id in AdditionalParameters under the key the
 * dictionary constructor reads. CustomViewParameters turns row fields such as bError,
 * intInstHistId and intLicHistId into icons and links for the cell views chosen in DeclareColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    /// <summary>
    /// All three constructors run the same steps in the same order: enable highlighting, set
    /// ObjectId when one is given, set ProfileType to AM, declare the columns, then call LoadState.
    /// A new constructor can follow that sequence, with DeclareColumns called before LoadState as
    /// in the existing ones.
    /// </summary>
    public class ObjectSoftwareGrid : WebGrid
    {
        /// <summary>
        /// Column identifiers. CustomViewParameters compares dbColumn with
        /// ColumnIds.RecordKind.ToString() and reads rowData under that same name, so renaming a
        /// member breaks its match with the query alias. The Empty members are not declared as
        /// columns in DeclareColumns.
        /// </summary>
        public enum ColumnIds
        {
            RecordKind,
            txtProductName,
            txtLang,
            txtCompanyName,
            Empty,
            txtProductType,
            dteInstalled,
            sInstalledPerson,
            txtDetProductId,
            txtDetInstallDate,
            Empty12,
            txtDetProductName,
            txtDetProductVersion,
            txtDetLanguage,
            txtMemo,
            dteInstallDetected,
            txtDetRecognizedBy,
            bolLicAssigned,
            txtLicSerialNumber,
            txtLicInventoryNumber,
            SamType,
            bolLicFromPack,
            bolAuthorized,
            txtDetCDKey,
            Empty6,
            Empty7,
            Empty2,
            Empty3,
            txtCertificateNo,
            Empty5,
            Empty4,
            sProfileStatus,
            sLicenseStatus,
            sErrorMsg,
            sLicenceNote,
            sLicType,
            sLicName,
            ProductState,
            SupportedVersion,
            ProductModifiedPerson,
            ProductStateModifiedDate,
            ProductRejectedFrom,
            Empty8,
            bolOS,
            LicensesCount,
            cCheckBoxSelect
        }

        /// <summary>
        /// Profile key that all three constructors pass to the base constructor.
        /// </summary>
        public const string PROFILE_NAME = "Console\\CSwInstView.State";

        public int ObjectId { get; set; }

        public ObjectSoftwareGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ProfileType = GridProfileType.AM;

            DeclareColumns();
            LoadState();
        }

        public ObjectSoftwareGrid(int objectId) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ObjectId = objectId;
            ProfileType = GridProfileType.AM;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Sets ObjectId only when the "ObjectId" key exists. Int32.Parse throws FormatException on
        /// non-numeric text and ArgumentNullException on a null value, so the entry has to be a
        /// plain integer string like the one InitialSelect writes.
        /// </summary>
        public ObjectSoftwareGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            if (additionalData.ContainsKey("ObjectId"))
            {
                ObjectId = Int32.Parse(additionalData["ObjectId"]);
            }
            ProfileType = GridProfileType.AM;

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Loads the layout held in the localized resource Asset_ObjectSoftwareGrid_StateString
        /// after converting it with WebGrid.GetStateString. The second argument is passed as null.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(WebGrid.GetStateString(Localization.Asset_ObjectSoftwareGrid_StateString), null);
        }

        /// <summary>
        /// Runs the first select synchronously through Execute and then stores ObjectId as text
        /// under "ObjectId" in AdditionalParameters. That is the same key the dictionary
        /// constructor reads.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new ObjectSoftwareSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["ObjectId"] = ObjectId.ToString();
            return resp;
        }

        /// <summary>
        /// Builds the select response from the callback model but does not execute it, unlike
        /// InitialSelect and HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ObjectSoftwareSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Handles only the "select" callback, which builds a response from the model and awaits
        /// ExecuteAsync. A null model, or any other callback name, returns null.
        /// </summary>
        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new ObjectSoftwareSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Supplies view data for three columns and passes every other column to the base class.
        /// The two icon columns return "showText" set to true and an "icons" list of tuples holding
        /// an icon name, a style class and the text, for FabricIconStringCell.cshtml. sLicName
        /// returns link data for LinkCell.cshtml.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "sErrorMsg")
            {
                var res = new Dictionary<string, object>();
                List<Tuple<string, string, string>> iconList = new List<Tuple<string, string, string>>();

                // The query computes bError as 1 or 0. When it is 1, the row gets a red Important
                // icon carrying the sErrorMsg text. Otherwise a tuple of three nulls is added, so
                // the icon list always has exactly one entry.
                if (rowData["bError"].ToString() == "1")
                {
                    iconList.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", rowData["sErrorMsg"].ToString() ));
                }
                else
                {
                    iconList.Add(new Tuple<string, string, string>(null, null, null));
                }
                res.Add("showText", true);
                res.Add("icons", iconList);

                return res;
            }
            else if(dbColumn == ColumnIds.RecordKind.ToString())
            {
                var res = new Dictionary<string, object>();
                List<Tuple<string, string, string>> iconList = new List<Tuple<string, string, string>>();

                // The installation history id is checked before the license history id, so a row
                // with both gets the Installation icon. In all three branches the text shown is
                // the RecordKind value computed by the query.
                if(rowData["intInstHistId"] != null)
                {
                    iconList.Add(new Tuple<string, string, string>("Installation", string.Empty, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }
                else if(rowData["intLicHistId"] != null)
                {
                    iconList.Add(new Tuple<string, string, string>("SSLCertificate", string.Empty, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }
                else
                {
                    iconList.Add(new Tuple<string, string, string>(null, null, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }

                res.Add("showText", true);
                res.Add("icons", iconList);

                return res;
            }
            else if(dbColumn == "sLicName")
            {
                // Links to the Index action of SoftwareLicense and passes the row's intLicHistId,
                // one of the data columns declared in DeclareColumns, as the route id. openNewTab
                // and hiddenLink are flags for LinkCell.cshtml.
                var urlHelper = new UrlHelper(ctx.RequestContext);
                return new Dictionary<string, object>()
                {
                    { "text", (string)rowData["sLicName"] },
                    { "url", urlHelper.DefaultAction("Index", "SoftwareLicense", new { id = (int?)rowData["intLicHistId"] }) },
                    { "openNewTab", true },
                    { "hiddenLink", true }
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Declares columns in display order. A permanent, non-filterable, centred checkbox comes
        /// first, followed by sortable, left-aligned database columns typed with SqlDbType.
        /// RecordKind and sErrorMsg use FabricIconStringCell and sLicName uses LinkCell; the view
        /// data for these three comes from CustomViewParameters.
        /// </summary>
        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.RecordType, ColumnIds.RecordKind, SqlDbType.NVarChar, @"~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ErrorMessage, ColumnIds.sErrorMsg, SqlDbType.NVarChar, @"~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.Product, ColumnIds.txtProductName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.coLang, ColumnIds.txtLang, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.coProducer, ColumnIds.txtCompanyName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.coProductType, ColumnIds.txtProductType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductFoundDate, ColumnIds.dteInstallDetected, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.Installed, ColumnIds.dteInstalled, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.InstalledBy, ColumnIds.sInstalledPerson, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            // The query returns null for SamType, and also for ProductState, bolLicAssigned,
            // bolLicFromPack, bolAuthorized and sProfileStatus, on rows whose product category is
            // 5.
            AddDbColumn(Localization.Audit, ColumnIds.SamType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ApprovedInstallation, ColumnIds.bolAuthorized, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.LicenseAssigned, ColumnIds.bolLicAssigned, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.NumberOfAssignedLicenses, ColumnIds.LicensesCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.LicenseFromBundle, ColumnIds.bolLicFromPack, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ActivationKeyLicense, ColumnIds.txtLicSerialNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.LicenseInventoryNumber, ColumnIds.txtLicInventoryNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.Notes, ColumnIds.txtMemo, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductId, ColumnIds.txtDetProductId, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ActivationKeyDetected, ColumnIds.txtDetCDKey, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.DateInstalledDetected, ColumnIds.txtDetInstallDate, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductName, ColumnIds.txtDetProductName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            // For product category 1 the query appends the node's registry releaseid in
            // parentheses when one exists, so version V with releaseid R shows as "V (R)".
            AddDbColumn(Localization.ProductVersion, ColumnIds.txtDetProductVersion, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductLanguage, ColumnIds.txtDetLanguage, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.RecognizedBy, ColumnIds.txtDetRecognizedBy, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.CertificateNumber, ColumnIds.txtCertificateNo, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.coSwProfileStatus, ColumnIds.sProfileStatus, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.coLicStatus, ColumnIds.sLicenseStatus, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.NoteToLicense, ColumnIds.sLicenceNote, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.LicenseType, ColumnIds.sLicType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.License, ColumnIds.sLicName, SqlDbType.NVarChar, @"~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductStatus, ColumnIds.ProductState, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ApprovedVersion, ColumnIds.SupportedVersion, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductStatusUpdatedBy, ColumnIds.ProductModifiedPerson, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.ProductStatusUpdated, ColumnIds.ProductStateModifiedDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.WillBeRetired, ColumnIds.ProductRejectedFrom, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            // bolOS is computed as 1 only when the product category is 1, and is always 0 in the
            // registry half of the query.
            AddDbColumn(Localization.coOs, ColumnIds.bolOS, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            // Data columns carry query fields that have no visible column. intInstHistId,
            // intLicHistId and bError are read by CustomViewParameters, so removing them breaks
            // the icons and the license link.
            AddDataColumn("intInstHistId", false);
            AddDataColumn("intLicHistId", false);
            AddDataColumn("bError", false);
            AddDataColumn("intLicHistItemId", false);
            AddDataColumn("ProductId", true);
            AddDataColumn("LicTypeId", false);
            AddDataColumn("LicKindId", false);
            AddDataColumn("LicStatusId", false);

            // Adds custom fields from LicHistCust and ProductCust, labelled with the lower-case
            // localized names. The query joins these tables as CLICHIST and CPC in both halves of
            // its UNION ALL.
            AddCustomColumns("LicHistCust", PrefixLicense, null, Localization.License.ToLower());
            AddCustomColumns("ProductCust", PrefixProduct, null, Localization.Product.ToLower());
        }

        /// <summary>
        /// Rows are ordered by default on the RecordKind text computed in the query.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "[RecordKind]";
        }

        /// <summary>
        /// Select response that lists one node's software. The query has two UNION ALL halves: the
        /// first covers licensed, installed and missing items built from aux, and the second covers
        /// uninstall-registry entries from the node's last evaluated detection, tagged with
        /// SwItemKind id 2. Columns pair up by position across the halves, so a column added to one
        /// half needs a matching column in the same place in the other. That includes
        /// SelectCustomColumns(); the registry half joins CLICHIST and CPC on 1 = 0 so those
        /// columns stay null. Both constructors take an ObjectSoftwareGrid, which is what lets
        /// FormatQuery cast _grid to that type.
        /// </summary>
        public class ObjectSoftwareSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Used by InitialSelect, where there is no callback model.
            /// </summary>
            public ObjectSoftwareSelectResponse(ObjectSoftwareGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            /// <summary>
            /// Used for callbacks and carries the client's CallbackModel.
            /// </summary>
            public ObjectSoftwareSelectResponse(CallbackModel model, ObjectSoftwareGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// Writes _query and registers its parameters. aux is a UNION ALL of four sets. The
            /// first is installed products on a node, with any covering license, trial, transfer
            /// and profile entry. The second is valid computer licenses with LicKindId other than 2
            /// whose item has no current matching installation (HAVING count = 0). The third is
            /// valid user licenses with LicKindId 2 and LicTypeId other than 5 whose user has no
            /// computer with the product. The fourth is profile products with presence 2 that are
            /// missing on nodes with bSwAllAllowed 0. The tProperty join is an inner join, so the
            /// first half returns rows only when a NonClasProdStateWarn property row exists.
            /// </summary>
            protected override void FormatQuery()
            {
                // In the first aux set, LicStatusId takes the first case that matches: coverage
                // gives 2, trial 5, transfer 6, product type 1, 3 or 4 gives 3, and anything else
                // 1. bError is 1 when, for example, LicStatusId is 3 or 4, or when ProfStatusId is
                // null and the category is 2, because isnull turns the null into 3. sErrorMsg
                // joins the dictionary texts for the license message and the profile message, each
                // followed by a space. For instance, LicStatusId 4 gives message 2 and
                // ProfStatusId 3 gives message 1. It then appends a tString text with $1 replaced
                // by the product state name.
                this._query = $@"
                select 
	aux.InstHistId intInstHistId,
	lh.intLicHistId,
	aux.ComputerId lintComputerNodeId,
	aux.InstProductId ProductId,
	aux.lintProductCategoryId,
	ip.lintProductTypeId,
	ip.FullName txtProductName, 
	ip.bolValid,
	pl.txtText txtLang,
	c.txtName txtCompanyName,
	pt.txtText txtProductType,
	cast(ih.txtMemo as nvarchar(255)) txtMemo,
	ih.dteInstallDetected,
	ih.dteInstalled,
	ih.liInstalledPersonId,
	iu.sPerson sInstalledPerson,
	ih.dteUninstalled,
	ih.dteUninstallDetected,
	ih.txtDetProductId txtDetProductId,
	ih.txtDetCDKey,
	ih.txtDetInstallDate,
	ih.txtDetProductName, 
	ih.txtDetProductVersion + 
		case 
			when ip.lintProductCategoryId = 1 and osRelId.txtValue is not null then ' (' + osRelId.txtValue + ')'
			else ''
		end as txtDetProductVersion,
	lh.LicTypeId,
	lh.LicKindId,
	dl.txtText txtDetLanguage,
	ih.txtDetRecognizedBy,
	(case aux.lintProductCategoryId when 5 then null else (cast(case when aux.intLicHistItemId is null then 0 else 1 end as bit)) end)  bolLicAssigned,
	lhi.intLicHistItemId,
	lhi.LicensesCount as LicensesCount,
	lhi.ActivationKey txtLicSerialNumber,
	lhi.txtInventoryNum txtLicInventoryNumber,
	lhi.txtDepartment txtLicDepartment,
	(case aux.lintProductCategoryId when 5 then null else (cast(case when aux.LicProductId is not null and aux.InstProductId!=aux.LicProductId then 1 else 0 end as bit)) end) bolLicFromPack,
	(case aux.lintProductCategoryId when 5 then null else (cast(case when ih.dteInstalled is null and aux.LicProductId is null then 0 else 1 end as bit)) end) bolAuthorized,
	cer.IdNumber txtCertificateNo,
	ls.txtText sLicenseStatus,
	(case aux.lintProductCategoryId when 5 then null else (case when aux.ProfStatusId=4 then (select txtText from tblDict where liSwPresenceId=4) else pres.sSwPresence end) end) sProfileStatus,
	case 
		when aux.LicStatusId in (3,4) then 1
		when isnull(aux.ProfStatusId,3) in (3,4) and isnull(aux.lintProductCategoryId,0)!=3 then 1
		when prop.bPropertyValue=1 and ip.ProductStateId in (1,5,6) then 1
		when prop.bPropertyValue is null and ip.ProductStateId in (5,6) then 1
		else 0
	end bError,
	(select isnull(d1.txtText+' ','')+isnull(d2.txtText+' ','')+ 
		case when prop.bPropertyValue=1 and ip.ProductStateId in (1,5,6) then replace(ts.mString,'$1',(select ProductState from ProductState where id = ip.ProductStateId))
			else case when ip.ProductStateId in (5,6) then replace(ts.mString,'$1',(select ProductState from ProductState where id = ip.ProductStateId)) 
			else '' end end
	from (select
			case 
				when aux.LicStatusId=3 then 1 
				when aux.LicStatusId=4 then 2
				else null 
			end iLicMsgId,
			case
				when aux.ProfStatusId=4 then 3 
				when aux.ProfStatusId is null and isnull(aux.lintProductCategoryId,0) not in (3,5) then 2 
				when aux.ProfStatusId=3 then 1
			end iProfMsgId
			) t
		left join tblDict d1 ON t.iLicMsgId=d1.iLicErrMsgId
		left join tblDict d2 ON t.iProfMsgId=d2.iSwProfErrMsgId
		left join tString ts ON ts.iStringId = 49
	) sErrorMsg,
	aux.LicNote sLicenceNote,
	lt.LicType AS sLicType,
	lh.txtLicName sLicName,
    aux.LicStatusId,
	(case aux.lintProductCategoryId when 5 then null else st.Name end) as SamType,
	(case aux.lintProductCategoryId when 5 then null else ps.ProductState end) as ProductState,
	ip.SupportedVersion,
	ip.ProductRejectedFrom,
	prsn.sPerson ProductModifiedPerson,
	ip.ProductStateModifiedDate,
	case 
		when ip.lintProductCategoryId = 1 then cast(1 as bit)
		else cast(0 as bit)
	end bolOS,
	case 
		when ih.lintProductId IS NOT NULL AND ih.lintProductId=lh.intLicHistId then (SELECT Kind FROM SwItemKind WHERE id=1)
		when ISNULL(ProfStatusId, 0) = 4 then (SELECT Kind FROM SwItemKind WHERE id=4)
		when lh.lintProductId != ip.intProductId  then (SELECT Kind FROM SwItemKind WHERE id=1)
		when ih.lintProductId != ip.intProductId  then (SELECT Kind FROM SwItemKind WHERE id=3)
		when aux.InstHistId IS NULL then (SELECT Kind FROM SwItemKind WHERE id=3)
		else (SELECT Kind FROM SwItemKind WHERE id=1)
	end RecordKind
    {SelectCustomColumns()}
from (
		--instalace a vykryti licenci na PC nebo USR
		select 
			ih.lintProductId InstProductId, 
			lpc.LicProductId,
			n.intNodeId ComputerId,
			case 
				when lpc.ProductId is not null then 2
				when it.lintProductId is not null then 5
				when lt.lintProductId is not null then 6
				when ip.lintProductTypeId in (1,3,4) then 3
				else 1
			end LicStatusId,
			case 
				when n.bSwAllAllowed=1 then 1
				--when pn.liSwPresenceId is null then 3
				else pn.liSwPresenceId
			end ProfStatusId,
			ih.intInstHistId InstHistId,
			lpc.intLicHistItemId,
			ip.lintProductCategoryId,
			cast(case 
				when lt.NodeId is not null then lt.txtDesc
				when it.lintComputerNodeId is not null then it.txtDesc
				else lpc.txtMemo
			end as nvarchar(255)) LicNote
		from tblNode n
			join vSwInst_ProductComputer ih on ih.lintComputerNodeId=n.intNodeId
			join tblProduct ip on ip.intProductId=ih.lintProductId
			left join (
				-- USR
				select 
					l.ProductId,
					l.LicProductId, 
					l.ComputerId, 
					lhi.intLicHistItemId,
					lhi.txtMemo
				from vSwLic_UserComputer l
					join tblLicHistItem lhi on lhi.NodeId=l.UserId and lhi.lintLicHistId=l.LicHistId
				union all
				--PC
				select
					lpc.ProductId,
					lh.lintProductId,
					lhi.NodeId, 
					lhi.intLicHistItemId,
					lhi.txtMemo
				from tblLicHist lh
					join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
					join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId                    
					left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
				where lh.IsValid=1
					and lh.LicKindId!=2
					and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
			) lpc on lpc.ComputerId=ih.lintComputerNodeId and lpc.ProductId=ih.lintProductId
			left join vInstTrial it on it.lintProductId=ih.lintProductId and it.lintComputerNodeId=ih.lintComputerNodeId
			left join vLicTrans lt on lt.NodeId=ih.lintComputerNodeId and lt.lintProductId=ih.lintProductId
			left join vSwProfileProduct_Node pn on pn.liNodeId=ih.lintComputerNodeId and pn.liProductId=ih.lintProductId

		union all

		--zbytecne pridelene licence na PC
		select
			lh.lintProductId,
			lh.lintProductId,
			lhi.NodeId,
			case when lh.LicTypeId in (4,5) then 2 else 4 end LicStatusId,
			null,
			null,
			lhi.intLicHistItemId,
			3 lintProductCategoryId,
			cast(lh.txtMemo as nvarchar(255))
		from tblLicHist lh
			join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId and lhi.NodeId is not null
			join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId            
			left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
			left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=lhi.NodeId and ih.Uninstalled is null
				and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
		where lh.IsValid=1
			and lh.LicKindId!=2
		group by lhi.NodeId, lh.intLicHistId,lh.lintProductId,lhi.intLicHistItemId,lh.LicTypeId,lh.txtMemo
		having count(ih.intInstHistId)=0

		union all

		--zbytecne na USR
		select 
			lh.lintProductId, 
			lh.lintProductId, 
			luc.ComputerId,
			4 LicStatusId,
			null,
			null,
			lhi.intLicHistItemId,
			3,
			cast(lhi.txtMemo as nvarchar(255))
		from tblLicHist lh 
			join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId        
			left join (
				select luc.LicHistId, luc.UserId 
				from vSwLic_UserComputer luc
					left join (
						select luc.LicHistId, luc.UserId 
						from vSwLic_UserComputer luc
							join vSwInst_ProductComputer ipc on ipc.lintComputerNodeId=luc.ComputerId and ipc.lintProductId=luc.ProductId
						group by luc.LicHistId, luc.UserId
					) usl on usl.LicHistId=luc.LicHistId and usl.UserId=luc.UserId
				where usl.LicHistId is null
				group by luc.LicHistId, luc.UserId
			) wlic on wlic.UserId=lhi.NodeId and wlic.LicHistId=lh.intLicHistId
			left join vSwLic_UserComputer luc on luc.UserId=lhi.NodeId and luc.ProductId=lh.lintProductId
		where lh.IsValid = 1
			and lh.LicKindId=2
			and lh.LicTypeId!=5
			and wlic.LicHistId is not null
			
		union all
		
		-- povinny v profilu, chybi
		select 
			pn.liProductId,
			null,
			n.intNodeId,
			null,
			4,
			null,
			null,
			4,
			null
		from tblNode n 
			join vSwProfileProduct_Node pn on pn.liNodeId=n.intNodeId
			left join tblInstHist ih on ih.lintComputerNodeId=n.intNodeId and ih.lintProductId=pn.liProductId and ih.Uninstalled is null
		where n.bSwAllAllowed=0
			and ih.lintProductId is null
			and pn.liSwPresenceId=2			
	) aux
	join (select intNodeId from vNodeClass where lintClassId IN (SELECT intClassId FROM tblClass WHERE bComputer = 1) and IsActive = 1) pc on pc.intNodeId=aux.ComputerId
	join tProperty prop on prop.sProperty='NonClasProdStateWarn'
	left join tblInstHist ih on ih.intInstHistId=aux.InstHistId
	left join tPerson iu on iu.iPersonId=ih.liInstalledPersonId
	left join tblDict dl on dl.lintNameLangId=ih.intDetLanguage
	left join tblProduct ip on ip.intProductId=aux.InstProductId
	left join tblDict pl on pl.lintNameLangId=ip.lintLangId
	left join tblCompany c on c.intCompanyId=ip.lintProducerCompanyId
	left join tblDict pt on pt.lintProductTypeId=ip.lintProductTypeId
	left join tblDict ls on ls.iLicenseStatusId=aux.LicStatusId
	left join tblLicHistItem lhi on lhi.intLicHistItemId=aux.intLicHistItemId
	left join tblLicHist lh on lh.intLicHistId=lhi.lintLicHistId
	left join LicType lt on lh.LicTypeId = lt.id
	left join tSwPresence pres on pres.iSwPresenceId=isnull(aux.ProfStatusId,3) and isnull(aux.lintProductCategoryId,0)!=3
	left join (
		select lhd.LicHistId, doc.IdNumber
		from LicHistDocument lhd
			join tblDocument doc on doc.id=lhd.AMDocumentId and doc.lintDocumentKindId=4
	) cer on cer.LicHistId=lh.intLicHistId
	left join SamType st on st.id=ip.SamTypeId
	left join ProductState ps on ps.id=ip.ProductStateId
	left join tPerson prsn on prsn.iPersonId=ip.ProductStateModifiedPersonId
	left join LicHistCust CLICHIST on CLICHIST.LicHistId = lh.intLicHistId
	left join ProductCust CPC on CPC.ProductId = ip.intProductId
	left join vComputerDetectLast cd on cd.lintComputerNodeId = ih.lintComputerNodeId and cd.lintDetectKindId=2
	left join tblRegValue osRelId on cd.lintDetectId = osRelId.lintDetectId and osRelId.txtName = 'releaseid'
where aux.ComputerId=@objectId

-- registry
UNION ALL
select 
	null,
	null,
	lsd.lintComputerNodeId,
	null,
	2 lintProductCategoryId,
	2 lintProductTypeId,
	ru.txtDisplayName txtProductName,
	1 bolValid,
	null txtLang, 
	ru.txtPublisher txtCompanyName, 
	null txtProductType, 
	null txtMemo,
	lsd.dteCreated dteInstallDetected,
	null dteInstalled,
	null liInstalledPersonId,
	null sInstalledPerson,
	null dteUninstalled,
	null dteUninstallDetected,
	dru.ProductID txtDetProductId,
	coalesce(dru.CD_KEY,dru.DigitalProductId) txtDetCDKey,
	dru.InstallDate txtDetInstallDate,
	ru.txtDisplayName txtDetProductName, 
	ru.txtDisplayVersion txtDetProductVersion,
	0 AS LicTypeId,
	0 AS LicKindId,
	ld.txtText txtDetLanguage,
	null txtDetRecognizedBy,
	cast(0 as bit) bolLicAssigned,
	0 as LicensesCount,
	null intLicHistItemId,
	null txtLicSerialNumber,
	null txtLicInventoryNumber,
	null txtLicDepartment,
	cast(0 as bit) bolLicFromPack,
	cast(0 as bit) bolAuthorized,
	null txtCertificateNo,
	null,
	null,
	0,
	null,
	null sLicenceNote,
	null sLicType,
	null sLicName,
    0 as LicStatusId,
	null SamType,
	null ProductState,
	null SupportedVersion,
	null ProductRejectedFrom,
	null ProductModifiedPerson,
	null ProductStateModifiedDate,
	cast(0 as bit) bolOS,
	swk.Kind RecordKind
    {SelectCustomColumns()}
from tblNode n
	join SwItemKind swk on swk.id=2
	join vLastEvaluatedSwDetect lsd on lsd.lintComputerNodeId=n.intNodeId
	join DetRegUninstall dru on dru.DetectId=lsd.intDetectId
	join tblRegUninstall ru on ru.intRegUninstallId=dru.RegUninstallId and ru.lintRegImageId is null and ru.txtDisplayName is not null
	left join tblDict ld on ld.lintNameLangId=ru.intLanguage
	left join LicHistCust CLICHIST on 1 = 0
	left join ProductCust CPC on 1 = 0
where n.IsActive = 1
	and n.intNodeId=@objectId
                ";

                // Both halves of the query filter on @objectId, which is taken from the owning
                // grid's ObjectId as an Int32. The current person's id is also registered as
                // @personId.
                this._whereParameters.Add("objectId", ((ObjectSoftwareGrid)this._grid).ObjectId, DbType.Int32);
                this._whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }
        }
    }
}
