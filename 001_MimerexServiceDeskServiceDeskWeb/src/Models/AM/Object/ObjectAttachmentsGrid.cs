/*
 * Lists the files tied to one object in a grid, merging three sources in one SQL query: documents
 * linked to the object, notes on the object, and files attached to it directly. The grid keeps the
 * object id in EntityId. Each select response reads that id back from the grid when it builds its
 * query, along with the current person's id. The first load runs a response synchronously and
 * stores the id in its additional parameters, while later "select" callbacks run a new response
 * asynchronously.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class ObjectAttachmentsGrid : AttachmentsGrid
    {
        /// <summary>
        /// The backslash is escaped, so the stored value holds a single backslash between the two
        /// parts.
        /// </summary>
        public const string PROFILE_NAME = "AM\\ObjectAttachmentsGrid";

        public ObjectAttachmentsGrid(int objectId)
        {
            EntityId = objectId;
        }

        /// <summary>
        /// Throws KeyNotFoundException when "EntityId" is absent and FormatException when its value
        /// is not an integer; "42" gives an object id of 42.
        /// </summary>
        public ObjectAttachmentsGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["EntityId"]))
        {
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            ObjectAttachmentsSelectResponse response = new ObjectAttachmentsSelectResponse(this, ctx);
            response.Execute();

            // Set after Execute, so the id travels with the response under the same key the
            // dictionary constructor parses.
            response.AdditionalParameters["EntityId"] = EntityId.ToString();

            return response;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Builds the response without running it, unlike InitialSelect and
            // HandleCallbackAsync.
            return new ObjectAttachmentsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse result = null;

            // Returns null for a null model and for any callback name other than "select".
            if (model == null) return result;

            if (model.callback == "select")
            {
                result = new ObjectAttachmentsSelectResponse(model, this, ctx);
                await result.ExecuteAsync();
            }

            return result;
        }

        public class ObjectAttachmentsSelectResponse : SelectCallbackResponse
        {
            public ObjectAttachmentsSelectResponse(ObjectAttachmentsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public ObjectAttachmentsSelectResponse(CallbackModel model, ObjectAttachmentsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // SourceId tags each branch: 0 for documents linked through NodeDocument, 1 for
                // notes, 2 for files on the node itself. Columns a branch lacks are null so the
                // selects line up for union all, which keeps duplicate rows. Only the first branch
                // checks read rights: the derived table lists folders readable by a person
                // directly or through a role. SourceName joins IdNumber and Name, so 'A-1' and
                // 'Pump' give 'A-1 Pump', a null IdNumber gives 'Pump', and both null give ''.
                _query =
                        $@"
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

                // Both constructors accept only an ObjectAttachmentsGrid as the grid, which this
                // cast relies on.
                _whereParameters.Add("objectId", ((ObjectAttachmentsGrid)this._grid).EntityId, DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }
        }
    }

}
