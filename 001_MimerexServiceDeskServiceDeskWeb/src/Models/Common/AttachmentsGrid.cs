/*
 * Shows one grid of files for a single entity, gathered from three places: document records linked
 * to it, notes on it, and files attached to it directly. A constructor declares the columns and
 * loads the saved state. A select callback or InitialSelect then builds an
 * AttachmentsSelectResponse, whose FormatQuery unions the three sources into one row set filtered
 * by EntityId and the current person. CustomViewParameters then turns each row's raw and hidden
 * data columns into cell parameters: download or open links, localized source text, links to the
 * source and document-type icons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common
{
    public class AttachmentsGrid : WebGrid
    {
        /// <summary>
        /// Member names match the SQL aliases in FormatQuery and the column names tested in
        /// CustomViewParameters; cCheckBoxSelect is the selection checkbox column, not a query
        /// column.
        /// </summary>
        public enum ColumnIds
        {
            Name,
            Date,
            Source,
            SourceName,
            DocumentType,

            cCheckBoxSelect
        }

        /// <summary>
        /// The numbers match the literal SourceId values (0, 1, 2) that each branch of the query
        /// emits, so renumbering one side breaks the Source, SourceName and DocumentType cells.
        /// </summary>
        public enum AttachmentsSource
        {
            Document = 0,
            Note = 1,
            Attachment = 2
        }

        public const string PROFILE_NAME = "AM\\ObjectAttachmentsGrid";

        public int EntityId { get; set; }

        public AttachmentsGrid()
            :base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Same setup as the parameterless constructor, but with the entity set before state is
        /// loaded.
        /// </summary>
        public AttachmentsGrid(int entityId)
            :base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            EntityId = entityId;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Reads the entity from the same "EntityId" key that InitialSelect writes into
        /// AdditionalParameters.
        /// </summary>
        public AttachmentsGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            if (additionalData.ContainsKey("EntityId"))
            {
                // int.Parse throws FormatException if the value is not an integer.
                EntityId = int.Parse(additionalData["EntityId"]);
            }
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The grid starts empty; rows come from InitialSelect or a later "select" callback.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;    // don't initialize results at the beginning
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_ObjectAttachmentsGrid_StateString));
        }

        /// <summary>
        /// Runs the query synchronously, then puts EntityId into the response's additional
        /// parameters under the key the dictionary constructor reads.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            AttachmentsSelectResponse resp = new AttachmentsSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["EntityId"] = EntityId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AttachmentsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model gives null, and any callback name other than "select" also returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new AttachmentsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Builds the view parameters for one cell from the row's values, including the hidden data
        /// columns declared in DeclareColumns; columns and cases not handled here fall through to
        /// the base grid.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "Name")
            {
                UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
                string[] imageExtensions = new string[] { ".jpg", ".gif", ".png", ".bmp", ".jpeg", ".pdf" };
                string name = (string)rowData["Name"];
                string linkUrl = (string)rowData["LinkUrl"];
                // A name ending in one of these extensions (case-insensitive), or any row with its
                // own LinkUrl, opens in a new tab. For example, "scan.PDF" gives openNewTab true
                // and download false, while "report.docx" without a LinkUrl gives download true.
                bool openInNewTab = (StringLib.EndsWithAnyIgnoreCase(name, imageExtensions)) || !string.IsNullOrEmpty(linkUrl);
                // Rows without a DocumentId skip this branch and get the base grid's parameters.
                if (rowData["DocumentId"] != null)
                    return new Dictionary<string, object>
                    {
                        { "text", name },
                        { "url", string.IsNullOrEmpty(linkUrl) ? urlHelper.DefaultAction("Get", "Document", new { id = (int)rowData["DocumentId"], download = !openInNewTab }) : linkUrl },
                        { "openNewTab", openInNewTab },
                        { "hiddenLink", false }
                    };
            }
            if (dbColumn == "Source")
            {
                string sourceText = string.Empty;
                Dictionary<string, object> output = new Dictionary<string, object>();
                // An unknown SourceId leaves the text empty rather than throwing.
                switch((int)rowData["SourceId"])
                {
                    case (int)AttachmentsSource.Document:
                        sourceText = Localization.Document;
                        break;
                    case (int)AttachmentsSource.Note:
                        sourceText = Localization.Note;
                        break;
                    case (int)AttachmentsSource.Attachment:
                        sourceText = Localization.Attachment;
                        break;
                }
                output.Add("value", sourceText);
                return output;
            }
            if (dbColumn == "SourceName")
            {
                UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
                // Only rows from AM documents link to the document page by ElementId; note and
                // attachment rows show plain text, because showLink is false and the url is empty.
                bool documentSource = ((int)rowData["SourceId"]) == (int)AttachmentsSource.Document;
                return new Dictionary<string, object>
                    {
                        { "text", (string)rowData["SourceName"] },
                        { "url", documentSource ? urlHelper.DefaultAction("Index", "AMDocument", new { id = (int)rowData["ElementId"] }) : "" },
                        { "openNewTab", true },
                        { "showLink", documentSource },
                        { "hiddenLink", false }
                    };
            }
            if (dbColumn == "DocumentType")
            {
                // Non-document rows have no type, so they fall through to the base grid.
                if (((int)rowData["SourceId"]) == (int)AttachmentsSource.Document)
                {
                    Dictionary<string, object> output = new Dictionary<string, object>();
                    List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();
                    AMDocumentTypes documentType = (AMDocumentTypes)System.Convert.ToInt32(rowData["DocumentTypeId"]);
                    // One icon tuple per cell: icon name, an empty middle value and the type's
                    // display name.
                    icons.Add(new Tuple<string, string, string>(AMDocumentDetailInfoModel.GetTypeIcon(documentType), null, AMDocumentDetailInfoModel.GetTypeName(documentType)));
                    output.Add("icons", icons);
                    return output;
                }
                
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn<ColumnIds>(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Date, ColumnIds.Date, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Source, ColumnIds.Source, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.SourceName, ColumnIds.SourceName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.DocumentType, ColumnIds.DocumentType, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    
            // Hidden data columns: they are not shown, but CustomViewParameters reads their values
            // from rowData.
            AddDataColumn("DocumentId");
            AddDataColumn("LinkUrl");
            AddDataColumn("ElementId");
            AddDataColumn("SourceId");
            AddDataColumn("DocumentTypeId");
        }

        public override string DefaultSortExpression()
        {
            // Newest first; [Date] is the alias shared by all three branches of the query.
            return "[Date] DESC";
        }

        public class AttachmentsSelectResponse : SelectCallbackResponse
        {
            public AttachmentsSelectResponse(AttachmentsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            public AttachmentsSelectResponse(CallbackModel model, AttachmentsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // Three branches joined by union all, each with the same column list in the same
                // order. The first branch takes AM documents linked to the node, skipping removed
                // documents and removed links. It keeps a row only if the current person may read
                // its folder, either directly or through a role. The second takes files attached
                // to notes on the node, and the third takes files attached to the node itself.
                // @personId appears only in the first branch. The distinct subquery yields one row
                // per folder and person, so rights granted both directly and through a role do not
                // duplicate a document. For SourceName, IdNumber "D-12" and Name "Contract" give
                // "D-12 Contract"; a null IdNumber gives just the name.
                _query = $@"
                select
	                doc.sDocument [Name],
                    doc.iDocumentId DocumentId,
                    doc.Url LinkUrl,
	                amdoc.CreatedDate [Date],
	                'Document' Source,
	                0 SourceId,
                    amdoc.id ElementId,
	                case when amdoc.IdNumber is null then '' else amdoc.IdNumber + ' ' end + isnull(amdoc.Name, '') SourceName,
	                dict.txtText DocumentType,
                    amdoc.lintDocumentKindId DocumentTypeId
                from tblDocument amdoc
                join tDocument doc on doc.AMDocumentId = amdoc.id
                join NodeDocument nd on nd.AMDocumentId = amdoc.id
                join tblDict dict on dict.lintDocumentKindId = amdoc.lintDocumentKindId
                join (
					select distinct
						dfr.DocumentFolderId,
						coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
					from DocumentFolderRight dfr
						left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
					where dfr.CanRead=1
				) dr on dr.DocumentFolderId=amdoc.DocumentFolderId and dr.PersonId=@personId
                where nd.lintNodeId = @objectId 
                    and amdoc.dteRemoved is null
                    and nd.RemovedDate is null

                union all

                select
	                doc.sDocument [Name],
                    doc.iDocumentId DocumentId,
                    doc.Url LinkUrl,
	                note.dteDateTime [Date],
	                'Note' Source,
	                1 SourceId,
                    null ElementId,
	                note.txtSubject SourceName,
	                null DocumentType,
                    null DocumentTypeId
                from tblNotice note
                join tDocument doc on doc.AMNoticeId = note.intNoticeId
                where note.lintNodeId = @objectId and note.RemovedDate is null

                union all

                select
	                doc.sDocument [Name],
                    doc.iDocumentId DocumentId,
                    doc.Url LinkUrl,
	                doc.Created [Date],
	                'Attachment' Source,
	                2 SourceId,
                    null ElementId,
	                null SourceName,
	                null DocumentType,
                    null DocumentTypeId
                from tDocument doc
                where doc.NodeId = @objectId
                ";

                // _grid is the AttachmentsGrid passed to the constructor, so the cast holds.
                _whereParameters.Add("objectId", ((AttachmentsGrid)_grid).EntityId, DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }
        }
    }
}
