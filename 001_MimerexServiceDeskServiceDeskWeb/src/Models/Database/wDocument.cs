/*
 * Loads one document row by id with Dapper inside a shared connection scope and decides whether
 * the current person may open it. HaveAmDocumentsAccess calls GetById, then checks the document
 * kind and destination node against the current principal. If that test fails, it asks the
 * document folder service about rights on the document's folder. The remaining members are plain
 * properties filled by name from the query columns.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.wDocument")]
    public class wDocument
    {
        #region properties
        /// <summary>
        /// Returns null when no row has the id. Dapper fills properties by column name, so
        /// CreatedDate, GiverFlags, Name, ReceiverFlags and SummaryProtocol, which the select
        /// leaves out, keep their default values.
        /// </summary>
        public static wDocument GetById(int documentId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var sql = @"
                select
                [id]
                ,[IdNumber]
                ,[lintDocumentKindId]
                ,[txtIdNumber2]
                ,[txtMemo]
                ,[IssuedDate]
                ,[lintResellerCompanyId]
                ,[lintSrcNodeId]
                ,[lintDestNodeId]
                ,[txtResellerCompany]
                ,[liCreatedPersonId]
                ,[sCreatedPersonName]
                ,[dteRemoved]
                ,[liRemovedPersonId]
                ,[sRemovedPersonName]
                ,[TransferConfirmTypeId]
                ,[SignDate]
                ,[SignPersonId]
                ,[SignedBy]
                ,[SignComputer]
                ,[intDocumentKindId]
                ,[txtDocumentKind]
                ,[txtSrcNodeName]
                ,[txtDestNodeName]
                ,[txtLink]
                ,[DocumentFolderId]
                from wDocument
                where id = @documentId";
                // The scope's transaction is passed so the query runs inside it, and the anonymous
                // object binds the @documentId parameter.
                return scope.Connection.Query<wDocument>(sql, new { documentId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// An id of 0 returns false before any query runs. An id with no matching row also returns
        /// false.
        /// </summary>
        public static bool HaveAmDocumentsAccess(int AmDocumentId)
        {
            if (AmDocumentId == 0)
            {
                return false;
            }
            wDocument wDocument = GetById(AmDocumentId);
            if (wDocument != null)
            {
                IDocumentFolderService documentFolderService = new DocumentFolderService();

                // Access is granted when the document has kind 2 and is addressed to the current
                // user's node, or else when the folder service reports a right on its folder.
                // Because || short-circuits, the folder check runs only when the first test fails.
                // For example, kind 2 with destination node 15 and user node 15 returns true
                // without consulting folders.
                if ((wDocument.lintDocumentKindId == 2 && wDocument.lintDestNodeId == PersonPrincipal.Current.UserNodeId) ||
                    (documentFolderService.UserHasRight(wDocument.DocumentFolderId, PersonPrincipal.CurrentPersonId)))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual System.DateTime CreatedDate { get; set; }

        public virtual int DocumentFolderId { get; set; }

        public virtual System.Nullable<System.DateTime> dteRemoved { get; set; }

        public virtual Nullable<int> GiverFlags { get; set; }

        public virtual int id { get; set; }

        public virtual string IdNumber { get; set; }

        /// <summary>
        /// intDocumentKindId and lintDocumentKindId are both selected and filled separately; the
        /// access check reads only lintDocumentKindId.
        /// </summary>
        public virtual int intDocumentKindId { get; set; }

        public virtual System.Nullable<System.DateTime> IssuedDate { get; set; }

        public virtual Nullable<int> liCreatedPersonId { get; set; }

        public virtual System.Nullable<int> lintDestNodeId { get; set; }

        public virtual int lintDocumentKindId { get; set; }

        public virtual System.Nullable<int> lintResellerCompanyId { get; set; }

        public virtual System.Nullable<int> lintSrcNodeId { get; set; }

        public virtual Nullable<int> liRemovedPersonId { get; set; }

        public virtual string Name { get; set; }

        public virtual Nullable<int> ReceiverFlags { get; set; }

        public virtual string sCreatedPersonName { get; set; }

        public virtual string SignComputer { get; set; }

        public virtual Nullable<System.DateTime> SignDate { get; set; }

        public virtual string SignedBy { get; set; }

        public virtual Nullable<int> SignPersonId { get; set; }

        public virtual string sRemovedPersonName { get; set; }

        public virtual bool SummaryProtocol { get; set; }

        public virtual int TransferConfirmTypeId { get; set; }

        public virtual string txtDestNodeName { get; set; }

        public virtual string txtDocumentKind { get; set; }

        public virtual string txtIdNumber2 { get; set; }

        public virtual Nullable<int> txtLink { get; set; }

        public virtual string txtMemo { get; set; }

        public virtual string txtResellerCompany { get; set; }

        public virtual string txtSrcNodeName { get; set; }
        #endregion
    }
}
