/*
 * Reads and writes asset-management document records in tblDocument and the tables that reference
 * them: NodeDocument for objects, LicHistDocument for licenses, tDocument for attachments and
 * TransferConfirmAlert for notifications. Each method opens a ConnectionScope and runs its SQL
 * through Dapper on the scope's connection, passing the scope's transaction so the statement joins
 * whatever transaction that scope carries. Deletion comes in two forms: Delete and RestoreDeleted
 * set or clear removal markers on the row, while DeletePermanently removes only the tblDocument
 * row and the DeleteFrom methods each clear one referencing table. Read, modify and delete rights
 * are worked out from folder rights granted to the person directly or through role membership.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class AMDocumentRepository : IAMDocumentRepository
    {
        public tblDocument GetById(int id)
        {
            // Matches on the primary id; QueryFirstOrDefault yields null when no row exists.
            string sql = $@"select top 1 * from tblDocument where id = @id";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblDocument>(sql, new { id }, scope.Transaction);
            }
        }
        public void DeleteFromNotifications(int id)
        {
            // Deletes notification rows by document id; an id with no rows is simply a no-op.
            string sql = $@"DELETE FROM TransferConfirmAlert WHERE DocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public void DeleteFromObjects(int id)
        {
            // Physically deletes every object link for the document, including links already
            // soft-removed by RemoveObjectLinks.
            string sql = $@"DELETE FROM NodeDocument WHERE AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public void DeleteFromLicenses(int id)
        {
            string sql = $@"DELETE FROM LicHistDocument WHERE AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public void DeleteFromDocuments(int id)
        {
            // Deletes the attachment rows themselves, not just their link; LinkAttachments, by
            // contrast, only sets AMDocumentId on existing rows.
            string sql = $@"DELETE FROM tDocument WHERE AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public void DeletePermanently(int id)
        {
            // Removes only the tblDocument row; rows in other tables that reference it are left to
            // the DeleteFrom methods.
            string sql = $@"DELETE FROM tblDocument WHERE id = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public void Delete(int id, int personId)
        {
            // Soft delete: the timestamp comes from the database server's UTC clock, and calling
            // it again overwrites both the time and the person.
            string sql = $@"UPDATE tblDocument SET dteRemoved=GETUTCDATE(), liRemovedPersonId=@personId WHERE id = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id, personId }, scope.Transaction);
            }
        }
        public void RestoreDeleted(int id)
        {
            // Clearing dteRemoved makes the document visible again to both SuggestDocument
            // queries, which filter on dteRemoved is null.
            string sql = $@"UPDATE tblDocument SET dteRemoved=null, liRemovedPersonId=null WHERE id = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id }, scope.Transaction);
            }
        }
        public IEnumerable<AMDocumentsTypeModel> GetDocumentTypes()
        {
            // The sequence row is matched by an offset of one, so document kind 3 pairs with
            // tblIdSeq row 4; only dictionary rows that carry a document kind id are returned.
            string sql = @"
                    select
	                    td.lintDocumentKindId as Id,
	                    td.txtText as Name,
	                    tis.bUse as HasNumberSequence
                    from tblDict td
                    join tblIdSeq tis on td.lintDocumentKindId = tis.intIdSeqId - 1
                    where td.lintDocumentKindId is not null";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<AMDocumentsTypeModel>(sql, null, scope.Transaction);
            }
        }
        public int GetObjectCountForDocument(int id)
        {
            // Counts only links that are not soft-removed; with no matching links COUNT returns 0.
            string sql = $@"select count(lintNodeId) from NodeDocument where RemovedByPersonId is null and AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(sql, new { id }, scope.Transaction);
            }
        }
        public int GetLicenseCountForDocument(int id, int personId)
        {
            // Counts only license links whose license history is readable by the person in
            // vLicRight_Read; the ISNULL(..., 0) on both sides lets a license with no organization
            // node match a right row whose NodeId is also null.
            string sql = @"select count(AMDocumentId) from tblLicHist LH
join LicHistDocument LHD on LHD.LicHistId = LH.intLicHistId
INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRR.PersonId = @personId
where LHD.AMDocumentId = @id";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(sql, new { id, personId }, scope.Transaction);
            }
        }

        public int GetAttachmentCountForDocument(int id)
        {
            // Counts every attachment pointing at the document, with no removal filter.
            string sql = $@"select count(iDocumentId) from tDocument where AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(sql, new { id }, scope.Transaction);
            }
        }

        public int Insert(tblDocument document)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib's Insert returns the new identity as a long, which is cast to the
                // int id used throughout this repository.
                return (int)scope.Connection.Insert(document, scope.Transaction);
            }
        }
        public void Update(tblDocument document)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib's Update writes the mapped columns of the row identified by the
                // entity's key.
                scope.Connection.Update(document, scope.Transaction);
            }
        }
        public void BulkDocumentFolderChange(IEnumerable<int> documentIds, int documentFolderId)
        {
            // Dapper expands @documentIds into a parameter list; an empty sequence produces a
            // condition that matches no rows, so nothing is updated.
            string sql = "update tblDocument set DocumentFolderId = @documentFolderId where id in @documentIds";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { documentIds, documentFolderId }, scope.Transaction);
            }
        }
        public void LinkObjects(int id, IEnumerable<int> objectIds)
        {
            // Two statements in one batch: the insert adds links only for ids present in tblNode
            // with no existing row (soft-removed rows still count as existing), then the update
            // revives soft-removed links. For objectIds {5,7,8}, an active link to 5 is untouched,
            // a soft-removed link to 7 is revived, and node 8 gets a new row.
            string sql = @"insert into NodeDocument (lintNodeId,AMDocumentId) 
	            select intNodeId as lintNodeId,@id as AMDocumentId
		        from tblNode where intNodeId in @objectIds and intNodeId not in (select lintNodeId from NodeDocument where AMDocumentId = @id)
                
                update NodeDocument set RemovedByPersonId = null, RemovedDate = null 
                where AMDocumentId = @id and lintNodeId in @objectIds and RemovedByPersonId is not null
                ";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id, objectIds }, scope.Transaction);
            }
        }
        public void LinkLicenses(int id, IEnumerable<int> licenseIds)
        {
            // The insert has no column list, so it depends on LicHistDocument's column order being
            // LicHistId then AMDocumentId; ids missing from tblLicHist and licenses already linked
            // are skipped.
            string sql = @"insert into LicHistDocument 
	                            select intLicHistId as LicHistId, @id as AMDocumentId from tblLicHist where 
                                 intLicHistId in @licenseIds and 
                                intLicHistId not in (select LicHistId from LicHistDocument where AMDocumentId = @id)";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id, licenseIds }, scope.Transaction);
            }
        }
        public void LinkAttachments(int id, IEnumerable<int> attachmentIds)
        {
            // Because AMDocumentId is a single column, an attachment belongs to at most one
            // document; this moves attachments away from any document they were linked to before.
            string sql = $@"update tDocument set AMDocumentId = @id where iDocumentId in @attachmentIds";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { attachmentIds, id }, scope.Transaction);
            }
        }
        public void RemoveObjectLinks(IEnumerable<int> ids, IEnumerable<int> objectIds, int personId)
        {
            // Marks every pairing of the given documents and objects, so ids {1,2} with objectIds
            // {5} soft-removes links 1-5 and 2-5. The date comes from the application's UTC clock,
            // and links that are already removed get their date and person overwritten.
            string sql = @"update NodeDocument set RemovedDate = @today, RemovedByPersonId = @personId where lintNodeId in @objectIds and AMDocumentId in @ids";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { ids, objectIds, today = DateTime.UtcNow, personId }, scope.Transaction);
            }
        }
        public void RemoveLicenseLinks(int id, IEnumerable<int> licenseIds)
        {
            // Unlike object links, license links are hard-deleted, so LinkLicenses simply inserts
            // them again later.
            string sql = @"delete LicHistDocument where LicHistId in @licenseIds and AMDocumentId = @id";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { id, licenseIds }, scope.Transaction);
            }
        }

        public bool CanRead(int id, int personId)
        {
            // MAX over all matching right rows yields 1 if any direct or role-based right grants
            // reading, so a direct CanRead=0 plus a role CanRead=1 gives 1. With no matching
            // rights the aggregate returns one NULL row, which the ?? false turns into false.
            string sql = @"select distinct 
	max(case when dfr.CanRead = 1 then 1 else 0 end) CanRead
from tblDocument D
join DocumentFolder df on df.id = D.DocumentFolderId
join DocumentFolderRight dfr on dfr.DocumentFolderId = df.id
left join tRolePerson rp on rp.liRolePersonRoleId = dfr.RoleId
		    where (dfr.PersonId = @personId or rp.liRolePersonPersonId = @personId) and D.id = @id";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool?>(sql, new { id, personId }, scope.Transaction) ?? false;
            }
        }

        public bool CanModify(int id, int personId)
        {
            // Same rule as CanRead, applied to the CanModify flag.
            string sql = @"select distinct 
	max(case when dfr.CanModify = 1 then 1 else 0 end) CanModify
from tblDocument D
join DocumentFolder df on df.id = D.DocumentFolderId
join DocumentFolderRight dfr on dfr.DocumentFolderId = df.id
left join tRolePerson rp on rp.liRolePersonRoleId = dfr.RoleId
		    where (dfr.PersonId = @personId or rp.liRolePersonPersonId = @personId) and D.id = @id";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool?>(sql, new { id, personId }, scope.Transaction) ?? false;
            }
        }

        public bool CanDelete(int id, int personId)
        {
            // Same rule as CanRead, applied to the CanDelete flag.
            string sql = @"select distinct 
	max(case when dfr.CanDelete = 1 then 1 else 0 end) CanDelete
from tblDocument D
join DocumentFolder df on df.id = D.DocumentFolderId
join DocumentFolderRight dfr on dfr.DocumentFolderId = df.id
left join tRolePerson rp on rp.liRolePersonRoleId = dfr.RoleId
		            where (dfr.PersonId = @personId or rp.liRolePersonPersonId = @personId) and D.id = @id";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool?>(sql, new { id, personId }, scope.Transaction) ?? false;
            }
        }
        public IEnumerable<dynamic> SuggestDocument(int personId)
        {
            // Returns the 20 newest non-removed documents in folders the person can read. Name is
            // the IdNumber followed by a space, then the name, so a document with IdNumber "A1"
            // and Name null shows as "A1 ". Grouping collapses repeated right rows for the same
            // person, role member and folder.
            string sql = @"
                    SELECT top 20
                        d.id Id,
                        case when d.IdNumber is null then '' else d.IdNumber + ' ' end + isnull(d.Name, '') Name,
                        d.lintDocumentKindId Type
                    FROM tblDocument d
                    join (
					    select
						    dfr.DocumentFolderId,
						    coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
					    from DocumentFolderRight dfr
						    left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
					    where dfr.CanRead=1
					    group by dfr.PersonId,rp.liRolePersonPersonId,dfr.DocumentFolderId
				    ) dr on dr.DocumentFolderId=d.DocumentFolderId and dr.PersonId=@personId
                    where d.dteRemoved is null
                    order by d.CreatedDate desc";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(sql, new { personId }, scope.Transaction);
            }
        }
        public IEnumerable<dynamic> SuggestDocument(string sample, int personId)
        {
            // The left join followed by the "is not null" check keeps only readable folders, just
            // as an inner join would. The LIKE uses a case- and accent-insensitive collation, so
            // "cafe" matches "Café". A null or empty sample returns every readable document, with
            // no row limit, ordered by name.
            string sql = @"
                    SELECT * FROM (
                        SELECT 
                            d.id Id,
                            case when d.IdNumber is null then '' else d.IdNumber + ' ' end + isnull(d.Name, '') Name,
                            d.lintDocumentKindId Type
                        FROM tblDocument d
                        left join (
					        select
						        dfr.DocumentFolderId,
						        coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
					        from DocumentFolderRight dfr
						        left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
					        where dfr.CanRead=1
					        group by dfr.PersonId,rp.liRolePersonPersonId,dfr.DocumentFolderId
				        ) dr on dr.DocumentFolderId=d.DocumentFolderId and dr.PersonId=@personId
                        where d.dteRemoved is null
                        and dr.DocumentFolderId is not null
                    ) AS T 
                    where (Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') ORDER BY Name";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(sql, new { sample, personId }, scope.Transaction);
            }
        }
    }
}
