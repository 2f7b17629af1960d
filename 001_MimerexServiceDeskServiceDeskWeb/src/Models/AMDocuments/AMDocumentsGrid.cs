/*
 * Lists documents in a web grid, limited to documents whose folder the current person may read,
 * with signing details and counts of linked objects and licenses. The constructor declares the
 * columns and then loads the saved grid state. The initial select and each "select" callback run
 * through the nested DocumentsSelectResponse, which builds the SQL and binds the person id and the
 * show-removed switch. RowClass and CustomViewParameters then shape each row and the type and
 * published-date cells, using hidden data columns that the query returns next to the visible ones.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AMDocuments
{
    public class AMDocumentsGrid : WebGrid
    {
        /// <summary>
        /// Several members, such as TransferConfirmTypeName, SignedByText, DocumentFolder,
        /// LinkedObjectsCnt and LinkedLicensesCnt, match aliases computed in the query below, so a
        /// renamed member or alias needs the matching change on the other side.
        /// </summary>
        public enum ColumnIds
        {
            txtDocumentKind,
            IdNumber,
            CreatedDate,
            txtLink,
            txtResellerCompany,
            txtSrcNodeName,
            txtDestNodeName,
            txtMemo,
            txtIdNumber2,
            sCreatedPersonName,
            dteRemoved,
            sRemovedPersonName,
            TransferConfirmTypeName,
            SignDate,
            SignedByText,
            SignComputer,
            DocumentFolder,
            Name,
            IssuedDate,
            LinkedObjectsCnt,
            LinkedLicensesCnt,
            cCheckBoxSelect,
        }

        public const string PROFILE_NAME = "Console\\EnumDlg3";

        public AMDocumentsGrid() : base(PROFILE_NAME)
        {
            ProfileType = GridProfileType.AM;

            AllowHighlight = true;
            AllowClickToUrl = true;

            // Columns are declared before LoadState runs, so the state being loaded has the full
            // column set to apply to.
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Runs the default constructor first, so ShowRemoved from additionalData overrides
        /// whatever LoadState set; without the key the loaded value stays. bool.Parse accepts
        /// "true" or "false" in any case and throws FormatException on anything else, and a null
        /// dictionary fails at ContainsKey.
        /// </summary>
        public AMDocumentsGrid(Dictionary<string, string> additionalData)
            : this()
        {
            if (additionalData.ContainsKey("showRemoved")) ShowRemoved = bool.Parse(additionalData["showRemoved"]);
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // Default state comes from a localized state string rather than from stored profile
            // data.
            LoadState(WebGrid.GetStateString(Localization.Asset_Documents_StateString));
        }

        /// <summary>
        /// Executes the query synchronously before returning, unlike GetSelCallRes, which hands
        /// back a response that has not run yet.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new DocumentsSelectResponse(this, ctx);
            response.Execute();
            return response;
        }

        /// <summary>
        /// The returned response is not executed here; the caller has to run it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DocumentsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model, or any callback name other than "select", yields a null response.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response = null;
            if (model == null) return null;
            if (model.callback == "select")
            {
                response = new DocumentsSelectResponse(model, this, ctx);
                // The cast always holds because the response was created as
                // DocumentsSelectResponse on the line above.
                await ((DocumentsSelectResponse)response).ExecuteAsync();
            }
            return response;
        }

        #region Grid methods

        /// <summary>
        /// Relies on the hidden "dteRemoved" data column declared in DeclareColumns; a removed
        /// document gets the closed-row style, and the trailing space lets further classes be
        /// appended.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string str = "";
            if (rowData["dteRemoved"] != null)
                str += "grid-ticket-closed ";
            return str;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Only the presence of the "formatWithoutTime" key matters, since its value is null,
            // and it is passed to the DateTimeCell view with the raw date.
            if (dbColumn == "IssuedDate") {
                return new Dictionary<string, object> {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }

            if (dbColumn == "txtDocumentKind") {
                var result = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();
                // The kind comes from the hidden "lintDocumentKindId" column; a null reference
                // converts to 0 before the enum cast.
                var kind = (AMDocumentTypes)Convert.ToInt32(rowData["lintDocumentKindId"]);

                // The tuple holds the icon, an empty middle slot and the type name, which
                // FabricIconStringCell receives under "icons".
                icons.Add(new Tuple<string, string, string>(AMDocumentDetailInfoModel.GetTypeIcon(kind), null, AMDocumentDetailInfoModel.GetTypeName(kind)));

                result.Add("icons", icons);
                return result;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // The selection checkbox is declared first, cannot be filtered, and is marked
            // permanent.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.Number, ColumnIds.IdNumber, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.txtDocumentKind, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ExternalDocumentNumber, ColumnIds.txtIdNumber2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Published, ColumnIds.IssuedDate, SqlDbType.DateTime, "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Created, ColumnIds.CreatedDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.CreatedbyPerson, ColumnIds.sCreatedPersonName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Deleted, ColumnIds.dteRemoved, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.DeletedBy, ColumnIds.sRemovedPersonName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Notes, ColumnIds.txtMemo, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Vendor, ColumnIds.txtResellerCompany, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.HandingOverPerson, ColumnIds.txtSrcNodeName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.PersonAccepting, ColumnIds.txtDestNodeName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SignedDate, ColumnIds.SignDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.SignedBy, ColumnIds.SignedByText, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SignedOnComputer, ColumnIds.SignComputer, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SignMethod, ColumnIds.TransferConfirmTypeName, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DocumentFolder, ColumnIds.DocumentFolder, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NumberOfAttachments, ColumnIds.txtLink, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NumberOfObjects, ColumnIds.LinkedObjectsCnt, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NumberOfLicenses, ColumnIds.LinkedLicensesCnt, SqlDbType.Int, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // Data columns travel with each row without being shown as grid columns: the removal
            // date for RowClass, the kind id for the type icon, and the folder permission flags
            // computed per person in the query.
            AddDataColumn("id");
            AddDataColumn("dteRemoved", false);
            AddDataColumn("lintDocumentKindId", false);
            AddDataColumn("changePermission", false);
            AddDataColumn("removePermission", false);
        }

        public override string DefaultSortExpression()
        {
            // Newest documents come first when no other sort is chosen.
            return "CreatedDate DESC";
        }

        #endregion

        public class DocumentsSelectResponse : SelectCallbackResponse
        {
            public DocumentsSelectResponse(AMDocumentsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public DocumentsSelectResponse(CallbackModel model, AMDocumentsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// The derived table DF keeps only folders where the person has CanRead, either through
            /// a direct right or through a role, and the inner join then drops documents in any
            /// other folder. Grouping by folder and taking max turns several matching rights into
            /// one flag each. For example, a direct read-only right plus a role right with
            /// CanModify = 1 gives changePermission = 1. A right without CanRead never counts,
            /// because the WHERE filters it out before grouping. SignedByText falls back to the
            /// signing person's name when SignedBy is null. TransferConfirmTypeName is filled only
            /// for document kind 2.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = string.Format(@"
                    SELECT
	                    D.*,
	                    (CASE intDocumentKindId WHEN 2 THEN TCT.Name ELSE NULL END) AS TransferConfirmTypeName,
	                    case when D.SignedBy is not null then D.SignedBy else P.sPerson end AS SignedByText,
	                    DF.[Name] AS DocumentFolder,
	                    (SELECT COUNT(*) from NodeDocument nd where D.id = nd.AMDocumentId) AS LinkedObjectsCnt,
	                    (SELECT COUNT(*) from LicHistDocument lhd where D.id = lhd.AMDocumentId) AS LinkedLicensesCnt,
	                    DF.changePermission,
	                    DF.removePermission
	                FROM wDocument D
	                JOIN 
		                (select distinct 
			                df.[Name], 
			                df.id, 
			                max(case when dfr.CanModify = 1 then 1 else 0 end) changePermission, 
			                max(case when dfr.CanDelete = 1 then 1 else 0 end) removePermission
		                from DocumentFolder df 
		                join DocumentFolderRight dfr on dfr.DocumentFolderId = df.id
		                left join tRolePerson rp on rp.liRolePersonRoleId = dfr.RoleId
		                where (dfr.PersonId = @personId or rp.liRolePersonPersonId = @personId) and dfr.CanRead = 1
		                group by [Name], df.id) DF 
	                on DF.id = D.DocumentFolderId
	                LEFT JOIN TransferConfirmType TCT ON TCT.id = D.TransferConfirmTypeId
	                LEFT JOIN tPerson P ON P.iPersonId = D.SignPersonId
                    WHERE (D.dteRemoved is null or @showRemoved = 1)");

                // Both values are bound as parameters: the id of the signed-in person drives the
                // folder-rights filter, and the grid's ShowRemoved flag makes "@showRemoved = 1"
                // include removed documents as well.
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
            }
        }
    }
}
