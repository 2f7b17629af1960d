/*
 * Shows a grid for the products named in a comma-separated id list, with one row per
 * node-and-product record. The rows come from one large SQL query that merges live installations,
 * license items with no matching live installation, software-profile entries with no installation,
 * and license items that cover other installed products. The constructors set the grid flags,
 * declare the columns and load the saved state. The dictionary constructor restores the product,
 * organization and cost-center filters that InitialSelect writes into the response's
 * AdditionalParameters under the same keys. The initial select and the "select" callback both
 * create the nested response: its FormatQuery fills the SQL placeholders and parameters from the
 * grid's filter properties, and its WrapQuery overrides put the batch that fills #t in front.
 * CustomViewParameters then shapes the error, record-kind, object and license cells for their
 * templates, reading row values by ColumnIds member names.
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

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    /// <summary>
    /// Grid model for the product objects tab. Both plain constructors set ProfileType, highlight
    /// and click-to-URL the same way and pass PROFILE_NAME to the base class, so every instance
    /// shares one profile name for its state.
    /// </summary>
    public class ProductDetailObjectsTabGrid : WebGrid
    {
        /// <summary>
        /// Passed to the WebGrid base constructor by every constructor, directly or through the
        /// chained parameterless one.
        /// </summary>
        public const string PROFILE_NAME = "Console\\CSoftwareManageComputerView.State.NoSw";

        /// <summary>
        /// Prefix for node-property columns. DeclareColumns registers them with it through
        /// AddNodesProperties, and FormatQuery adds them through AddNodePropertiesToQuery, so both
        /// calls must keep passing this same value.
        /// </summary>
        private const string COLUMN_PREFIX = "K_";

        public int? OrganizationId { get; set; }

        /// <summary>
        /// Cost-center filter. A null or empty value switches it off; any other value must equal
        /// the row's txtDepartment or Centre.
        /// </summary>
        public string CostCenter { get; set; }

        /// <summary>
        /// Comma-separated product ids, for example "12, 7". ProductIdList keeps only the parts
        /// that parse as integers, and when none are left the query returns no rows.
        /// </summary>
        public string ProductIds { get; set; }


        /// <summary>
        /// The filters are stored before DeclareColumns and LoadState run, and the columns are
        /// declared before the state is loaded onto them. Leaving organizationId and costCenter at
        /// their null defaults keeps both filters off.
        /// </summary>
        public ProductDetailObjectsTabGrid(string productIds, int? organizationId = null, string costCenter = null)
            : base(PROFILE_NAME)
        {
            ProfileType = GridProfileType.AM;
            AllowHighlight = true;
            AllowClickToUrl = true;

            CostCenter = costCenter;
            OrganizationId = organizationId;
            ProductIds = productIds;

            DeclareColumns();
            LoadState();
        }

        //konstruktor pouze pro default state
        public ProductDetailObjectsTabGrid()
            : base(PROFILE_NAME)
        {
            // Same setup as the main constructor, but all three filters stay null, so a select
            // from this instance alone matches no product id until ProductIds is set.
            ProfileType = GridProfileType.AM;
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Starts from the parameterless setup, then copies whichever of costCenter, organizationId
        /// and productIds are present. Absent keys leave the property null. An organizationId such
        /// as "abc" fails int.TryParse and is ignored, while "5" gives 5. additionalData itself
        /// must not be null, because ContainsKey is called on it directly.
        /// </summary>
        public ProductDetailObjectsTabGrid(Dictionary<string, string> additionalData)
            : this()
        {
            if (additionalData.ContainsKey("costCenter"))
            {
                CostCenter = additionalData["costCenter"];
            }
            if (additionalData.ContainsKey("organizationId"))
            {
                int orderId;
                if (int.TryParse(additionalData["organizationId"], out orderId))
                {
                    OrganizationId = orderId;
                }
            }
            if (additionalData.ContainsKey("productIds"))
            {
                ProductIds = additionalData["productIds"];
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Builds the default state from the localized Asset_ProductObject_StateString resource
        /// through GetStateString, instead of reading a stored state.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_ProductObject_StateString), null);
        }

        /// <summary>
        /// Runs the first select synchronously with the grid's own filters and returns the executed
        /// response. The three AdditionalParameters entries use the same keys the dictionary
        /// constructor reads. A null OrganizationId is written as empty text, which that
        /// constructor's int.TryParse rejects, so it comes back as null.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new ProductDetailObjectsTabSelectResponse(this, ctx)
            {
                AdditionalParameters = {["costCenter"] = CostCenter }
            };
            resp.AdditionalParameters["organizationId"] = OrganizationId.ToString();
            resp.AdditionalParameters["productIds"] = ProductIds;
            resp.Execute();

            return resp;
        }

        /// <summary>
        /// Unlike InitialSelect and HandleCallbackAsync, this returns the response without
        /// executing it and leaves execution to the caller.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ProductDetailObjectsTabSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback produces a response, which is executed asynchronously before
        /// it is returned. A null model or any other callback name returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            switch (model.callback)
            {
                case "select":
                    resp = new ProductDetailObjectsTabSelectResponse(model, this, ctx);
                    await ((ProductDetailObjectsTabSelectResponse)resp).ExecuteAsync();
                    break;
            }

            return resp;
        }

        /// <summary>
        /// Supplies per-cell parameters to the cell templates. Each branch matches a column by its
        /// ColumnIds name, which is also the result-column key read from rowData. Any other column,
        /// or an ObjectName row without ObjectId, falls back to the base implementation.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            // bError is 1 when the installed product's ProductStateId is 5 or 6, or is 1 while the
            // NonClasProdStateWarn property value is 1; otherwise it takes the branch's own bErr.
            // sErrorMsg joins the license-status and profile-status dictionary texts. Under the
            // same product-state conditions, it adds the fixed tString text with $1 replaced by
            // the state name.
            if (dbColumn == ColumnIds.sErrorMsg.ToString())
            {
                var resultdict = new Dictionary<string, object>();
                var paramList = new List<Tuple<string, string, string>>();

                // Only the text "1" counts as an error. The query yields bError as 0 or 1, so a 0
                // row takes the else branch.
                if (rowData["bError"].ToString() == "1")
                {
                    paramList.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", rowData[ColumnIds.sErrorMsg.ToString()].ToString()));
                }
                else
                {
                    // A non-error row still gets one entry, with no icon, class or text, so this
                    // icons list always holds exactly one tuple.
                    paramList.Add(new Tuple<string, string, string>(null, null, null));
                }

                resultdict.Add("showText", true);
                resultdict.Add("icons", paramList);

                return resultdict;
            }

            // The icon depends on which history ids the row carries. A non-null intInstHistId
            // wins, then intLicHistId, and a row with neither, such as one from the uPart 4
            // branch, gets no icon. The text is the RecordKind string in every case. Example: a
            // license item with no installation, from uPart 2, has intLicHistId set and
            // intInstHistId null, so it gets the SSLCertificate icon.
            if (dbColumn == ColumnIds.RecordKind.ToString())
            {
                var resultdict = new Dictionary<string, object>();
                var paramList = new List<Tuple<string, string, string>>();

                if (rowData["intInstHistId"] != null)
                {
                    paramList.Add(new Tuple<string, string, string>("Installation", string.Empty, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }
                else if (rowData["intLicHistId"] != null)
                {
                    paramList.Add(new Tuple<string, string, string>("SSLCertificate", string.Empty, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }
                else
                {
                    paramList.Add(new Tuple<string, string, string>(null, null, rowData[ColumnIds.RecordKind.ToString()].ToString()));
                }

                resultdict.Add("showText", true);
                resultdict.Add("icons", paramList);

                return resultdict;
            }

            // Both the object link and its (int) cast need ObjectId, so a null ObjectId falls
            // through to the base parameters. The icon URL uses ObjectIconId, which may be null,
            // together with the cached ObjectIcons platform value.
            if (dbColumn == ColumnIds.ObjectName.ToString() && rowData["ObjectId"] != null)
            {
                return new Dictionary<string, object>()
                    {
                        {"text", rowData[ColumnIds.ObjectName.ToString()]},
                        {"url", url.DefaultAction("Index", "Objects", new {id = (int)rowData["ObjectId"]})},
                        {"iconPath", url.DefaultAction("Icon", "Object", new {Id = (int?)rowData["ObjectIconId"], platform = CacheParams.ObjectIcons.Value})}
                    };
            }

            // Links the license name to the SoftwareLicense page for intLicHistId, which is null
            // on rows without a license. openNewTab and hiddenLink are passed to the LinkCell
            // template declared for this column.
            if (dbColumn == ColumnIds.txtLicName.ToString())
            {
                return new Dictionary<string, object>()
                    {
                        {"text", (string)rowData[ColumnIds.txtLicName.ToString()]},
                        {"url", url.DefaultAction("Index", "SoftwareLicense", new {id = (int?)rowData["intLicHistId"]})},
                        {"openNewTab", true},
                        {"hiddenLink", true}
                    };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Registers the visible columns first, then the hidden data columns that
        /// CustomViewParameters and the query rely on. Each ColumnIds member name must match a
        /// column alias in FormatQuery's select list, because rows are read by that name.
        /// </summary>
        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // ObjectName uses AssetKindCell, which CustomViewParameters feeds with text, url and
            // iconPath.
            AddDbColumn(Localization.Object, ColumnIds.ObjectName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DetectedProduct, ColumnIds.txtDetProductName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DetectedVersion, ColumnIds.txtDetProductVersion, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SpecialInstallation, ColumnIds.bolTrial, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SharesLicenseWith, ColumnIds.txtSharedLicComputer, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DetectedProductID, ColumnIds.txtDetProductId, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseType, ColumnIds.LicType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ActivationKeyLicense, ColumnIds.ActivationKey, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Document, ColumnIds.txtInvoice, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseFromProduct, ColumnIds.txtLicProductName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.InstalledProduct, ColumnIds.txtInstProductName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseInventoryNumber, ColumnIds.txtInventoryNum, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.CostCenterLicense, ColumnIds.txtDepartment, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ActivationKeyDetected, ColumnIds.txtDetCDKey, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Installed, ColumnIds.dteInstalled, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.InstalledBy, ColumnIds.sInstalledPerson, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SoftwareProfileStatus, ColumnIds.sProfileStatus, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseStatus, ColumnIds.sLicenseStatus, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // sErrorMsg and RecordKind both use FabricIconStringCell, which gets its showText flag
            // and icons list from CustomViewParameters.
            AddDbColumn(Localization.ErrorMessage, ColumnIds.sErrorMsg, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NodePath2, ColumnIds.txtPath, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NoteToLicense, ColumnIds.sLicenceNote, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.AboveObject, ColumnIds.sSuperiorObject, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseCreatedBy, ColumnIds.LicCreatedPerson, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseCreated, ColumnIds.LicCreatedDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.QuantityUnit, ColumnIds.LicKind, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseAssignedRemovedBy, ColumnIds.AssignedPerson, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LicenseAssignedRemoved, ColumnIds.AssignedDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // LinkCell for the license name; the link target and the flags come from
            // CustomViewParameters.
            AddDbColumn(Localization.License, ColumnIds.txtLicName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SoftwareFromLastDetection, ColumnIds.dteCreated, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LastAlert, ColumnIds.SentDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NextScheduleAlert, ColumnIds.NextSendDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SentAlerts, ColumnIds.SequenceNum, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Product, ColumnIds.Product, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RecordType, ColumnIds.RecordKind, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NumberOfSubordinateObjects, ColumnIds.SubNodesCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.OrganizationLicense, ColumnIds.LicOrganization, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NumberOfAssignedLicenses, ColumnIds.LicensesCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);


            //other
            AddDataColumn("ProductId", true);
            // Hidden values carried in each row. The history ids choose the record-kind icon and
            // build the license link, ObjectId and ObjectIconId build the object link and icon,
            // bError drives the error icon, and ProductId is the default sort key.
            AddDataColumn("intLicHistId", false);
            AddDataColumn("intInstHistId", false);
            AddDataColumn("ObjectId", false);
            AddDataColumn("ObjectIconId", false);
            AddDataColumn("bError", false);
            AddDataColumn("LicTypeId", false);
            AddDataColumn("intLicHistItemId", false);
            AddDataColumn("LicStatusId", false);
            // Product custom columns. The ProductCust join that CustomColumnsJoin adds under the
            // alias CPC is only included when a CPC custom column is visible.
            AddCustomColumns("ProductCust", PrefixProduct, "", "");
            // Node property columns use COLUMN_PREFIX; FormatQuery adds them to the query with the
            // same prefix.
            AddNodesProperties(COLUMN_PREFIX, false, null);
        }

        /// <summary>
        /// Sorts by the query's ProductId alias, highest id first.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "ProductId DESC";
        }



        /// <summary>
        /// Select response that owns this grid's SQL. The two-argument constructor serves
        /// InitialSelect and the model constructor serves callbacks. Both read the filter values
        /// back from the grid through _grid.
        /// </summary>
        public class ProductDetailObjectsTabSelectResponse : SelectCallbackResponse
        {
            public ProductDetailObjectsTabSelectResponse(ProductDetailObjectsTabGrid grid,  ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public ProductDetailObjectsTabSelectResponse(CallbackModel model, ProductDetailObjectsTabGrid grid,  ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Builds _query as one statement. The inner table u unions five branches tagged by
            /// uPart. 1 takes each live installation (Uninstalled is null) with any matching
            /// license item, trial, vLicTrans and profile row. 2 and 3 take valid license items,
            /// with LicKindId other than 2 and equal to 2 respectively, that have zero counted
            /// matching installations; branch 3 checks the child nodes whose class has bComputer=1.
            /// 4 takes profile entries with liSwPresenceId 2 on nodes with bSwAllAllowed 0 and no
            /// live installation. 5 takes license items whose own product is absent on the node but
            /// whose covered products are installed.
            /// </summary>
            protected override void FormatQuery()
            {
                // Placeholders are filled in argument order. {1} puts SelectCustomColumns right
                // after the last select item. {2} puts the optional CPC join right after prod, so
                // it can use that alias. {3} is the sanitized id list. {4} adds the organization
                // join, {5} the cost-center test on txtDepartment or Centre, and {6} compares the
                // node's and the license's organization values with the joined one. {4} and {6}
                // share one condition because {6} names the organization alias that only {4}
                // creates. Any literal brace added to this text must be doubled for string.Format.
                _query = string.Format(@"
           select 
	q.*
from (
	-- nainstalovany SW
	select
		u.intInstHistId,
		u.intLicHistId,
		u.lintComputerNodeId,
		lhi.ActivationKey,
		lhi.txtInventoryNum,
		lhi.txtDepartment,
		u.intLicHistItemId,
		lhi.LicensesCount as LicensesCount,
		lh.lintProductId lintLicProductId,
		ih.lintProductId lintInstProductId,
		ih.txtDetProductName + case when u.CoversMoreProd=1 then N', ...' else N'' end txtDetProductName,
		ih.txtDetProductVersion + 
			case 
				when pin.lintProductCategoryId = 1 and osRelId.txtValue is not null then ' (' + osRelId.txtValue + ')'
				else ''
			end as txtDetProductVersion,
		ih.txtDetProductId,
		ih.txtDetCDKey,
		ih.dteInstalled,
		ip.sPerson sInstalledPerson,
		n.txtName ObjectName,
		n.intNodeId ObjectId,
		n.lintIconId ObjectIconId,
		pin.FullName + case when u.CoversMoreProd=1 then N', ...' else N'' end txtInstProductName,
		plic.FullName txtLicProductName,
		u.bolTrial,
		u.txtSharedLicComputer,
		prod.lintProductTypeId,
		d.IdNumber txtInvoice,
		dls.txtText sLicenseStatus,
		coalesce(swp.sSwPresence,swpd.txtText) sProfileStatus,
		case
			when prop.bPropertyValue=1 and pin.ProductStateId=1 then 1
			when pin.ProductStateId in (5,6) then 1
			else u.bErr
		end bError,
		lh.txtLicName,
		isnull(em1.txtText+N' ',N'')+
			isnull(em2.txtText+N' ',N'')+
			case 
				when (pin.ProductStateId=1 and prop.bPropertyValue=1) or pin.ProductStateId in (5,6)
				then replace(pss.mString,N'$1',ps.ProductState) 
				else '' 
		end sErrorMsg,
		n.txtPath,
		case 
			when u.sLicNote is not null then u.sLicNote
			else lh.txtMemo
		end sLicenceNote,
		so.sSuperiorObject,
		lh.CreatedDate LicCreatedDate,
        lh.LicTypeId,
		lcp.sPerson LicCreatedPerson,
		dep.Centre,
		dlt.LicType LicType,
		lk.LicKind,
        u.LicStatusId,
		lhx.AssignedPerson,
		lhx.AssignedDate,
		n.intNodeId,
		det.dteCreated,
		sa.SentDate,
		dateadd(day,nx.AlertAfterDays,sa.SentDate) NextSendDate,
		sa.SequenceNum,
		prod.intProductId ProductId,
		case 
			when ih.lintProductId IS NOT NULL AND ih.lintProductId=u.intLicHistId then 10
			when ISNULL(u.SwProfStatusId, 0) = 4 then 11
			when lh.lintProductId != prod.intProductId then 10
			when ih.lintProductId != prod.intProductId then 9
			when u.intInstHistId IS NULL then 9
			else 10
		end ProdIcoId,
		case 
			when ih.lintProductId IS NOT NULL AND ih.lintProductId=u.intLicHistId then (SELECT Kind FROM SwItemKind WHERE id=1)
			when ISNULL(u.SwProfStatusId, 0) = 4 then (SELECT Kind FROM SwItemKind WHERE id=4)
			when lh.lintProductId != prod.intProductId then (SELECT Kind FROM SwItemKind WHERE id=1)
			when ih.lintProductId != prod.intProductId then (SELECT Kind FROM SwItemKind WHERE id=3)
			when u.intInstHistId IS NULL then (SELECT Kind FROM SwItemKind WHERE id=3)
			else (SELECT Kind FROM SwItemKind WHERE id=1)
		end RecordKind,
		prod.FullName Product,
		prod.SamTypeId,
		case 
			when u.txtSharedLicComputer is not null then 2
			when u.uPart=3 then 3
			else 1
		end ComputerIconId,
		u.lintProductId,
		case when u.uPart=3 then 0 else 1 end NoUserLic,
		isnull(chc.ChildCnt, 0) as SubNodesCount,
		licOrg.txtValue as LicOrganization
		{1}
	from (
		--instalace vs licence vs profil
		select
			ih.lintProductId,
			lpc.intLicHistId,
			ih.intInstHistId,
			ih.lintComputerNodeId,
			lpc.intLicHistItemId,
			lpc.LicensesCount,
			case 
				when it.lintComputerNodeId is not null then 5
				when lt.NodeId is not null then 6
				when pin.lintProductTypeId=2 then 1
				when lpc.NodeId is not null then 2
				else 3
			end LicStatusId,
			case 
				when n.bSwAllAllowed=1 then 1 
				when pfpdn.liSwPresenceId is null then 5
				else pfpdn.liSwPresenceId
			end SwProfStatusId,
			case
				when pin.lintProductTypeId!=2 
					and lpc.NodeId is null
					and lt.NodeId is null
					and it.lintComputerNodeId is null then 1
				when n.bSwAllAllowed=0 and isnull(pfpdn.liSwPresenceId,3)=3 then 1
				else 0
			end bErr,
			0 CoversMoreProd,
			cast(case when it.lintComputerNodeId is null then 0 else 1 end as bit) bolTrial,
			case when lt.lintProductId is null then null else lt.txtLicComputer end txtSharedLicComputer,
			case 
				when lt.NodeId is not null then lt.txtDesc
				when it.lintComputerNodeId is not null then it.txtDesc
				else null
			end sLicNote,
			1 uPart
		from tblInstHist ih
			join tblProduct pin on pin.intProductId=ih.lintProductId
			join tblNode n on n.intNodeId=ih.lintComputerNodeId
			left join vInstTrial it on it.lintComputerNodeId=ih.lintComputerNodeId and it.lintProductId=ih.lintProductId
			left join vLicTrans lt on lt.NodeId=ih.lintComputerNodeId and lt.lintProductId=ih.lintProductId
			left join (
				--licence na zarizeni
				select
					lh.intLicHistId,
					lpc.ProductId,
					lhi.NodeId,
					lhi.intLicHistItemId,
					lhi.LicensesCount
				from tblLicHist lh
					join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
					join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
					left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
				where lh.IsValid=1 and lh.LicKindId!=2
					and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)

				union all

				--licence na uzivatele
				select
					lh.intLicHistId,
					lpc.ProductId,
					pc.intNodeId,
					lhi.intLicHistItemId,
					lhi.LicensesCount
				from tblLicHist lh
					join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
					join tblNodeParent np on np.lintParentNodeId=lhi.NodeId
					join tblNode pc on pc.intNodeId=np.lintNodeId
					join tblClass c on c.intClassId=pc.lintClassId and c.bComputer=1
					join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
					left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
				where lh.IsValid=1 and lh.LicKindId=2
					and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
			) lpc on lpc.NodeId=ih.lintComputerNodeId and lpc.ProductId=ih.lintProductId
			left join vSwProfileProduct_Node pfpdn on pfpdn.liNodeId=ih.lintComputerNodeId and pfpdn.liProductId=ih.lintProductId
		where ih.Uninstalled is null
	
		union all
		--zbytecne licence na DEV
		select
			lh.lintProductId,
			lh.intLicHistId,
			null intInstHistId,
			lhi.NodeId lintComputerNodeId,
			lhi.intLicHistItemId,
			(select LicensesCount from tblLicHistItem where intLicHistItemId = lhi.intLicHistItemId) as LicensesCount,
			case 
				when lh.LicTypeId IN (4,5) then 2
				else 4
			end LicStatusId,
			null SwProfStatusId,
			case
				when lh.LicTypeId IN (4,5) then 0
				else 1
			end bErr,
			0 CoversMoreProd,
			null bolTrial,
			null txtSharedLicComputer,
			null sLicNote,
			2 uPart
		from tblLicHist lh
			join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId and lhi.NodeId is not null
			join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
			left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
			left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=lhi.NodeId and ih.Uninstalled is null
				and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
		where lh.LicKindId!=2
			and lh.IsValid=1
		group by lhi.intLicHistItemId,lh.intLicHistId, lh.LicTypeId, lh.lintProductId,lhi.NodeId
		having count(ih.intInstHistId)=0

		union all
		--zbytecne licence na USR
		select
			lh.lintProductId,
			lh.intLicHistId,
			null InstHistId,
			lhi.NodeId,
			lhi.intLicHistItemId,
			(select LicensesCount from tblLicHistItem where intLicHistItemId = lhi.intLicHistItemId) as LicensesCount,
			case when lh.LicTypeId=5 then 2 else 4 end LicStatusId,
			null SwProfStatusId,
			case when lh.LicTypeId=5 then 0 else 1 end Error,
			0 CoversMoreProd,
			null TrialInst,
			null txtSharedLicComputer,
			null LicMemo,
			3 uPart
		from tblLicHist lh 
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
			left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
			left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=pcs.intNodeId and ih.Uninstalled is null
				and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
		where lh.LicKindId=2
			and lh.IsValid=1
		group by lh.intLicHistId, lh.lintProductId,lhi.intLicHistItemId,lh.lintProductId,lhi.NodeId,lh.LicTypeId
		having count(ih.intInstHistId)=0

		union all
		--povine v SWP nenainstalovane
		select
			swp.liProductId,
			null LicHistId,
			null InstHistId,
			n.intNodeId,
			null LicItemId,
			null as LicensesCount,
			null LicStatusId,
			4 SwProfStatusId,
			1 Error,
			0 CoversMoreProd,
			null bolTrial,
			null txtSharedLicComputer,
			null LicMemo,
			4 uPart
		from tblNode n
			join vSwProfileProduct_Node swp on swp.liNodeId=n.intNodeId
			left join tblInstHist ih on ih.lintComputerNodeId=n.intNodeId and ih.lintProductId=swp.liProductId and ih.Uninstalled is null
		where n.bSwAllAllowed=0
			and swp.liSwPresenceId=2
			and ih.intInstHistId is null

		--licence na produkt X kryjici Y
		union all

		select
			t.lintProductId,
			min(t.intLicHistId) LicHistId,
			min(t.intInstHistId) InstHistId,
			t.NodeId,
			min(t.intLicHistItemId) LicItemId,
			(select LicensesCount from tblLicHistItem where intLicHistItemId = min(t.intLicHistItemId)) as LicensesCount,
			2 LicStatusId,
			0 SwProfStatusId,
			0 Error,
			case when count(*) >1 then 1 else 0 end CoversMoreProd,
			null TrialInst,
			null txtSharedLicComputer,
			null LicMemo,
			5 uPart
		from (
			select
				lh.lintProductId,
				lh.intLicHistId,
				ih.intInstHistId,
				lhi.intLicHistItemId,
				lhi.NodeId,
				case when ih.lintProductId=lh.lintProductId then 1 else 0 end LicProdInstalled
			from tblLicHist lh
				join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
				join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
				join tblInstHist ih on ih.lintComputerNodeId=lhi.NodeId and ih.lintProductId=lpc.ProductId and ih.Uninstalled is null
				left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
			where lh.IsValid=1
				and lh.LicKindId!=2
				and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
			) t
		group by t.lintProductId,t.NodeId, t.intLicHistId, t.intLicHistItemId
		having max(LicProdInstalled)=0
		) u
		join tblProduct prod on prod.intProductId=u.lintProductId
		{2}
		join tString pss on pss.iStringId=49
		join tblNode n on n.intNodeId=u.lintComputerNodeId and n.IsActive = 1
		left join tblClass cl on cl.intClassId=n.lintClassId and cl.intClassId!=7
		left join (
			select 
				p.lintNodeId,
				p.txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=3 and p.ParentNodeId is null 
		) ph on ph.lintNodeId=u.lintComputerNodeId
		left join tblLicHist lh on lh.intLicHistId=u.intLicHistId
		left join LicHistCust CLICHIST on CLICHIST.LicHistId=u.intLicHistId
		left join tblLicHistItem lhi on lhi.intLicHistItemId=u.intLicHistItemId
		left join tblInstHist ih on ih.intInstHistId=u.intInstHistId
		left join vNodeCostCentre dep on dep.NodeId=n.intNodeId
		left join tPerson ip on ip.iPersonId=ih.liInstalledPersonId
		left join tblProduct pin on pin.intProductId=ih.lintProductId
		left join ProductState ps on ps.id=pin.ProductStateId
		left join tblProduct plic on plic.intProductId=lh.lintProductId
		left join tProperty prop on prop.sProperty=N'NonClasProdStateWarn'
		left join tblDict em1 on em1.iLicErrMsgId=case u.LicStatusId when 3 then 1 when 4 then 2 end
		left join tblDict em2 on em2.iSwProfErrMsgId=case u.SwProfStatusId when 4 then 3 when 5 then 2 when 3 then 1 end
		left join LicType dlt on dlt.id=lh.LicTypeId
		left join vComputerDetectLast cd on cd.lintComputerNodeId = ih.lintComputerNodeId and cd.lintDetectKindId=2
		left join tblDetect det on det.intDetectId = cd.lintDetectId
		left join tblRegValue osRelId on det.intDetectId = osRelId.lintDetectId and osRelId.txtName = 'releaseid'
		left join vSamAlertLast sa on sa.ComputerId=ih.lintComputerNodeId and sa.ProductId=ih.lintProductId
		left join SamAlertRule nx on nx.id=sa.SamAlertRuleId+1 and nx.Active=1
		left join vLicHist_InvoiceDocumentLast idl on u.intLicHistId=idl.LicHistId
		left join tblDocument d on idl.AMDocumentId=d.id
		left join tblDict dls on dls.iLicenseStatusId=u.LicStatusId
		left join tSwPresence swp on swp.iSwPresenceId= case u.SwProfStatusId when 5 then 3 else u.SwProfStatusId end
		left join tblDict swpd on swpd.liSwPresenceId=u.SwProfStatusId
		left join (
			select 
				n.intNodeId,
				case when n2.intNodeId is not null then n2.txtName else n1.txtName end sSuperiorObject
			from tblNode n
				join tblNode n1 on n1.intNodeId=n.lintParentId
				left join tblNode n2 on n2.intNodeId=n1.lintParentId and n1.lintClassId=6
		) so on so.intNodeId=u.lintComputerNodeId
		left join tPerson lcp on lcp.iPersonId=lh.CreatedPersonId
		left join LicKind lk on lk.id=lh.LicKindId
		outer apply (
			select top 1 AssignedDate, p.sPerson AssignedPerson
			from LicHistItemAssign lhia
				join tPerson p on p.iPersonId=lhia.AssignedPersonId
				join LicProductCoverage lpc on lpc.LicHistId=lhia.LicHistId
			where (u.lintComputerNodeId=lhia.SrcNodeId or u.lintComputerNodeId=lhia.DestNodeId) and u.lintProductId=lpc.ProductId
			order by AssignedDate desc
		) lhx
		left join (
			select
				p.lintNodeId,
				p.txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=48
		) licOrg on licOrg.lintNodeId = lh.OrganizationNodeId
		left join #t chc on chc.id = n.intNodeId
		where isnull(cl.bComputer,1)=1
	) q
	left join (
		select
			p.lintNodeId,
			p.txtValue
		from tblProperty p
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=48
	) norg on norg.lintNodeId=q.lintComputerNodeId
{4}
where 1=1
and q.ProductId in ({3}) 
    {5}
    {6}		
", COLUMN_PREFIX, SelectCustomColumns(), CustomColumnsJoin(), ProductIdList(), UseOrganizationFilter() ? @"left join (
		select
			p.lintNodeId,
			p.txtValue
		from tblProperty p
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=48
	) organization on organization.lintNodeId=@organizationId " : "", UseCostCenterFilter() ? "and (txtDepartment=@costCenter or Centre=@costCenter) " : "", UseOrganizationFilter() ? "and (norg.txtValue=organization.txtValue or q.LicOrganization=organization.txtValue) " : "");

                // Both parameters are added on every call, but the text refers to @costCenter only
                // when {5} is filled and to @organizationId only when {4} is.
                _whereParameters.Add("costCenter", ((ProductDetailObjectsTabGrid)_grid).CostCenter, DbType.String);
                // OrganizationId 5 is sent as 5, while 0 or null is sent as null. This matches
                // UseOrganizationFilter, which needs a value above 0 before the parameter is used.
                _whereParameters.Add("organizationId", ((ProductDetailObjectsTabGrid)_grid).OrganizationId == 0 ? null : ((ProductDetailObjectsTabGrid)_grid).OrganizationId, DbType.Int32);

                // Appends the node-property columns registered in DeclareColumns under the same
                // COLUMN_PREFIX.
                AddNodePropertiesToQuery(COLUMN_PREFIX);
            }

            /// <summary>
            /// Rebuilds the id list from parsed integers, so only digits and commas reach the SQL
            /// text. Example: " 12, x,7" gives "12,7". Null, empty or all-invalid input gives
            /// "NULL", and "q.ProductId in (NULL)" matches no row.
            /// </summary>
            private string ProductIdList()
            {
                var ids = new List<string>();
                foreach (var part in (((ProductDetailObjectsTabGrid)_grid).ProductIds ?? string.Empty).Split(','))
                {
                    int id;
                    if (int.TryParse(part.Trim(), out id))
                    {
                        ids.Add(id.ToString());
                    }
                }
                return ids.Count > 0 ? string.Join(",", ids) : "NULL";
            }

            /// <summary>
            /// Adds the ProductCust join as CPC only when the active view shows a CPC custom
            /// column. It is placed at {2}, after the prod join whose intProductId it uses.
            /// </summary>
            private string CustomColumnsJoin()
            {
                if (!((ProductDetailObjectsTabGrid) _grid).ActiveView.IsAnyCustomColumnVisible("CPC"))
                {
                    return "";
                }
                return "left join ProductCust CPC on CPC.ProductId = prod.intProductId";
            }

            /// <summary>
            /// True only for a value above 0, so null, 0 and negative ids leave out both the
            /// organization join and its where test.
            /// </summary>
            private bool UseOrganizationFilter()
            {
                return ((ProductDetailObjectsTabGrid)_grid).OrganizationId.HasValue && ((ProductDetailObjectsTabGrid)_grid).OrganizationId > 0;
            }

            /// <summary>
            /// Null and empty text both leave the cost-center test out of the query.
            /// </summary>
            private bool UseCostCenterFilter()
            {
                return !string.IsNullOrEmpty(((ProductDetailObjectsTabGrid)_grid).CostCenter);
            }

            /// <summary>
            /// base.WrapQuery runs first and the temp-table batch is then put in front of its
            /// result, so the #t setup stays outside the wrapping.
            /// </summary>
            protected override void WrapQuery()
            {
                base.WrapQuery();
                WrapQueryWithTempTable();
            }

            protected override void WrapQueryForPossibleValues()
            {
                // The possible-values query also contains the join on #t, so it gets the same
                // batch in front.
                base.WrapQueryForPossibleValues();
                WrapQueryWithTempTable();
            }

            /// <summary>
            /// This puts a batch before the wrapped query that drops and recreates #t, so the "left
            /// join #t chc" inside it resolves. It is filled with the child count of each parent
            /// node, and nodes without children come out as 0 through isnull.
            /// </summary>
            private void WrapQueryWithTempTable()
            {
                // Counts only direct children through lintParentId. For example, a node that three
                // nodes name as their parent gets ChildCnt 3. The drop check lets the batch run
                // again on a session where #t still exists, and the existing query text follows
                // the insert, so #t is filled before that query runs.
                _query = string.Format(@" 
if exists (select 1 where object_id('tempdb..#t') is not null) drop table #t
create table #t(id int primary key, ChildCnt int)
insert #t
select
	n.lintParentId,
	count(1) ChildCnt
from tblNode n
where n.lintParentId is not null
group by n.lintParentId{0}", _query);
            }
        }

        /// <summary>
        /// Column ids for this grid. Each member's name is used through ToString as the rowData key
        /// and must match an alias in the query, so renaming a member breaks that lookup. The
        /// explicit values keep the numbering independent of member order.
        /// </summary>
        public enum ColumnIds
        {
            ObjectName = 0,
            txtDetProductName = 1,
            txtDetProductVersion = 2,
            bolTrial = 3,
            txtSharedLicComputer = 4,
            coUnused0 = 5,
            txtDetProductId = 6,
            LicType = 7,
            ActivationKey = 8,
            txtInvoice = 9,
            Unused1 = 10,
            Unused2 = 11,
            txtLicProductName = 12,
            txtInstProductName = 13,
            txtInventoryNum = 14,
            txtDepartment = 15,
            txtDetCDKey = 16,
            Unused3 = 17,
            dteInstalled = 18,
            sInstalledPerson = 19,
            Unused4 = 20,
            Unused5 = 21,
            sProfileStatus = 22,
            sLicenseStatus = 23,
            sErrorMsg = 24,
            txtPath = 25,
            sLicenceNote = 26,
            sSuperiorObject = 27,
            LicCreatedPerson = 28,
            LicCreatedDate = 29,
            LicKind = 30,
            AssignedPerson = 31,
            AssignedDate = 32,
            txtLicName = 33,
            dteCreated = 34,
            SentDate = 35,
            NextSendDate = 36,
            SequenceNum = 37,
            Product = 38,
            RecordKind = 39,
            SubNodesCount = 40,
            LicOrganization = 41,
            LicensesCount = 42,
            Unused6 = 43,
            cCheckBoxSelect = 44
        }
    }
}
