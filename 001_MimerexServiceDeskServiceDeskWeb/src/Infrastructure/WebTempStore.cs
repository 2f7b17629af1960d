/*
 * Keeps temporary attachments on disk, one folder per uniqueId under the system temp path's
 * async-upload directory. Each entry has a random Guid and two files: the content under that Guid
 * and a JSON copy of its StreamedDocument with the .uploadinfo extension. The private Add creates
 * the folder, picks the Guid and writes the metadata, and every entry-creating method goes through
 * it. GetFiles, Get and the attachment builders find entries only by enumerating or opening those
 * metadata files. The CopyFrom methods create entries from tDocument rows in the database, and
 * CopyFromTicket also leaves its deduplication working list in the documents property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Net.Mail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Web.Helpers;
using System.Dynamic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.CodeDom;
using Dapper;
using Rebex.Mime.Headers;
using Rebex.Mime;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class WebTempStore : Models.DocumentsStore.ITemporaryDocumentsStore
    {
        /// <summary>
        /// Adapts one stored entry to the API attachment interface; each property reads the wrapped
        /// StreamedDocument when it is called, and UniqueName is the entry's Guid in this store.
        /// </summary>
        private class ApiAttachment : API.Common.Model.IAttachment
        {
            private Guid UniqueId;
            private StreamedDocument Document;

            public ApiAttachment(
                Guid UniqueId, StreamedDocument Document)
            {
                this.UniqueId = UniqueId;
                this.Document = Document;
            }

            public bool EmbeddedImage => Document.EmbededImage;

            public string Url => Document.Url;

            public string Name => Document.sDocument;

            public Guid UniqueName => UniqueId;

            public int? DocumentId => Document.iDocumentId;

            public string ContentType => Document.sDocumentContentType;

            public Stream GetStream()
            {
                return Document.GetStream();
            }
        }


        /// <summary>
        /// Only name and content type are taken; the content is handed to Add as a separate stream.
        /// </summary>
        public static tDocument DocumentFromPostedFile(HttpPostedFileBase postedFile)
        {
            return new tDocument()
            {
                sDocument = postedFile.FileName,
                sDocumentContentType = postedFile.ContentType
            };
        }

        /// <summary>
        /// Metadata is registered first so the folder exists and the new Guid is known before the
        /// content file is created under that same Guid; the returned id is the key later used by
        /// Get and Remove.
        /// </summary>
        public Guid Add(Guid uniqueId, tDocument document, Stream stream)
        {
            var sd = new StreamedDocument
            {
                sDocumentContentType = document.sDocumentContentType,
                sDocument = document.sDocument
            };

            var fileId = Add(sd, uniqueId);

            // This path is the same one the private Add stored in FilePath.
            var outStream
                = File.Create(Path.Combine(Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString()), fileId.ToString()));

            // Copies from the caller's stream at its current position; only the output file is
            // closed here.
            stream.CopyTo(outStream);
            outStream.Close();

            return fileId;
        }

        /// <summary>
        /// Every call makes a new Guid, so adding the same document twice gives two separate
        /// entries. FilePath is set before serializing so the JSON carries it.
        /// </summary>
        private Guid Add(StreamedDocument sd, Guid uniqueId)
        {
            var id = Guid.NewGuid();

            string tempPath = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            string filePath = Path.Combine(tempPath, id.ToString());
            sd.FilePath = filePath;

            // Readers list only .uploadinfo files, so a content file without this companion is
            // never seen by GetFiles or the attachment builders.
            StreamWriter Writer = File.CreateText(Path.Combine(tempPath, id.ToString() + ".uploadinfo"));
            Writer.Write(Json.Encode(sd));
            Writer.Close();

            return id;
        }

        /// <summary>
        /// A missing folder counts as success, and false comes only from an exception thrown while
        /// deleting the two files.
        /// </summary>
        public bool Remove(Guid uniqueId, Guid fileId)
        {
            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
                return true;

            try
            {
                File.Delete(Path.Combine(path, fileId.ToString()));
                File.Delete(Path.Combine(path, fileId.ToString() + ".uploadinfo"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false if any entry failed to delete or the folder is missing. Directory.Delete
        /// here is not recursive, so any leftover file, such as content without metadata, makes it
        /// throw and return false.
        /// </summary>
        public bool RemoveAllWithDirectory(Guid uniqueId)
        {
            if (!RemoveAll(uniqueId))
            {
                return false;
            }

            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
                return false;

            try
            {
                Directory.Delete(path);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps going after a failure so every entry is tried; the result is false if any single
        /// removal failed.
        /// </summary>
        public bool RemoveAll(Guid uniqueId)
        {
            bool result = true;
            foreach (var doc in GetFiles(uniqueId))
            {
                if (!Remove(uniqueId, doc.Key))
                {
                    result = false;
                };
            }
            return result;
        }

        /// <summary>
        /// Keys are parsed from the metadata file names; a missing folder gives an empty dictionary
        /// rather than an error.
        /// </summary>
        public Dictionary<Guid, StreamedDocument> GetFiles(Guid uniqueId)
        {

            Dictionary<Guid, StreamedDocument> all = new Dictionary<Guid, StreamedDocument>();

            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
            {
                return all;
            }

            foreach (string filepath in Directory.GetFiles(path, "*.uploadinfo"))
            {
                string id = Path.GetFileNameWithoutExtension(filepath);
                StreamedDocument sd = Json.Decode<StreamedDocument>(File.ReadAllText(filepath));

                all.Add(Guid.Parse(id), sd);
            }

            return all;
        }

        /// <summary>
        /// Builds System.Net.Mail attachments, opening one stream per entry through
        /// StreamedDocument.GetStream; these streams are not closed here.
        /// </summary>
        public IEnumerable<Attachment> GetAttachments(Guid uniqueId)
        {
            var mailAttachments = new List<Attachment>();

            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
            {
                return mailAttachments;
            }

            foreach (string filepath in Directory.GetFiles(path, "*.uploadinfo"))
            {
                string id = Path.GetFileNameWithoutExtension(filepath);
                StreamedDocument sd = Json.Decode<StreamedDocument>(File.ReadAllText(filepath));
                Attachment att = new Attachment(sd.GetStream(), sd.sDocument, sd.sDocumentContentType);
                mailAttachments.Add(att);

            }

            return mailAttachments;
        }

        /// <summary>
        /// Same enumeration as GetAttachments, but builds Rebex attachments with the
        /// AllowUnsafeFilenames option set before the content is assigned.
        /// </summary>
        public IEnumerable<Rebex.Mail.Attachment> GetAttachmentsRebex(Guid uniqueId)
        {
            var mailAttachments = new List<Rebex.Mail.Attachment>();

            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
            {
                return mailAttachments;
            }

            foreach (string filepath in Directory.GetFiles(path, "*.uploadinfo"))
            {
                string id = Path.GetFileNameWithoutExtension(filepath);
                StreamedDocument sd = Json.Decode<StreamedDocument>(File.ReadAllText(filepath));
                Rebex.Mail.Attachment att = new Rebex.Mail.Attachment() {
                    Options = MimeOptions.AllowUnsafeFilenames
                };
                att.SetContent(sd.GetStream(), sd.sDocument, sd.sDocumentContentType);
                mailAttachments.Add(att);

            }

            return mailAttachments;
        }

        /// <summary>
        /// Same as GetAttachmentsRebex but keyed by entry Guid, so callers can match each
        /// attachment with the keys from GetFiles or pass it to Remove.
        /// </summary>
        public Dictionary<Guid, Rebex.Mail.Attachment> GetAttachmentsRebexWithGuid(Guid uniqueId)
        {
            var mailAttachments = new Dictionary<Guid, Rebex.Mail.Attachment>();

            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path))
            {
                return mailAttachments;
            }

            foreach (string filepath in Directory.GetFiles(path, "*.uploadinfo"))
            {
                string id = Path.GetFileNameWithoutExtension(filepath);
                StreamedDocument sd = Json.Decode<StreamedDocument>(File.ReadAllText(filepath));
                Rebex.Mail.Attachment att = new Rebex.Mail.Attachment()
                {
                    Options = MimeOptions.AllowUnsafeFilenames
                };
                att.SetContent(sd.GetStream(), sd.sDocument, sd.sDocumentContentType);
                mailAttachments.Add(Guid.Parse(id), att);
            }

            return mailAttachments;
        }


        public IDictionary<Guid, StreamedDocument> CopyFromAct(Guid uniqueId, int actId, bool withEmbeddedImages = true)
        {
            var added = new Dictionary<Guid, StreamedDocument>();
            using (var cs = ConnectionScope.Get())
            {
                var q = cs.Connection.Query<tDocument>(@"
                SELECT iDocumentId, sDocument, sDocumentContentType, Url, liDocumentActId FROM tDocument WHERE liDocumentActId=@act AND (@includeEmbedded=1 OR EmbededImage=0)", new { act = actId, includeEmbedded = withEmbeddedImages }, cs.Transaction);

                foreach (tDocument db in q)
                {
                    var sd = new StreamedDocument(db);
                    sd.OriginalId = db.iDocumentId;
                    var id = Add(sd, uniqueId);
                    added.Add(id, sd);
                }
            }
            return added;
        }

        /// <summary>
        /// Copies an article's documents, dropping names that
        /// AttachmentHelper.IsAttachmentTypeValid rejects.
        /// </summary>
        public IDictionary<Guid, StreamedDocument> CopyFromArticle(Guid uniqueId, int articleId, bool picturesAsAttachment)
        {
            var added = new Dictionary<Guid, StreamedDocument>();
            using (var cs = ConnectionScope.Get())
            {
                var queryString = @"
                SELECT iDocumentId, sDocument, sDocumentContentType, Url, liDocumentActId FROM tDocument tDoc
				left join tArticle tArc on tArc.iArticleId = tDoc.liDocumentArticleId
				where liDocumentArticleId=@article";

                // Without pictures as attachments, a document is skipped when the article HTML
                // contains its marker, compared case-insensitively; e.g. document 42 is left out
                // if the HTML holds [$cid:42$].
                if (!picturesAsAttachment)
                {
                    queryString = queryString + " AND CHARINDEX(LOWER('[$cid:' + CONVERT(varchar(max), tDoc.iDocumentId) + '$]'), LOWER(CAST(tArc.HtmlArticle AS NVARCHAR(MAX)))) = 0";
                }
                var q = cs.Connection.Query<tDocument>(queryString, new { article = articleId }, cs.Transaction);

                foreach (tDocument db in q)
                {
                    if (AttachmentHelper.IsAttachmentTypeValid(db.sDocument))
                    {
                        var sd = new StreamedDocument(db);
                        sd.OriginalId = db.iDocumentId;
                        var id = Add(sd, uniqueId);
                        added.Add(id, sd);
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Copies a template's non-embedded documents. Their ids are first put into the temp table
        /// #cpt, which is dropped beforehand if it still exists on the same connection.
        /// </summary>
        public IDictionary<Guid, StreamedDocument> CopyFromTemplate(Guid uniqueId, int templateId)
        {
            var added = new Dictionary<Guid, StreamedDocument>();
            using (var cs = ConnectionScope.Get())
            {
                var q = cs.Connection.Query<tDocument>(@"
                if object_id('tempdb..#cpt') is not null
	                drop table #cpt

                create table #cpt (iDocumentId int primary key)
                insert #cpt (iDocumentId)
                SELECT iDocumentId
                FROM tDocument
                WHERE TicketTemplateId=@templateId and EmbededImage = 0

                SELECT
	                T.iDocumentId, 
	                T.sDocument, 
	                T.sDocumentContentType, 
	                T.[Url], 
	                T.liDocumentActId 
                FROM tDocument T
                JOIN #cpt ON #cpt.iDocumentId = T.iDocumentId",
                    new { templateId }, cs.Transaction);
                foreach (tDocument db in q)
                {
                    var sd = new StreamedDocument(db);
                    sd.OriginalId = db.iDocumentId;
                    var id = Add(sd, uniqueId);
                    added.Add(id, sd);
                }
            }
            return added;
        }

        /// <summary>
        /// Replaced on each CopyFromTicket call; holds every row of the last call with its
        /// deduplication flags and final names.
        /// </summary>
        public List<DocumentsDuplicity> documents { get; set; }

        /// <summary>
        /// Gathers the documents of the ticket's acts that are not removed, then copies them into
        /// the store so that identical files appear once and different files sharing a name get
        /// unique names.
        /// </summary>
        public IDictionary<Guid, StreamedDocument> CopyFromTicket(Guid uniqueId, int ticketId)
        {
            var added = new Dictionary<Guid, StreamedDocument>();
            using (var cs = ConnectionScope.Get())
            {
                // The MD5 is over oDocument cast to varbinary(max), and length is
                // compared alongside it. duplicityId is the smallest id in each name/hash/length
                // group.
                var q = cs.Connection.Query<tDocument>(@"
CREATE TABLE #Attachments(
iDocumentId int primary key,
hash varbinary(max),
length bigint,
sDocument nvarchar(255)
)

INSERT INTO #Attachments
SELECT iDocumentId, HashBytes('MD5', CAST(oDocument as varbinary(max))) as hash, DATALENGTH(oDocument) as length, sDocument
	FROM tAct A
		INNER JOIN tDocument D ON D.liDocumentActId = A.iActId
	WHERE A.liActHdTicketId = @ticket
        and A.dActRemoved is NULL

SELECT att1.iDocumentId, att1.sDocument, att2.documentDuplicityId, t.sDocumentContentType, t.Url, t.liDocumentActId, att1.hash as documentHash FROM #Attachments as att1 
JOIN (
SELECT MIN(iDocumentId) as documentDuplicityId, hash, length, sDocument FROM #Attachments 
GROUP BY hash, length, sDocument
) as att2 ON att1.hash = att2.hash AND att1.length = att2.length AND att1.sDocument = att2.sDocument
JOIN tDocument AS t ON att1.iDocumentId = t.iDocumentId
ORDER BY iDocumentId 

DROP TABLE #Attachments", new { ticket = ticketId }, cs.Transaction);

                // The inner join on the act id means liDocumentActId is always set on these rows,
                // so .Value does not fail.
                documents = new List<DocumentsDuplicity>();
                foreach (tDocument db in q)
                    documents.Add(new DocumentsDuplicity() { id = db.iDocumentId, duplicityId = db.documentDuplicityId, hash = db.documentHash, name = db.sDocument,
                        contentType = db.sDocumentContentType, url = db.Url, actId = db.liDocumentActId.Value });



                // Rows come in ascending id order. Only a group's representative (id equal to
                // duplicityId) is considered; other members of the same name, hash and length
                // group are never added.
                foreach (var x in documents)
                {
                    bool found = false;
                    if (x.id == x.duplicityId)
                    {
                        x.insertToMessage = true;

                        // If an already inserted document has the same name ignoring case and the
                        // same hash, this one is pointed at it through duplicityId and not
                        // inserted.
                        if (documents.FindAll(s => s.name.Equals(x.name, StringComparison.OrdinalIgnoreCase) && s.inserted == true && s.id != x.id && s.hash.SequenceEqual(x.hash)).Count > 0)
                        {
                            var myFile = documents.Find(s => s.name.Equals(x.name, StringComparison.OrdinalIgnoreCase) && s.inserted == true && s.id != x.id && s.hash.SequenceEqual(x.hash));
                            if (myFile != null)
                            {
                                x.duplicityId = myFile.id;
                            }
                            x.insertToMessage = false;
                        }
                        else if (documents.FindAll(s => s.name.Equals(x.name, StringComparison.OrdinalIgnoreCase) && s.inserted == true).Count > 0)
                        {
                            int i = 1;
                            while (!found)
                            {
                                
                                string name = x.name;

                                string filename;
                                string number;
                                string fileformat;


                                // A name with no dot, or whose only dot is the first character,
                                // gets the number at the end; e.g. ".env" becomes ".env(1)".
                                int index = name.LastIndexOf('.');
                                if(index > 0)
                                {
                                    filename = name.Substring(0, index);
                                    number = "("+i+")";
                                    fileformat = name.Substring(index);
                                } else
                                {
                                    filename = name.Substring(0);
                                    number = "(" + i + ")";
                                    fileformat = "";
                                }
                                
                                

                                if (!documents.Exists(s=>s.name.Equals(filename + number + fileformat, StringComparison.OrdinalIgnoreCase) && s.inserted == true))
                                {
                                    x.name = filename + number + fileformat;
                                    found = true;
                                } else
                                {
                                    i++;
                                }
                            }
                        }
                        
                        // inserted is set only after adding, so later rows are checked against
                        // documents already in the store.
                        if (x.insertToMessage)
                        {
                            var sd = new StreamedDocument(x);
                            sd.OriginalId = x.id;
                            var id = Add(sd, uniqueId);
                            added.Add(id, sd);
                            x.inserted = true;

                        }
                    }
                }
            }
            return added;
        }


        /// <summary>
        /// Throws FileNotFoundException with the id as file name when the folder or the metadata
        /// file is missing; only metadata is read, not the content.
        /// </summary>
        public StreamedDocument Get(Guid uniqueId, Guid id)
        {
            string path = Path.Combine(Path.GetTempPath(), "async-upload", uniqueId.ToString());
            if (!Directory.Exists(path) || !File.Exists(Path.Combine(path, id.ToString() + ".uploadinfo")))
            {
                throw new FileNotFoundException("", id.ToString());
            }
            StreamedDocument sd = Json.Decode<StreamedDocument>(File.ReadAllText(Path.Combine(path, id.ToString() + ".uploadinfo")));
            return sd;
        }

        /// <summary>
        /// Copies one document by id; the result has one entry, or none if the id is not found.
        /// </summary>
        public IDictionary<Guid, StreamedDocument> Copy(Guid uniuqeId, int documnetId)
        {
            var added = new Dictionary<Guid, StreamedDocument>();
            using (var cs = ConnectionScope.Get())
            {
                var q = cs.Connection.Query<tDocument>(@"
                SELECT iDocumentId, sDocument, sDocumentContentType, Url, liDocumentActId FROM tDocument WHERE iDocumentId=@id", new { id = documnetId }, cs.Transaction);

                foreach (tDocument db in q)
                {
                    var sd = new StreamedDocument(db);
                    sd.OriginalId = db.iDocumentId;
                    var id = Add(sd, uniuqeId);
                    added.Add(id, sd);
                }
            }
            return added;

        }

        /// <summary>
        /// Removes whole upload folders whose last access time is older than now minus olderThan;
        /// e.g. with one day, a folder last accessed 30 hours ago qualifies. Exceptions from the
        /// delete call are swallowed so one folder does not stop the rest.
        /// </summary>
        public static void DeleteFiles(TimeSpan olderThan)
        {
            string directory = Path.Combine(Path.GetTempPath(), "async-upload");
            if (Directory.Exists(directory))
            {
                string[] childDirs = Directory.GetDirectories(directory);

                DateTime now = DateTime.Now;
                foreach (string childDir in childDirs)
                {
                    DirectoryInfo dir = new DirectoryInfo(childDir);
                    if (dir.LastAccessTime < now - olderThan)
                    {
                        try
                        {
                            dir.DeleteAsync();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GetFiles reads all metadata at once; the Select then wraps each entry lazily as it is
        /// enumerated.
        /// </summary>
        public IEnumerable<API.Common.Model.IAttachment> ToApiAttachments(Guid uniqueId)
        {
            return GetFiles(uniqueId).Select(Item => new ApiAttachment(Item.Key, Item.Value));
        }
    }

    /// <summary>
    /// Working record for CopyFromTicket: duplicityId is the group representative or the inserted
    /// document it was matched to, insertToMessage marks rows to copy, and inserted marks rows
    /// already added. The parameterless constructor leaves both flags false, while the full
    /// constructor sets insertToMessage to true.
    /// </summary>
    public class DocumentsDuplicity
    {
        public int id { get; set; }
        public int duplicityId { get; set; }
        public byte[] hash { get; set; }
        public string name { get; set; }
        public string contentType { get; set; }
        public string url { get; set; }
        public int actId { get; set; }
        public bool insertToMessage { get; set; }
        public bool inserted { get; set; }

        public DocumentsDuplicity() {}

        public DocumentsDuplicity(int documentId, int documentDuplicityId, byte[] documentHash, string documentName, string documentContentType, string documentUrl, int documentActId)
        {
            this.id = documentId;
            this.duplicityId = documentDuplicityId;
            this.hash = documentHash;
            this.name = documentName;
            this.contentType = documentContentType;
            this.url = documentUrl;
            this.actId = documentActId;
            this.insertToMessage = true;
            this.inserted = false;
        }



    }
}
