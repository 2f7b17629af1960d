/*
 * Defines the grid that lists the licenses linked to one asset document. The constructor declares
 * the columns and then loads the grid state. The initial select and select callbacks both go
 * through the nested response class. That class builds SQL over tblLicHist rows joined to the
 * document and, for people who are not AM admins, limited by read rights. The document id is
 * carried between requests in the amDocumentId parameter, which the dictionary constructor parses
 * to rebuild the grid.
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
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentDetailLicensesGrid : WebGrid
	{
		public const string PROFILE_NAME = @"AM\DocumentLicensesGrid";

		public int AMDocumentId { get; set; }

		public AMDocumentDetailLicensesGrid(int amDocumentId) : base(PROFILE_NAME)
		{
            // AMDocumentId is set first, because the select response reads it from the grid to
            // fill the @amDocumentId query parameter.
            AMDocumentId = amDocumentId;
            AllowHighlight = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
		}

        /// <summary>
        /// Rebuilds the grid from callback data by parsing the string under amDocumentId, so "42"
        /// becomes 42. A missing key throws KeyNotFoundException and a non-numeric value throws
        /// FormatException, both before the main constructor runs.
        /// </summary>
        public AMDocumentDetailLicensesGrid(Dictionary<string, string> additionalData) : this(Int32.Parse(additionalData["amDocumentId"])) { }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_DocumentObjectsGrid_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // The document id is stored under amDocumentId before the query runs. This is the same
            // key the dictionary constructor parses.
            var res = new AMDocumentDetailLicensesGridSelectResponse(this, ctx);
            res.AdditionalParameters["amDocumentId"] = AMDocumentId.ToString();
            res.Execute();
            return res;
        }

        /// <summary>
        /// Returns the response without running it, unlike InitialSelect and HandleCallbackAsync,
        /// which both execute theirs.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AMDocumentDetailLicensesGridSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model returns null instead of throwing. Any callback name other than select
            // also returns null, because resp is never assigned.
            if (model == null) return null;
            switch (model.callback)
            {
                case "select":
                    resp = new AMDocumentDetailLicensesGridSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
                default:
                    break;
            }
            return resp;
        }

        /// <summary>
        /// The header column names below match the column names selected in FormatQuery, for
        /// example txtLicName, LicType and FullName.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect, txtLicName, LicenseCount, dteDate,
            dteDateExpire, dteUpgradeTo, LicType, empty, LicKind, txtActivationKey, txtInventoryNum, txtDepartment,txtName, FullName, txtProductType
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            #region Header
            // Every header column is sortable and left-aligned, has a localized caption, and is
            // typed with the SqlDbType of its query column.
            AddDbColumn<ColumnIds>(Localization.LicenseName, ColumnIds.txtLicName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Count, ColumnIds.LicenseCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ValidFrom, ColumnIds.dteDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ValidTo, ColumnIds.dteDateExpire, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.UpgradeTo, ColumnIds.dteUpgradeTo, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.LicenseType, ColumnIds.LicType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
			AddDbColumn<ColumnIds>(Localization.QuantityUnit, ColumnIds.LicKind, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ActivationKey, ColumnIds.txtActivationKey, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
			AddDbColumn<ColumnIds>(Localization.AssetNumber, ColumnIds.txtInventoryNum, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
			AddDbColumn<ColumnIds>(Localization.CostCenter, ColumnIds.txtDepartment, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Organization, ColumnIds.txtName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Product, ColumnIds.FullName, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.ProductType, ColumnIds.txtProductType, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
         
            #endregion

			// intLicHistId, the first column the query selects, is added as a data column outside
			// the header set, so each grid row carries its license history id.
			AddDataColumn("intLicHistId", true);
        }

        /// <summary>
        /// Builds the grid's SQL. One constructor serves the initial load with the grid alone; the
        /// other serves a callback and also takes the posted CallbackModel.
        /// </summary>
        public class AMDocumentDetailLicensesGridSelectResponse : SelectCallbackResponse
        {
            public AMDocumentDetailLicensesGridSelectResponse(AMDocumentDetailLicensesGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public AMDocumentDetailLicensesGridSelectResponse(CallbackModel model, AMDocumentDetailLicensesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Licenses reach the document through an inner join on LicHistDocument, so only
                // licenses linked to it appear. Kind, type, product, product type and organization
                // use left joins, so a license missing any of these still shows, with nulls. The
                // RightsJoin text is inserted after LH is in scope.
                _query = @"
			select intLicHistId,txtLicName, 
							  LicenseCount, 
								   dteDate,
							 dteDateExpire,
							  dteUpgradeTo,
								LK.LicKind,
								LT.LicType,
						  txtActivationKey,
						   txtInventoryNum,
						  LHD.AMDocumentId,
						  N.txtName,
						  txtDepartment,
						  P.FullName,
						  PT.txtProductType
			from tblLicHist LH
            join LicHistDocument LHD on LHD.LicHistId = LH.intLicHistId
                    " + RightsJoin() + @"
					left join LicKind LK on LK.id = LH.LicKindId
					left join LicType LT on LT.id = LH.LicTypeId
					left join tblProduct P on P.intProductId = LH.lintProductId
                    left join vProductType PT on PT.intProductTypeId = P.lintProductTypeId
					left join tblNode N on N.intNodeId = LH.OrganizationNodeId
                    where LHD.AMDocumentId = @amDocumentId";

                // Both values are passed as typed Int32 parameters rather than written into the
                // SQL text. The document id is read from the owning grid, cast back from the base
                // _grid field.
                _whereParameters.Add("amDocumentId", ((AMDocumentDetailLicensesGrid)_grid).AMDocumentId, DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }

            private string RightsJoin()
            {
                // AM admins get an empty string, so they see every license linked to the document.
                // Everyone else gets an inner join to vLicRight_Read, where ISNULL maps null node
                // ids on both sides to 0. A license with no organization then matches a right row
                // with no node, while a license on node 5 matches only a right on node 5 for
                // @personId.
                return PersonPrincipal.CurrentPerson.IsAMAdmin() ? "" : @"INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRR.PersonId = @personId";
            }
        }

		public override bool EmptyInitialSelect()
		{
			return true;
		}

		public override string DefaultSortExpression()
		{
			// By default the grid sorts on license name, the txtLicName column.
			return "txtLicName";
		}
	}
}
