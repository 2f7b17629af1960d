using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.Common.Repository
{
    public class DocumentRepository : IDocumentRepository
    {
        /// <summary>
        /// A link is stored with its address; a file with its content.
        /// </summary>
        public int Insert(IAttachment attachment, int? createdByPersonId = null)
        {
            byte[] content = null;
            if (string.IsNullOrEmpty(attachment.Url))
            {
                using (var stream = attachment.GetStream())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    content = buffer.ToArray();
                }
            }
            return Insert(new tDocument
            {
                sDocument = attachment.Name,
                sDocumentContentType = attachment.ContentType,
                oDocument = content,
                Url = attachment.Url,
                EmbededImage = attachment.EmbeddedImage,
                Created = DateTime.UtcNow,
                CreatedByPersonId = createdByPersonId
            });
        }

        public int Insert(tDocument document)
        {
            if (document.Created == null)
            {
                document.Created = DateTime.UtcNow;
            }
            using (var scope = ConnectionScope.Get())
            {
                return (int)scope.Connection.Insert(document, scope.Transaction);
            }
        }

        public void Remove(IEnumerable<int> documentIds)
        {
            var ids = documentIds?.ToList();
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("DELETE FROM tDocument WHERE iDocumentId IN @ids", new { ids }, scope.Transaction);
            }
        }

        public IEnumerable<tDocument> GetByAMDocumentId(int amDocumentId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tDocument>("SELECT * FROM tDocument WHERE AMDocumentId = @amDocumentId ORDER BY iDocumentId",
                    new { amDocumentId }, scope.Transaction).ToList();
            }
        }
    }
}
