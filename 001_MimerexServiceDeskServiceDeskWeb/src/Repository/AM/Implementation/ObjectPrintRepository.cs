/*
 * Gathers the asset nodes tied to a person or object and turns them into flat rows for printing or
 * transfer. The id queries use tblNodeParent as a node-to-ancestor table and keep only active
 * nodes that carry a kind 11 or 102 property. GetEntrustedIds and GetReponsibleIds split a node's
 * assets into those below it and those pointed at it by a kind 145 property. GetObjectRows and
 * GetUserRow then build pivot SQL whose columns are discovered at run time from tblKind. Every
 * public method opens its own ConnectionScope and runs on that scope's transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.Global;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ObjectPrintRepository : IObjectPrintRepository
    {
        public IEnumerable<int> GetEntrustedIds(int nodeId)
        {
            // @userNodeId is the class 7 ancestor of nodeId with the longest txtPath. The result
            // is every active node below nodeId with a kind 11 or 102 property, minus nodes whose
            // kind 145 property points at a node other than @userNodeId. A node whose kind 145
            // property points at that user node, or that has no kind 145 property, stays in the
            // result. distinct removes the repeats that come from nodes with several matching
            // properties.
            var sql = @"
                declare @responsibleForPropertyId int = (select intKindId from tblKind where intKindCode = 145)
                declare @userNodeId int = (
                	select top(1) n.intNodeId
                	from tblNodeParent as np
                	inner join tblNode as n on n.intNodeId = np.lintParentNodeId and n.lintClassId = 7 -- user
                	where np.lintNodeId = @nodeId
                	order by LEN(n.txtPath) desc
                )

                -- svereny majetek uzivatele
                select distinct n.intNodeId
                from tblNodeParent as np
                	join tblNode n on n.intNodeId = np.lintNodeId
                	join tblProperty rp on rp.lintNodeId = n.intNodeId
                	join
                	(
                		select intKindId 
                		from tblKind
                		where intKindCode in (11, 102) -- Inventární číslo, Evidenční číslo
                	) as rk on rk.intKindId  = rp.lintKindId
                	left join tblProperty p on p.lintNodeId = n.intNodeId and p.lintKindId = @responsibleForPropertyId and p.NodeIdValue != @userNodeId -- majetek za ktery zodpovida nekdo jiny
                where np.lintParentNodeId = @nodeId -- nadrazeny objekt majetku v libovolne vysce
                	and p.intPropertyId is null -- neni to majetek za ktery zodpovida nekdo jiny
                	and n.IsActive = 1
            ";

            using (var info = ConnectionScope.Get())
                return info.Connection.Query<int>(sql, new { nodeId }, info.Transaction);
        }

        public IEnumerable<int> GetReponsibleIds(int nodeId)
        {
            // Works as the complement of GetEntrustedIds: it returns nodes whose kind 145 property
            // has NodeIdValue equal to nodeId and drops them when the anti-join finds nodeId among
            // their ancestors. The np.lintNodeId != np.lintParentNodeId condition ignores a node's
            // link to itself, so only a real ancestor excludes a node.
            var sql = @"
                declare @responsibleForPropertyId int = (select intKindId from tblKind where intKindCode = 145)

                -- za co zodpovida
                select distinct n.intNodeId
                from tblProperty p
                	join tblNode n on n.intNodeId = p.lintNodeId
                	join tblProperty rp on rp.lintNodeId = n.intNodeId
                	join
                	(
                		select intKindId 
                		from tblKind
                		where intKindCode in (11, 102) -- Inventární číslo, Evidenční číslo
                	) as rk on rk.intKindId  = rp.lintKindId
                	left join tblNodeParent np on np.lintNodeId = n.intNodeId and np.lintNodeId != np.lintParentNodeId and np.lintParentNodeId = @nodeId
                where p.NodeIdValue = @nodeId
                    and p.lintKindId = @responsibleForPropertyId -- za majetek zodpovida uzivatel
                	and np.lintNodeId is null -- neni to svereny majetek uzivatele
                	and n.IsActive = 1
            ";
            using (var info = ConnectionScope.Get())
                return info.Connection.Query<int>(sql, new { nodeId }, info.Transaction);
        }

        public IEnumerable<int> GetSubNodeIds(IEnumerable<int> idList)
        {
            // Dapper expands @idList into one parameter per element. The query returns the active
            // descendants of any listed node that carry a kind 11 or 102 property, with each id
            // listed once.
            var sql = @"
                select distinct n.intNodeId
                from tblNodeParent as np
                	join tblNode as n on n.intNodeId = np.lintNodeId and n.IsActive = 1
                	join tblProperty as rp on rp.lintNodeId = np.lintNodeId
                	join
                	(
                		select intKindId 
                		from tblKind
                		where intKindCode in (11, 102) -- inventory or registration number
                	) as rk on rk.intKindId  = rp.lintKindId
                where np.lintParentNodeId in @idList
            ";

            using (var info = ConnectionScope.Get())
                return info.Connection.Query<int>(sql, new { idList }, info.Transaction);
        }

        public IList<IDictionary<string, object>> GetObjectRows(IEnumerable<int> idList, string propertyPrefix)
        {
            // GetNodeSql runs its own metadata query and disposes that scope before this method
            // opens the one that runs the generated SQL.
            var sql = GetNodeSql(idList, propertyPrefix);

            using (var info = ConnectionScope.Get())
                return info.Connection.Query(sql, transaction: info.Transaction).Select(x => (IDictionary<string, object>)x).ToList();
        }

        private static string GetNodeSql(IEnumerable<int> idList, string propertyPrefix)
        {
            // These ids are formatted straight into the SQL text, both in the kind query and in
            // the final where clause, instead of being passed as parameters.
            var ids = StringLib.ArrayToString(idList);

            // Collects the distinct property kinds found on descendants of the listed nodes. Each
            // kind becomes one pivot column in the final query.
            var kindIdSql = string.Format(@"
                select distinct
                	k.intKindId as Id,
                	k.txtName as Name
                from tblNode n
                	join tblNodeParent np on np.lintParentNodeId = n.intNodeId
                	join tblProperty p on p.lintNodeId = np.lintNodeId
                	join tblKind k on k.intKindId = p.lintKindId
                where n.intNodeId in ({0})
                ", ids);

            var columnSql = string.Empty;
            var mainSql = string.Empty;
            var pivotSql = string.Empty;
            var separator = string.Empty;

            using (var info = ConnectionScope.Get())
            {
                // Each kind appends to three parallel lists. With propertyPrefix "P_", kind 5
                // named Serial followed by kind 9 named Color gives columnSql "p.[5] as
                // [P_Serial], p.[9] as [P_Color]", mainSql "5, 9" and pivotSql "[5], [9]".
                foreach (var x in info.Connection.Query(kindIdSql, transaction: info.Transaction))
                {
                    var id = (int)x.Id;
                    var name = (string)x.Name;

                    // Doubling ] escapes it inside the bracketed alias. A null prefix or name
                    // formats as empty text, so the alias then consists of the other part alone.
                    columnSql += string.Format("{0}p.[{1}] as [{2}{3}]", separator, id, propertyPrefix?.Replace("]", "]]"), name?.Replace("]", "]]"));
                    mainSql += string.Format("{0}{1}", separator, id);
                    pivotSql += string.Format("{0}[{1}]", separator, id);

                    // separator becomes ", " only after the first kind, so none of the lists
                    // starts with a comma.
                    separator = ", ";
                }
            }

            // The pivot turns each node's property rows into one column per kind id and takes
            // max(txtValue) for each kind. isnull maps a stored null value to an empty string, so
            // an empty cell means the property exists without a value, while NULL means the node
            // lacks that property. Rows are limited to listed nodes carrying a kind 11 or 102
            // property and are ordered by class text, name and id.
            return string.Format(@"
                select
                	n.intNodeId [NodeId],
                	n.txtName [Name],
                	nd.txtText [Class],
                	n.txtPath [Path],
                    {0}
                from tblNode n
                	join tblDict nd on nd.lintClassId=n.lintClassId
                	join tblProperty rp on rp.lintNodeId = n.intNodeId
                	join
                	(
                		select intKindId 
                		from tblKind
                		where intKindCode in (11, 102) -- Inventární číslo, Evidenční číslo
                	) as rk on rk.intKindId  = rp.lintKindId
                    left join
                    (
                		select p.lintNodeId, k.intKindId, isnull(p.txtValue, '') as txtValue
                		from tblProperty p
                			join tblKind k on k.intKindId = p.lintKindId
                		where k.intKindId in ({1})
                    ) as pb
                    pivot
                    (
                        max(txtValue) for intKindId in ({2})
                    ) as p on p.lintNodeId = n.intNodeId
                where n.intNodeId in ({3})
                order by [Class], [Name], [NodeId]
            ", columnSql, mainSql, pivotSql, ids);
        }

        public IDictionary<string, object> GetUserRow(int objectId, string propertyPrefix)
        {
            var sql = GetUserSql(objectId, propertyPrefix);

            using (var info = ConnectionScope.Get())
                return info.Connection.Query(sql, transaction: info.Transaction).Select(x => (IDictionary<string, object>)x).First();
        }

        private static string GetUserSql(int objectId, string propertyPrefix)
        {
            // Unlike GetNodeSql, this takes the kinds from the node's own properties, not from its
            // descendants. objectId is an int, so it formats as a plain number.
            var kindIdSql = string.Format(@"
                select distinct
                	k.intKindId as Id,
                	k.txtName as Name
                from tblNode n
                	join tblProperty p on p.lintNodeId = n.intNodeId
                	join tblKind k on k.intKindId = p.lintKindId
                where n.intNodeId = {0}
                ", objectId);

            var columnSql = string.Empty;
            var mainSql = string.Empty;
            var pivotSql = string.Empty;
            var separator = string.Empty;

            using (var info = ConnectionScope.Get())
            {
                foreach (var x in info.Connection.Query(kindIdSql, transaction: info.Transaction))
                {
                    var id = (int)x.Id;
                    var name = (string)x.Name;

                    columnSql += string.Format("{0}p.[{1}] as [{2}{3}]", separator, id, propertyPrefix?.Replace("]", "]]"), name?.Replace("]", "]]"));
                    mainSql += string.Format("{0}{1}", separator, id);
                    pivotSql += string.Format("{0}[{1}]", separator, id);

                    separator = ", ";
                }
            }

            // Only the pivoted property columns are selected. The join with rp repeats the node
            // once for each property it has, and distinct collapses those copies into one row.
            return string.Format(@"
                select distinct
                    {0}
                from tblNode n
                	join tblDict nd on nd.lintClassId=n.lintClassId
                	join tblProperty rp on rp.lintNodeId = n.intNodeId
                    left join
                    (
                		select p.lintNodeId, k.intKindId, isnull(p.txtValue, '') as txtValue
                		from tblProperty p
                			join tblKind k on k.intKindId = p.lintKindId
                		where k.intKindId in ({1})
                    ) as pb
                    pivot
                    (
                        max(txtValue) for intKindId in ({2})
                    ) as p on p.lintNodeId = n.intNodeId
                where n.intNodeId = {3}",
                columnSql,
                mainSql,
                pivotSql,
                objectId);
        }

        public bool IsEntrustedAssetForUseToReceiver(int userNodeId, string objectIds)
        {
            return false;
        }

        public bool IsReceiverResponsibleForAsset(int userNodeId, string objectIds)
        {
            return false;
        }

        public bool IsEntrustedAssetForUseToGiver(int userNodeId, string objectIds)
        {
            return false;
        }


        public bool IsGiverResponsibleForAsset(int userNodeId, string objectIds)
        {
            return false;
        }

        public int GetLastUsedConfirmType(int personId)
        {
            // Picks the newest non-removed document created by personId. FirstOrDefault yields 0
            // when there is none.
            var sql = @"select top 1 TransferConfirmTypeId from tblDocument
where liCreatedPersonId = @personId and dteRemoved is null
order by CreatedDate desc";

            using (var info = ConnectionScope.Get())
                return info.Connection.Query<int>(sql, new { personId }, info.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// A flag is true when at least one pair made of a listed object and a node below it
        /// matches. The inner select scores each pair 0 or 1, and the outer max keeps 1 if any pair
        /// scored it. Dapper maps the four columns onto the tuple by position.
        /// </summary>
        public (bool ReceiverEntrusted, bool ReceiverResponsible, bool OriginatorEntrusted, bool OriginatorResponsible) GetAssetsRelationships(int originatorId, int receiverId, string objectIds)
        {
            // r2 matches each object against the active non-user nodes the receiver is responsible
            // for. r3 and r4 use only the latest history row with flags 768 per node.
            var sql = @"select
	max(ReceiverEntrusted) ReceiverEntrusted,
	max(ReceiverResponsible) ReceiverResponsible,
	max(OriginatorEntrusted) OriginatorEntrusted,
	max(OriginatorResponsible) OriginatorResponsible
from (
		select
			case when r1.lintNodeId is not null then 1 else 0 end ReceiverEntrusted,
			case when r2.Responsible is not null then 1 else 0 end ReceiverResponsible,
			case when r3.lintNodeId is not null then 1 else 0 end OriginatorEntrusted,
			case when r4.lintNodeId is not null then 1 else 0 end OriginatorResponsible
		from tblNode n
			join tblNodeParent np on np.lintParentNodeId=n.intNodeId
			join dbo.ftCommaListToTableIds(@objectIds) ids on ids.id=n.intNodeId
			join tblNode o on o.intNodeId=np.lintNodeId
			left join (
				select
					np.lintNodeId
				from tblNodeParent np
				where np.lintParentNodeId=@receiverId
			) r1 on r1.lintNodeId=o.intNodeId
			left join (
				select distinct
					1 Responsible,
					p.lintNodeId
				from tblProperty p
					join tblNode n on n.intNodeId=p.lintNodeId
				where p.NodeIdValue=@receiverId
					and p.ParentNodeId is null
					and n.lintClassId!=7
					and n.IsActive = 1
			) r2 on r2.lintNodeId=o.intNodeId
			left join (
				select
					h.lintNodeId
				from (
						select
							h.lintNodeId,
							h.lintOp2NodeId,
							row_number() over (partition by h.lintNodeId order by h.dteDateTime desc) rn
						from tblHistory h
						where h.intFlags=768
							and h.lintNodeId!=@receiverId
					) h
					join tblNodeParent np on np.lintNodeId=h.lintOp2NodeId and np.lintParentNodeId=@originatorId
				where h.rn=1
			) r3 on r3.lintNodeId=o.intNodeId
			left join (
				select
					h.lintNodeId
				from (
						select
							h.lintNodeId,
							h.lintOp2NodeId,
							row_number() over (partition by h.lintNodeId order by h.dteDateTime desc) rn
						from tblHistory h
						where h.intFlags=768
							and h.lintNodeId!=@receiverId
					) h
					join tblNodeParent np on np.lintNodeId=h.lintOp2NodeId
					join tblNode n on n.intNodeId=np.lintParentNodeId and n.lintClassId!=7
					join tblProperty p on p.lintNodeId=np.lintParentNodeId and p.NodeIdValue=@originatorId and p.ParentNodeId is null
				where h.rn=1
			) r4 on r4.lintNodeId=o.intNodeId
	) t";

            // r1 flags descendants that also lie below receiverId. In r3 the latest history row's
            // lintOp2NodeId must lie below originatorId. In r4 it must lie below a non-class-7
            // node whose property with null ParentNodeId points at originatorId. History rows for
            // receiverId itself are skipped in both.
            using (var info = ConnectionScope.Get())
                return info.Connection.Query<(bool ReceiverEntrusted, bool ReceiverResponsible, bool OriginatorEntrusted, bool OriginatorResponsible)>(sql, new { originatorId, receiverId, objectIds }, info.Transaction).FirstOrDefault();
        }
    }
}
