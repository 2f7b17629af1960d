/*
 * Extends the stored document record so its content can come from another document row given by
 * OriginalId, from memory, or from a file on disk. It also saves the record linked to its owning
 * act, article, template or other object. GetStream tries those sources in that order, and the
 * oDocument getter reads the result lazily into memory. SaveAttachments inserts a new row or
 * updates an existing one; when OriginalId is set and no bytes are loaded, the insert copies the
 * content from the original row in SQL.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore
{
    public class StreamedDocument : tDocument
    {
        public StreamedDocument() : base()
        {

        }

        /// <summary>
        /// Copies only the name, content type and URL, leaving oDocument unset, so the content is
        /// resolved later through GetStream.
        /// </summary>
        public StreamedDocument(tDocument info)
        {
            this.sDocument = info.sDocument;
            this.sDocumentContentType = info.sDocumentContentType;
            this.Url = info.Url;
        }

        public StreamedDocument(DocumentsDuplicity info)
        {
            this.sDocument = info.name;
            this.sDocumentContentType = info.contentType;
            this.Url = info.url;
        }

        public override string sDocumentContentType
        {
            get
            {
                // A missing content type is reported as the generic binary type, so this getter
                // never returns null.
                return base.sDocumentContentType ?? "application/octet-stream";
            }

            set
            {
                base.sDocumentContentType = value;
            }
        }

        [ScriptIgnore]
        public override byte[] oDocument
        {
            get
            {
                // The content is read only once: the first get fills base.oDocument from
                // GetStream, and later gets return that array. When no source exists, it stays
                // null and null is returned.
                if (base.oDocument == null)
                {
                    using (var stream = GetStream())
                    if (stream != null)
                    {
                        base.oDocument = new byte[stream.Length];
                        stream.ReadAllBuffered(base.oDocument);
                    }
                }
                return base.oDocument;
            }
            set { base.oDocument = value; }
        }

        public Stream GetStream()
        {
            // With an original id, the content is cached in FilePath. A missing path gets a new
            // temp file, and an existing file is reused without reading the database again.
            if (OriginalId.HasValue)
            {
                if (FilePath == null || !File.Exists(FilePath))
                {
                    if (FilePath == null)
                        FilePath = Path.GetTempFileName();

                    using (var scope = ConnectionScope.Get())
                    {
                        var d = scope.Connection.Get<tDocument>(OriginalId.Value, scope.Transaction);
                        // If the original row or its content is gone, OriginalId is cleared so
                        // that later calls use the other sources, and this call returns null.
                        if (d == null || d.oDocument == null)
                        {
                            OriginalId = null;
                            return null;
                        }
                        File.WriteAllBytes(FilePath, d.oDocument);
                    }
                }
                // Read-only shared access lets several readers open the cached file at the same
                // time.
                return File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            else if (base.oDocument != null)
                return new MemoryStream(base.oDocument);
            // validace existence documentu
            else if (FilePath != null && File.Exists(FilePath))
                return File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return null;
        }

        private void insertDocument(ScopeInfo scope)
        {
            scope.Connection.Insert<tDocument>(this, scope.Transaction);

            // The insert wrote no content, so it is copied here inside the same transaction,
            // straight from the original row and without loading it into memory.
            if (OriginalId.HasValue && base.oDocument == null)
            {
                string sql = @"
                    UPDATE tDocument SET 
                        oDocument=(
                            SELECT oDocument 
                            FROM tDocument 
                            WHERE iDocumentId=@orig
                        ) 
                    WHERE iDocumentId=@id";

                scope.Connection.Execute(sql, new { orig = OriginalId, id = iDocumentId }, scope.Transaction);
            }
        }

        public string FilePath { get; set; }

        public int? OriginalId { get; set; }

        /// <summary>
        /// Saves the document and returns its id. A new document (id 0) is linked to the owner
        /// given by type and id and inserted in a transaction that rolls back and rethrows on
        /// failure; an existing document is updated in place.
        /// </summary>
        public int SaveAttachments(Database.tAct.HtmlObjectType type, int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (iDocumentId == 0)
                {
                    try
                    {
                        scope.BeginTransaction();

                        switch (type)
                        {
                            case Database.tAct.HtmlObjectType.Act:
                                // A non-positive id leaves the act link as it was.
                                if (id > 0)
                                    liDocumentActId = id;
                                // Strips any directory part from the name; for example,
                                // dir\sub\a.png becomes a.png. A backslash at index 0 is left in
                                // place.
                                var position = sDocument.LastIndexOf('\\');
                                if (position > 0)
                                    sDocument = sDocument.Remove(0, position = position + 1);
                                break;
                            case Database.tAct.HtmlObjectType.Signature:
                                EmailSignatureId = id;
                                break;
                            case Database.tAct.HtmlObjectType.KB:
                                liDocumentArticleId = id;
                                break;
                            case Database.tAct.HtmlObjectType.News:
                                NewsId = id;
                                break;
                            case Database.tAct.HtmlObjectType.Template:
                                TicketTemplateId = id;
                                break;
                            case Database.tAct.HtmlObjectType.PrintTemplate:
                                PrintReportTemplateId = id;
                                break;
                            case Database.tAct.HtmlObjectType.SolverInstruction:
                                SolverInstructionsTicketStateId = id;
                                break;
                            case Database.tAct.HtmlObjectType.MainPageBackground:
                            case Database.tAct.HtmlObjectType.CompanyLogo:
                                // Uses the same path stripping as for acts, reusing the variable
                                // that the switch sections share.
                                position = sDocument.LastIndexOf('\\');
                                if (position > 0)
                                    sDocument = sDocument.Remove(0, position = position + 1);
                                break;
                            // Other types are saved without any owner link being set here.
                            default:
                                break;
                        }

                        insertDocument(scope);

                        scope.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        scope.RollbackTransaction();
                        throw;
                    }
                }
                else
                    scope.Connection.Update<tDocument>(this, scope.Transaction);
            }

            return iDocumentId;
        }
    }
}
