using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    /// <summary>
    /// Grid of the files of the documents linked to one license (LicHistDocument), in the columns of
    /// the attachments grid; EntityId is the license's id.
    /// </summary>
    public class SoftwareLicenseDetailAttachmentsGrid : AttachmentsGrid
    {
        public SoftwareLicenseDetailAttachmentsGrid(int softwareLicenseId) : base(softwareLicenseId) { }

        /// <summary>
        /// Callback entry point; "EntityId" holds the license's id.
        /// </summary>
        public SoftwareLicenseDetailAttachmentsGrid(Dictionary<string, string> additionalData) : base(additionalData) { }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new LicenseAttachmentsSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["EntityId"] = EntityId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new LicenseAttachmentsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == CallbackModel.Callbacks.SELECT)
            {
                resp = new LicenseAttachmentsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public class LicenseAttachmentsSelectResponse : AttachmentsSelectResponse
        {
            public LicenseAttachmentsSelectResponse(SoftwareLicenseDetailAttachmentsGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public LicenseAttachmentsSelectResponse(CallbackModel model, SoftwareLicenseDetailAttachmentsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// The document rows of the attachments grid, for the documents linked to the license
            /// that are not removed and lie in a folder the person may read.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = $@"
                select
	                doc.sDocument [Name],
                    doc.iDocumentId DocumentId,
                    doc.Url LinkUrl,
	                amdoc.CreatedDate [Date],
	                'Document' Source,
	                {(int)AttachmentsSource.Document} SourceId,
                    amdoc.id ElementId,
	                case when amdoc.IdNumber is null then '' else amdoc.IdNumber + ' ' end + isnull(amdoc.Name, '') SourceName,
	                dict.txtText DocumentType,
                    amdoc.lintDocumentKindId DocumentTypeId
                from LicHistDocument lhd
                join tblDocument amdoc on amdoc.id = lhd.AMDocumentId
                join tDocument doc on doc.AMDocumentId = amdoc.id
                join tblDict dict on dict.lintDocumentKindId = amdoc.lintDocumentKindId
                join (
					select distinct
						dfr.DocumentFolderId,
						coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
					from DocumentFolderRight dfr
						left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
					where dfr.CanRead=1
				) dr on dr.DocumentFolderId=amdoc.DocumentFolderId and dr.PersonId=@personId
                where lhd.LicHistId = @softwareLicenseId
                    and amdoc.dteRemoved is null";

                _whereParameters.Add("softwareLicenseId", ((SoftwareLicenseDetailAttachmentsGrid)_grid).EntityId, DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            }
        }
    }
}
