/*
 * Reads and writes software licence records and their related rows through Dapper: licence headers
 * in tblLicHist, per-object assignments in tblLicHistItem, linked extra products in LicDowngrade,
 * relations and attached documents. Every method opens its own ConnectionScope and passes the
 * scope's Transaction to Dapper, so each statement runs inside whatever transaction that scope
 * carries. No state is kept between calls, and no method depends on another having run first.
 * Query results are buffered, so they are read completely before the scope is disposed. The
 * Suggest methods feed lookups with case- and accent-insensitive substring matches, where a null
 * or empty sample matches every row.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static Mimerex.API.Common.Model.Database.tblLicHist;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    /// <summary>
    /// Stateless class: every member builds its SQL, gets a scope, runs one statement and returns.
    /// Instances can be shared freely.
    /// </summary>
    public class SoftwareLicenseRepository : ISoftwareLicenseRepository
    {
        /// <summary>
        /// Soft delete: the licence row stays in tblLicHist and is only stamped with the person and
        /// the current server time. SuggestCostCentre skips such rows by testing InvalidatedDate.
        /// </summary>
        public void Delete(int softwareLicenseId, int personId)
        {
            string sql = "update tblLicHist set InvalidatedByPersonId = @personId, InvalidatedDate = GETDATE() where intLicHistId = @softwareLicenseId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new
                {
                    softwareLicenseId,
                    personId
                }, scope.Transaction);
            }
        }

        /// <summary>
        /// Changes only the notes of an existing link between a licence and an extra product. If no
        /// link matches the pair, no row changes and no error is raised.
        /// </summary>
        public void EditProduct(int softwareLicenseId, int productId, string notes)
        {
            string editProductScript = "update LicDowngrade set [Desc] = @notes where LicHistId = @softwareLicenseId and ProductId = @productId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(editProductScript, new
                {
                    softwareLicenseId,
                    productId,
                    notes
                }, scope.Transaction);
            }
        }

        /// <summary>
        /// Adds up the LicensesCount of every assignment row, not the number of rows. For items
        /// with counts 2, 1 and 3 it returns 6. ISNULL turns the NULL sum of a licence with no
        /// items into 0.
        /// </summary>
        public int GetAssignedLicesesCount(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(@"
    SELECT
			ISNULL(SUM(LicensesCount), 0) AS AssignedCount
		FROM tblLicHistItem
		WHERE lintLicHistId = @id", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// Dapper.Contrib looks the row up by the key declared on tblLicHistItem and returns null
        /// when no row has that id.
        /// </summary>
        public tblLicHistItem GetAssignmentById(int assignmentId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tblLicHistItem>(assignmentId, scope.Transaction);
            }
        }

        /// <summary>
        /// Counts assignment rows regardless of their LicensesCount. Items with counts 2, 1 and 3
        /// give 3 here, against 6 from GetAssignedLicesesCount.
        /// </summary>
        public int GetAssignmentRowsCount(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(
                    @"select COUNT(intLicHistItemId) from tblLicHistItem where lintLicHistId = @id", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// Counts only documents the person may read. The derived table dr lists folder and person
        /// pairs where CanRead is set, taking the direct PersonId or, when that is null, every
        /// member of the granted role. DISTINCT keeps a person reachable both ways from doubling a
        /// document. Because dr joins on amdoc, a link with no tblDocument row drops out despite
        /// the left join, and removed documents are excluded.
        /// </summary>
        public int GetDocumentsCount(int id, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(@"select count(*) from LicHistDocument LD
                        left join tDocument Doc on LD.AMDocumentId = Doc.AMDocumentId
					    left join tblDocument amdoc on amdoc.id = LD.AMDocumentId
					    join (
			                select distinct
				                dfr.DocumentFolderId,
				                coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
			                from DocumentFolderRight dfr
				                left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
			                where dfr.CanRead=1
		                ) dr on dr.DocumentFolderId=amdoc.DocumentFolderId and dr.PersonId=@personId
                        where LD.LicHistId = @id
                        and amdoc.dteRemoved is null", new { id, personId }, scope.Transaction);
            }
        }

        /// <summary>
        /// The view name is one of two fixed strings, so the concatenated SQL can take no other
        /// form. A NULL NodeId comes back as 0, the same value GetAllOrganizations adds for "no
        /// organization".
        /// </summary>
        public IEnumerable<int> GetOrganizationsUserHasRightsTo(int personId, bool modify)
        {
            string viewName = modify ? "vLicRight_Modify" : "vLicRight_Read";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>("select ISNULL(NodeId,0) from " + viewName + " where PersonId = @personId", new { personId }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// The two numbers are written into the SQL text as literals rather than passed as
        /// parameters. The final UNION adds 0, so the list holds 0 even when no node matches. UNION
        /// also removes duplicate node ids.
        /// </summary>
        public IEnumerable<int> GetAllOrganizations()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(String.Format(@"
                select nc.intNodeId
                from tblNode nc
                join vPropertyKind p on p.lintNodeId = nc.intNodeId and p.intKindCode = {0}
                where nc.lintClassId = {1}  and nc.IsActive = 1

                union
                select 0", 48, 51), null, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Returns null when the licence has no link to that product.
        /// </summary>
        public LicDowngrade GetLinkedProduct(int licenseId, int productId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<LicDowngrade>("select * from LicDowngrade where LicHistId = @licenseId and ProductId = @productId", new { licenseId, productId }, scope.Transaction);
            }
        }

        /// <summary>
        /// UNION merges the primary product with the linked ones and drops duplicates. Primary
        /// product 10 with links to 10 and 12 gives 2, not 3. COUNT(ProductId) ignores NULLs, so a
        /// licence without a primary product counts only its links.
        /// </summary>
        public int GetProductsCount(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(@"select count(P.ProductId) from (
                    select  lintProductId ProductId from tblLicHist where intLicHistId = @id
	                union
                    select distinct ProductId from LicDowngrade where LicHistId = @id
                ) P", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// The row being edited is excluded by its own id, so saving an assignment unchanged does
        /// not report a clash with itself. An assignmentId that matches no row checks every item of
        /// the licence. No row means QueryFirstOrDefault returns false.
        /// </summary>
        public bool IsNodeAlreadyAssigned(int licenseId, int assignmentId, int objectId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool>(@"
            select top 1 1 from tblLicHistItem where lintLicHistId = @licenseId and NodeId = @objectId and intLicHistItemId != @assignmentId",
                    new { licenseId, assignmentId, objectId },
                    scope.Transaction);
            }
        }

        public void RemoveProduct(int softwareLicenseId, int productId)
        {
            string script = "delete LicDowngrade where LicHistId = @softwareLicenseId and ProductId = @productId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(script, new
                {
                    softwareLicenseId,
                    productId
                }, scope.Transaction);
            }
        }

        /// <summary>
        /// True when any NodeId appears on more than one item of the licence. SQL GROUP BY puts
        /// NULLs into one group, so two items with no NodeId also give true.
        /// </summary>
        public bool IsAssignedToSameObject(int licenseId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool>(
                    "select top 1 1 from tblLicHistItem where lintLicHistId = @licenseId group by NodeId having count(lintLicHistId) > 1",
                    new { licenseId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Not tied to a user. True as soon as any LicRight row grants modify for a specific node.
        /// An empty result reads as false.
        /// </summary>
        public bool ShowOrganizationField()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<bool>(
                    "select top 1 1 from LicRight where CanModify = 1 and NodeId is not null",
                    transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// Builds the candidate list of licences and free assignment items for a product on a
        /// computer. Placeholder {0} adds a block of unassigned items from vSwLic_ProductComputer,
        /// but only when computerId &gt; 0. {1} picks the licence type shown as 999999 available.
        /// {2} limits coverage to productId when it is &gt; 0. {3} and {4} are types kept even with
        /// no licences left. Each other row must have LicenseCount minus the summed assigned counts
        /// above 0, e.g. 5 - 5 = 0 drops it.
        /// </summary>
        public IEnumerable<dynamic> SuggestLicenseForProduct(string sample, int productId, int computerId, string activationKey)
        {
            // AssignPriority is department score plus key score. A department equal to the
            // computer's cost centre scores 1, an empty one 2, any other 5. A matching activation
            // key adds 0, otherwise 2. Empty department with a matching key gives 2, which ranks
            // above a matching department with another key, 3. ROW_NUMBER then orders by that sum,
            // newest item id first. Licence rows with a NULL item id sort after items with the
            // same sum.
            string script = string.Format(@"
                    select
	                    aux2.*, 
                        LicKind,
	                    prod.txtName PrimaryProduct,
	                    ROW_NUMBER() OVER(ORDER BY aux2.AssignPriority asc, aux2.intLicHistItemId desc) [Priority]
                    from (
	                    SELECT *
	                    FROM (
		                    SELECT 
			                    B.*,
			                    B.intLicHistId Id,
			                    B.intLicHistItemId ItemId,
                                B.LicenseCount [Count],
			                    B.intCount AvailableLicenses,
			                    LH2.txtLicName [Name],
			                    LH2.dteDate ValidFrom,
			                    LH2.lintProductId LicProductId
		                    FROM (
                                    {0}
				                    SELECT /* licence bez položek, kde PRODUKT je produkt i nahradni produkt */
					                    LH.intLicHistId,
					                    NULL intLicHistItemId,
					                    LH.txtActivationKey ActivationKey,
					                    LH.txtDepartment,
					                    LH.LicKindId,
                                        LH.LicenseCount,
					                    CASE WHEN LH.LicTypeId = {1} THEN 999999
						                    ELSE LH.LicenseCount - ISNULL(LHA.intActiveAssignedCount, 0)
					                    END AS intCount
				                    FROM (
						                    SELECT 
							                    lh.intLicHistId,
							                    lh.txtActivationKey,
							                    lh.txtDepartment,
							                    lh.LicenseCount,
							                    lh.LicTypeId,
							                    lh.LicKindId
						                    FROM tblLicHist lh
							                    join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId
						                    WHERE {2} lh.IsValid=1
							                    and lh.LicKindId!=case when (select 1 from vPropertyKindInherited where intKindCode=5 and lintNodeId=@computerId)=1 then 0 else 2 end
							                    and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled = 1)
					                    ) AS LH
					                    LEFT JOIN 
							                    (SELECT /* pocet pridelenych polozek */
								                    lintLicHistId,
								                    SUM(LicensesCount) AS intActiveAssignedCount
							                    FROM tblLicHistItem
							                    GROUP BY lintLicHistId) AS LHA 
						                    ON LH.intLicHistId=LHA.lintLicHistId
					                    WHERE LH.LicTypeId IN ({3}, {4}) 
						                    OR (LH.LicenseCount - ISNULL(LHA.intActiveAssignedCount, 0)) > 0
			                    ) AS B
			                    INNER JOIN tblLicHist AS LH2 ON B.intLicHistId=LH2.intLicHistId
			                    LEFT JOIN vLicHist_InvoiceDocumentLast AS idl ON B.intLicHistId=idl.LicHistId
			                    LEFT JOIN tblDocument AS D ON D.id=idl.AMDocumentId
			                    LEFT JOIN LicType LCT ON LCT.id=LH2.LicTypeId
			                    LEFT JOIN vPropertyKind pklo on pklo.lintNodeId=LH2.OrganizationNodeId and pklo.intKindCode=48
			                    left join vPropertyKindInherited pkno on pkno.lintNodeId=@computerId and pkno.intKindCode=48
			                    WHERE (LH2.OrganizationNodeId is null or isnull(pklo.txtValue,'')=isnull(pkno.txtValue,''))
		                    ) AS AUX
	                    left join (
		                    select
			                    NodeId,
			                    Centre
		                    from vNodeCostCentre
	                    ) cc on cc.NodeId=@computerId
	                    cross apply (
		                    select 
			                    case isnull(AUX.txtDepartment,'')
				                    when cc.Centre then 1 
				                    when '' then 2
				                    else 5
			                    end + 
			                    case when isnull(AUX.ActivationKey,'')=@activationKey 
				                    then 0 
				                    else 2 
			                    end AssignPriority
	                    ) prio
	                    outer apply (select top 1 1 Pack from tblProductPack where lintProductPackId=AUX.LicProductId) pp
                    ) aux2
                    left join LicHistCust AS CLICHIST on CLICHIST.LicHistId = aux2.intLicHistId
                    left join LicKind lk on lk.id=aux2.LicKindId
                    left join tblProduct prod on prod.intProductId = aux2.LicProductId
                    where ((aux2.Name + ' ' + prod.txtName) LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')",
                (computerId > 0 ? @"
				                    SELECT  /* nepřiřazené položky, kde PRODUKT je produkt i nahradni produkt */
					                    vSwLic_ProductComputer.intLicHistId,
					                    vSwLic_ProductComputer.intLicHistItemId,
					                    vSwLic_ProductComputer.ActivationKey,
					                    vSwLic_ProductComputer.txtDepartment,
					                    LicKindId,
					                    tLH.LicenseCount,
					                    lhi.LicensesCount AS intCount
				                    FROM 
					                    vSwLic_ProductComputer
					                    LEFT JOIN tblLicHist tLH ON vSwLic_ProductComputer.intLicHistId = tLH.intLicHistId
					                    LEFT JOIN tblLicHistItem lhi ON vSwLic_ProductComputer.intLicHistItemId=lhi.intLicHistItemId
				                    WHERE " + (productId > 0 ? "vSwLic_ProductComputer.lintProductId=@productId AND " : "") + @" vSwLic_ProductComputer.NodeId IS NULL
				                    UNION ALL
                                    " : ""),
                2,
                (productId > 0 ? "lpc.ProductId=@productId and " : ""),
                2,
                3
                );
            // Scope is taken only after the SQL string is complete; parameters are passed
            // separately, and only the fixed fragments are formatted into the text.
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(script, new { sample, productId, computerId, activationKey }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// UNION merges keys found on items and on licence headers and removes duplicates, so a key
        /// used in both places is suggested once. NULL keys are filtered out before the merge.
        /// </summary>
        public IEnumerable<dynamic> SuggestActivationKey(string sample)
        {
            const string script = @"
                    SELECT ActivationKey as Name
                    FROM (
	                    SELECT ActivationKey FROM tblLicHistItem WHERE NOT(ActivationKey IS NULL)
	                    UNION
	                    SELECT txtActivationKey ActivationKey FROM tblLicHist WHERE NOT(txtActivationKey IS NULL)
                    ) AS Aux
                    where (ActivationKey LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(script, new { sample }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Draws on three sources: departments on licences not invalidated, on assignment items,
        /// and the department property of visible, active nodes. UNION removes duplicates, and the
        /// names come back sorted.
        /// </summary>
        public IEnumerable<dynamic> SuggestCostCentre(string sample)
        {
            const string script = @"
                    SELECT txtDepartment as Name
                    FROM (
	                    SELECT txtDepartment FROM tblLicHist WHERE NOT(txtDepartment IS NULL) AND InvalidatedDate IS NULL
	                    UNION
	                    SELECT txtDepartment FROM tblLicHistItem WHERE NOT(txtDepartment IS NULL)
	                    UNION
	                    SELECT pkd.txtValue as txtDepartment
                        FROM vPropertyKind_Department pkd
                        JOIN tblNode n ON n.intNodeId = pkd.lintNodeId
                        WHERE n.IsHidden = 0
                        AND n.IsActive = 1
                        AND NOT(txtValue IS NULL)
                    ) AS Aux
                    where (txtDepartment LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') ORDER BY txtDepartment";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(script, new { sample }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Like SuggestActivationKey, but for inventory numbers and sorted by value.
        /// </summary>
        public IEnumerable<dynamic> SuggestInventoryNum(string sample)
        {
            const string script = @"
                    SELECT txtInventoryNum as Name
                    FROM (
	                    SELECT txtInventoryNum FROM tblLicHist WHERE NOT(txtInventoryNum IS NULL)
	                    UNION
	                    SELECT txtInventoryNum FROM tblLicHistItem WHERE NOT(txtInventoryNum IS NULL)
                    ) AS Aux
                    where (txtInventoryNum LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')
                    ORDER BY txtInventoryNum";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(script, new { sample }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// AvailableLicenses is 999999 for the type formatted in as {0}. Otherwise it is
        /// LicenseCount, clamped to 0 when negative, minus the counts of items that have a NodeId.
        /// Count 10 with items of 3 (assigned) and 2 (no node) gives 7. Unassigned items do not
        /// reduce the figure, unlike in SuggestLicenseForProduct.
        /// </summary>
        public IEnumerable<dynamic> SuggestLicense(string sample)
        {
            string script = string.Format(@"
                    SELECT * FROM (
                        SELECT
                            l.intLicHistId Id,
                            l.txtLicName Name,
                            l.LicenseCount Count,
                            l.dteDate ValidFrom,
                            l.txtInventoryNum InventoryNumber,
                            p.txtName PrimaryProduct,
	                        CASE
		                        WHEN l.LicTypeId={0} THEN 999999
		                        WHEN l.IsValid=0 THEN 0
		                        ELSE ISNULL(CASE WHEN l.LicenseCount<0 THEN 0
			                        ELSE l.LicenseCount
			                        END
		                        ,0)
		                        - ISNULL(LA.intAssignedCount, 0)
	                        END	as AvailableLicenses
                        FROM tblLicHist l
                        join tblProduct p on p.intProductId = l.lintProductId
						LEFT JOIN
							(SELECT
								lintLicHistId,
								SUM(LicensesCount) AS intAssignedCount
							FROM tblLicHistItem
							WHERE NodeId IS NOT NULL
							GROUP BY lintLicHistId
							) AS LA ON l.intLicHistId=LA.lintLicHistId
                        WHERE l.IsValid = 1
                    ) AS T
                    where (Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') ORDER BY Name", 2);
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query(script, new { sample }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Moves items from the old key to the new one, with a NULL-aware match because SQL "="
        /// never matches NULL. With old null, only items with no key are updated. With old "A",
        /// only items holding "A". Items that already carried a different key keep it.
        /// </summary>
        public void UpdateLicenseItemsActivationKey(int licenseId, string oldActivationKey, string activationKey)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    "update tblLicHistItem set ActivationKey = @activationKey where lintLicHistId = @licenseId and ((@oldActivationKey is null and ActivationKey is null) or (@oldActivationKey is not null and ActivationKey = @oldActivationKey))",
                    new { licenseId, activationKey, oldActivationKey }, scope.Transaction);
            }
        }

        /// <summary>
        /// Same NULL-aware old-to-new replacement as UpdateLicenseItemsActivationKey, applied to
        /// txtDepartment.
        /// </summary>
        public void UpdateLicenseItemsCostCenter(int licenseId, string oldCostCenter, string costCenter)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    "update tblLicHistItem set txtDepartment = @costCenter where lintLicHistId = @licenseId and ((@oldCostCenter is null and txtDepartment is null) or (@oldCostCenter is not null and txtDepartment = @oldCostCenter))",
                    new { licenseId, costCenter, oldCostCenter }, scope.Transaction);
            }
        }

        /// <summary>
        /// Sets every item of the licence to a count of 1, whatever it held before. Items with
        /// count 3 afterwards make GetAssignedLicesesCount drop by 2 each.
        /// </summary>
        public void SetLicenseAssignmentCountToOne(int licenseId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    "update tblLicHistItem set LicensesCount = 1 where lintLicHistId = @licenseId",
                    new { licenseId }, scope.Transaction);
            }
        }

        /// <summary>
        /// The old product id acts as a guard: if the link no longer points at oldProductId,
        /// nothing is updated and the discarded affected-row count is the only sign.
        /// </summary>
        public void UpdateLinkedProduct(int licenseId, int oldProductId, int productId, string notes)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    "update LicDowngrade set ProductId = @productId, [Desc] = @notes where LicHistId = @licenseId and ProductId = @oldProductId ",
                    new { licenseId, productId, oldProductId, notes }, scope.Transaction);
            }
        }

        /// <summary>
        /// Same guard as UpdateLinkedProduct. The primary product and its notes change only while
        /// the licence still has oldProductId.
        /// </summary>
        public void SetPrimaryProduct(int licenseId, int oldProductId, int productId, string notes)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(
                    @"update tblLicHist set lintProductId = @productId, ProductNotes = @notes
                                                where intLicHistId = @licenseId and lintProductId = @oldProductId",
                    new { licenseId, productId, oldProductId, notes }, scope.Transaction);
            }
        }

        /// <summary>
        /// A null assignmentId checks all items of the licence; otherwise that item is excluded so
        /// it does not match its own key. Dapper turns the count into a bool, so any nonzero count
        /// reads as true. A null activationKey matches no row through "=", so it gives false.
        /// </summary>
        public bool IsActivationKeyAlreadyUsed(int licenseId, int? assignmentId, string activationKey)
        {
            using (var scope = ConnectionScope.Get())
            {
                string script = @"SELECT COUNT(*) Cnt 
                            FROM tblLicHistItem as LHI
                        WHERE ActivationKey=@activationKey AND lintLicHistId=@licenseId AND (@assignmentId IS NULL OR intLicHistItemId!=@assignmentId)";
                return scope.Connection.QueryFirstOrDefault<bool>(
                    script, new { licenseId, assignmentId, activationKey }, scope.Transaction);
            }
        }

        /// <summary>
        /// Dapper expands the IN list into one parameter per id. The result is buffered, so it can
        /// be enumerated after the scope is disposed.
        /// </summary>
        public IEnumerable<tblLicHistItem> GetAssignments(IEnumerable<int> assignmentsIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tblLicHistItem>(
                    "select * from tblLicHistItem where intLicHistItemId in @assignmentsIds",
                    new { assignmentsIds },
                    scope.Transaction, true);
            }
        }

        /// <summary>
        /// Returns true when no listed licence breaks the rule. With perMachine it searches for any
        /// per-user licence, and without it for any licence that is not per-user; finding one
        /// returns false. Entries that are not integers are skipped: "3, x,5" becomes [3, 5]. When
        /// nothing is found, ExecuteScalar yields 0 and the method returns true, which includes a
        /// null or empty list.
        /// </summary>
        public bool AreAllLicesesOfSpecificKind(string licenseIds, bool perMachine)
        {
            using (var scope = ConnectionScope.Get())
            {
                string eq = perMachine ? "=" : "!=";
                var ids = (licenseIds ?? string.Empty).Split(',')
                    .Select(s => int.TryParse(s.Trim(), out int value) ? (int?)value : null)
                    .Where(v => v.HasValue).Select(v => v.Value).ToList();
                return scope.Connection.ExecuteScalar<int>(
                    "select top 1 1 from tblLicHist where intLicHistId in @ids and LicKindId" + eq + "@perUser", 
                    new { ids, perUser = LicenseKind.PerUser }, scope.Transaction) == 1 ? false : true;
            }
        }

        /// <summary>
        /// Ids come from the database function ftLicHistRelations and are materialized with ToList
        /// before the scope closes.
        /// </summary>
        public List<int> GetRelatedLicenses(int id)
        {

            using (var scope = ConnectionScope.Get())
            {
                string script =  @"select id from dbo.ftLicHistRelations(@id)
                ";
                var result = new List<int>();
                result = scope.Connection.Query<int>(script, new { id }, scope.Transaction).ToList();
                return result;
            }
        }

        /// <summary>
        /// Each relation type appears once under its BeginName with its positive id. Directional
        /// types appear again under EndName with the id negated, so the sign tells the direction.
        /// Directional type 4 gives (BeginName, 4) and (EndName, -4).
        /// </summary>
        public IEnumerable<LicenseRelationTypesModel> GetSeparateRelationTypes()
        {
            const string script = @"select BeginName RelationName, id RelationTypeId
                            from LicHistRelationType
                            union all
                            select EndName RelationName, -id RelationTypeId
                            from LicHistRelationType
                            where Directional = 1";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<LicenseRelationTypesModel>(script, transaction:scope.Transaction);
            }
        }

        /// <summary>
        /// Returns null when no relation has that id.
        /// </summary>
        public LicHistRelation GetRelation(int id)
        {
            const string script = @"select * from LicHistRelation where id=@id";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<LicHistRelation>(
                    script, new {id}, scope.Transaction);
            }
        }
    }
}
