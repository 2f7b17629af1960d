using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.TM.Model;
using AutoMapper;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Data.SqlClient;
using Mimerex.Global.Connection;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Stored file or link. Which nullable owner id is set decides who may see it, as laid out in
    /// HaveAccess.
    /// </summary>
    [Table("dbo.tDocument")]
    public class tDocument
    {
        public virtual int? AMDocumentId { get; set; }
        public virtual int? AMNoticeId { get; set; }
        public virtual DateTime? Created { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual int? EmailSignatureId { get; set; }
        public virtual bool EmbededImage { get; set; }
        public virtual int? HdTicketApprovalItemId { get; set; }
        [Key]
        public virtual int iDocumentId { get; set; }
        public virtual int? liDocumentActId { get; set; }
        public virtual int? liDocumentArticleId { get; set; }
        public virtual int? NewsId { get; set; }
        public virtual int? NewTicketFormTextBlockId { get; set; }
        public virtual int? NodeId { get; set; }
        public virtual string OcrLastError { get; set; }
        public virtual string OcrText { get; set; }
        public virtual byte[] oDocument { get; set; }
        public virtual int? PrintReportTemplateId { get; set; }
        public virtual string sDocument { get; set; }
        public virtual string sDocumentContentType { get; set; }
        public virtual int? SolverInstructionsTicketStateId { get; set; }
        public virtual int? TicketTemplateId { get; set; }
        /// <summary>
        /// Dapper.Contrib leaves this out of inserts and updates. The database supplies the value.
        /// </summary>
        [Computed]
        public virtual Guid UniqueGUID { get; set; }
        public virtual string Url { get; set; }
        /// <summary>
        /// This is a field, not a property, so Dapper.Contrib never writes it, but Dapper queries
        /// fill it from the attachmentSize alias. -1 means the size was not loaded.
        /// </summary>
        public long attachmentSize;

        /// <summary>
        /// Plain fields as well, so they are carried in memory only and never persisted by
        /// Dapper.Contrib.
        /// </summary>
        public int documentDuplicityId;
        public byte[] documentHash;

        /// <summary>
        /// The document is owned by an act. The article owner is cleared explicitly.
        /// </summary>
        public tDocument(int actId, string name, string contentType, byte[] contents)
        {
            liDocumentActId = actId;
            liDocumentArticleId = null;
            oDocument = contents;
            sDocument = name;
            sDocumentContentType = contentType;
            this.attachmentSize = -1;
        }

        public tDocument(int actId, string name, string contentType, byte[] contents, int documentId, byte[] hash)
        {
            this.liDocumentActId = actId;
            this.liDocumentArticleId = null;
            this.oDocument = contents;
            this.sDocument = name;
            this.sDocumentContentType = contentType;
            this.attachmentSize = -1;
            this.documentDuplicityId = documentId;
            this.documentHash = hash;
        }

        public tDocument()
        {
            this.attachmentSize = -1;
        }

        /// <summary>
        /// Ids are collected into a temp table first, then joined back to read the columns. Only
        /// fixed text is interpolated; the id always goes in as a parameter.
        /// </summary>
        public static IEnumerable<tDocument> GetByAct(int actId, bool withContent, bool withEmbeded)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The temp table is dropped first, because it can still exist from an earlier call
                // on the same session.
                var queryTempTable = $@"
                
                if object_id('tempdb..#gba') is not null
	                    drop table #gba 

                create table #gba (iDocumentId int primary key)
                insert #gba (iDocumentId)
                SELECT iDocumentId
                FROM tDocument
                WHERE liDocumentActId = @actId {(withEmbeded == false ? "and EmbededImage=0 " : "")}";

                // Without withContent, oDocument is not selected and stays null. attachmentSize
                // still carries the byte length.
                var query = $@"SELECT 
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        {(withContent ? "T.oDocument," : "")}
                        liDocumentActId,
                        CAST(DATALENGTH(T.oDocument) AS INT) AS attachmentSize,
                        T.liDocumentArticleId,
                        T.Url,
                        T.AMDocumentId,
                        T.AMNoticeId,
                        T.TicketTemplateId
                FROM tDocument T
                JOIN #gba ON T.iDocumentId = #gba.iDocumentId
            ";

                // Buffered, so all rows are read before the scope is disposed.
                return scope.Connection.Query<tDocument>(queryTempTable + query, new
                {
                    actId = actId
                }, transaction: scope.Transaction, buffered: true);
            }
        }

        public static IEnumerable<tDocument> GetBySignature(int emailSignatureId, bool withContent, bool withEmbeded)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"

            if object_id('tempdb..#gbs') is not null
	                drop table #gbs
            
            create table #gbs (iDocumentId int primary key)
            insert #gbs (iDocumentId)
            SELECT iDocumentId
            FROM tDocument
            WHERE EmailSignatureId = @emailSignatureId {(withEmbeded == false ? "and EmbededImage=0 " : "")}";

                var query = $@"SELECT
                    T.iDocumentId,
                    T.sDocument,
                    T.sDocumentContentType,
                    {(withContent ? "T.oDocument," : "")}
                    T.liDocumentActId,
                    CAST(DATALENGTH(T.oDocument) AS INT) AS attachmentSize,
                    T.liDocumentArticleId,
                    T.Url,
                    T.AMDocumentId,
                    T.AMNoticeId,
                    T.TicketTemplateId
            FROM tDocument T
            JOIN #gbs ON T.iDocumentId = #gbs.iDocumentId 
            ";

                return scope.Connection.Query<tDocument>(queryTempTable + query, new
                {
                    emailSignatureId = emailSignatureId
                }, transaction: scope.Transaction, buffered: true);
            }
        }

        public static IEnumerable<tDocument> GetByApprovalItemId(int approvalItemId, bool withContent, bool withEmebeded)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"

                if object_id('tempdb..#gbai') is not null
	                drop table #gbai
            
                create table #gbai (iDocumentId int primary key)
                insert #gbai (iDocumentId)
                SELECT iDocumentId
                FROM tDocument
                WHERE HdTicketApprovalItemId = @approvalItemId {(withEmebeded == false ? "and EmbededImage=0 " : "")}";

                var query = $@"SELECT 
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        {(withContent ? "T.oDocument," : "")}
                        T.liDocumentActId,
                        CAST(DATALENGTH(T.oDocument) AS INT) AS attachmentSize,
                        T.liDocumentArticleId,
                        T.Url,
                        T.AMDocumentId,
                        T.AMNoticeId,
                        T.TicketTemplateId
                FROM tDocument T
                JOIN #gbai ON T.iDocumentId = #gbai.iDocumentId
                ";

                return scope.Connection.Query<tDocument>(queryTempTable + query, new
                {
                    approvalItemId = approvalItemId
                }, transaction: scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Here the flag is inverted: true removes embedded images, while the other loaders remove
        /// them when their flag is false.
        /// </summary>
        public static IEnumerable<tDocument> GetByArticle(int articleId, bool withContent, bool notPicturesInText)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"
                if object_id('tempdb..#gbart') is not null
	                drop table #gbart
                
                create table #gbart (iDocumentId int primary key)
                insert #gbart (iDocumentId)
                SELECT iDocumentId
                FROM tDocument
                WHERE liDocumentArticleId = @articleId {(notPicturesInText == true ? "and EmbededImage=0 " : "")}";

                // attachmentSize is not selected, so it stays -1 for these documents.
                var query = $@"SELECT    
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        {(withContent ? "T.oDocument," : "")}
                        T.liDocumentActId,
                        T.liDocumentArticleId,
                        T.Url,
                        T.AMDocumentId,
                        T.AMNoticeId,
                        T.TicketTemplateId
                FROM tDocument T 
                JOIN #gbart ON T.iDocumentId = #gbart.iDocumentId";

                return scope.Connection.Query<tDocument>(queryTempTable + query, new { @articleId = articleId }, transaction: scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// A positive providerId reads from that tenant's database on its own connection, outside
        /// the current scope and transaction. Otherwise the current scope is used.
        /// </summary>
        public static IEnumerable<tDocument> GetBySingleNews(int singleNewsId, bool withContent, bool withEmebeded, int providerId = -1)
        {
            var queryTempTable = $@"
                
                if object_id('tempdb..#gbsn') is not null
	                drop table #gbsn
            
                create table #gbsn (iDocumentId int primary key)
                insert #gbsn (iDocumentId)
                SELECT iDocumentId
                FROM tDocument
                WHERE NewsId = @singleNewsId {(withEmebeded == false ? "and EmbededImage=0 " : "")}";

            var query = $@"SELECT 
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        {(withContent ? "T.oDocument," : "")}
                        T.liDocumentActId,
                        T.liDocumentArticleId,
                        T.Url,
                        T.AMDocumentId,
                        T.AMNoticeId,
                        T.TicketTemplateId
                FROM tDocument T
                JOIN #gbsn ON T.iDocumentId = #gbsn.iDocumentId";

            if (providerId > 0)
            {
                using (var conn = new SqlConnection(Mimerex.Global.Connection.Multitenant.GetConnectionStringForTenantId(providerId, true)))
                {
                    conn.Open();
                    // Dapper buffers by default, so the rows are materialized before the
                    // connection closes.
                    return conn.Query<tDocument>(queryTempTable + query, new { @singleNewsId = singleNewsId });
                }
            }
            else
            {
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<tDocument>(queryTempTable + query, new { @singleNewsId = singleNewsId }, transaction: scope.Transaction, buffered: true);
                }
            }
        }

        /// <summary>
        /// Never loads oDocument, only metadata and size. Embedded images are excluded by default.
        /// </summary>
        public static IEnumerable<tDocument> GetByTicketTemplate(int ticketTemplateId, bool withEmebeded = false)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"
                    if object_id('tempdb..#gbtt') is not null
	                    drop table #gbtt

                    create table #gbtt (iDocumentId int primary key)
                    insert #gbtt (iDocumentId)
                    SELECT iDocumentId
                    FROM tDocument
                    WHERE TicketTemplateId=@ticketTemplateId {(withEmebeded == false ? "and EmbededImage=0 " : "")}";

                var query = $@"SELECT     
	                    T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        T.liDocumentActId,
                        CAST(DATALENGTH([oDocument]) AS INT) AS attachmentSize,
                        T.liDocumentArticleId,
                        T.[Url],
                        T.AMDocumentId,
                        T.AMNoticeId,
                        T.TicketTemplateId
                    FROM tDocument T
                    JOIN #gbtt ON #gbtt.iDocumentId = T.iDocumentId";

                return scope.Connection.Query<tDocument>(queryTempTable + query, new { @ticketTemplateId = ticketTemplateId }, transaction: scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// The temp-table fill and the select run in one batch, returning only metadata and size.
        /// </summary>
        public static IEnumerable<tDocument> GetByTicketPrintReportTemplate(int printReportTemplateId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"
                    if object_id('tempdb..#gbtprt') is not null
	                    drop table #gbtprt

                    create table #gbtprt (iDocumentId int primary key)
                    insert #gbtprt (iDocumentId)
                    SELECT iDocumentId
                    FROM tDocument
                    WHERE PrintReportTemplateId=@printReportTemplateId
                    
                    SELECT 
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        CAST(DATALENGTH(T.oDocument) AS INT) AS attachmentSize,
                        T.PrintReportTemplateId
                    FROM tDocument T
                    JOIN #gbtprt ON T.iDocumentId = #gbtprt.iDocumentId";

                return scope.Connection.Query<tDocument>(queryTempTable, new { @printReportTemplateId = printReportTemplateId }, transaction: scope.Transaction, buffered: true);
            }
        }

        public static IEnumerable<tDocument> GetBySolverInstruction(int stateId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var queryTempTable = $@"
                    if object_id('tempdb..#gbsi') is not null
	                    drop table #gbsi

                    create table #gbsi (iDocumentId int primary key)
                    insert #gbsi (iDocumentId)
                    SELECT iDocumentId
                    FROM tDocument
                    WHERE SolverInstructionsTicketStateId = @stateId

                    SELECT 
                        T.iDocumentId,
                        T.sDocument,
                        T.sDocumentContentType,
                        CAST(DATALENGTH(T.oDocument) AS INT) AS attachmentSize,
                        T.SolverInstructionsTicketStateId
                    FROM tDocument T
                    JOIN #gbsi ON T.iDocumentId = #gbsi.iDocumentId";

                return scope.Connection.Query<tDocument>(queryTempTable, new { @stateId = stateId }, transaction: scope.Transaction, buffered: true);
            }
        }

        public string GetAbsoluteURL()
        {
            if (string.IsNullOrEmpty(this.Url))
            {
                return this.Url;
            }
            if (this.Url.Contains(Uri.SchemeDelimiter))
            {
                return this.Url;
            }
            return Uri.UriSchemeHttp + Uri.SchemeDelimiter + this.Url;
        }

        public static tDocument Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tDocument>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// Reads from the given tenant's database, independent of the current scope and
        /// transaction.
        /// </summary>
        public static tDocument GetFromTenant(int id, int tenantId)
        {
            using (var scope = new SqlConnection(Mimerex.Global.Connection.Multitenant.GetConnectionStringForTenantId(tenantId, true)))
            {
                scope.Open();
                return scope.Get<tDocument>(id);
            }
        }

        public bool Remove()
        {
            return Remove(this);
        }

        /// <summary>
        /// Dapper.Contrib deletes by iDocumentId and returns false when no row matched.
        /// </summary>
        public static bool Remove(tDocument doc)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Delete(doc, scope.Transaction);
            }
        }

        /// <summary>
        /// Uses the signed-in person.
        /// </summary>
        public bool HaveAccess()
        {
            return HaveAccess(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }

        /// <summary>
        /// The first owner id that is set decides, in this order. A document with both an act and
        /// an article is judged only by the act. personId reaches only the act check; the other
        /// checks use the current principal.
        /// </summary>
        public bool HaveAccess(int personId)
        {
            if (this.liDocumentActId != null)
            {
                var act = tAct.HaveAccess((int)this.liDocumentActId, personId, true);
                return act;
            }

            if (this.liDocumentArticleId != null)
            {
                return PersonPrincipal.CurrentPerson.CanReadKnowledge((int)liDocumentArticleId);
            }
            if(this.NewsId != null)
            {
                return NewsSingleModel.HaveNewsAccess((int)this.NewsId);
            }
            // These owners grant access to everyone without further checks.
            if (this.EmailSignatureId != null)
            {
                return true;
            }
            if (this.TicketTemplateId != null)
            {
                return true;
            }
            if (this.HdTicketApprovalItemId != null)
            {
                return true;
            }
            if(this.SolverInstructionsTicketStateId != null)
            {
                return true;
            }
            if(this.NewTicketFormTextBlockId != null)
            {
                return true;
            }
            if(this.AMDocumentId != null)
            {
                return wDocument.HaveAmDocumentsAccess((int)AMDocumentId);
            }
            // Access needs a positive object id for the notice and read rights on that node.
            if (this.AMNoticeId != null)
            {
                INoticeService service = new NoticeService();
                var objectId = service.GetNoticeObjectId((int)AMNoticeId);

                if (objectId > 0 && PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(objectId))
                {
                    return true;
                }
                return false;
            }
            if (this.PrintReportTemplateId != null)
            {
                return PersonPrincipal.CurrentPerson.HaveGlobalRoles(tPerson.GlobalRoles.Administrator, false) || PersonPrincipal.CurrentPerson.HaveAnyAMRole();
            }

            // Either the ReadOnly or the Read right is enough.
            if (NodeId != null)
            {
                return API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, (int)NodeId, API.AM.Model.ObjectRight.Right.ReadOnly | API.AM.Model.ObjectRight.Right.Read);
            }

            // With no owner set, only the configured home page background and company logo are
            // visible. Everything else is denied.
            if (iDocumentId == DbProperty.WebApp_HomePage_BackgroundImageDocumentId)
            {
                return true; //Let everyone see home page background image
            }

            if (iDocumentId == DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId)
            {
                return true; //Let everyone see the company logo
            }

            return false;
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<tDocument, API.Common.Model.Database.tDocument>().ReverseMap();
            }
        }
    }
}
