/*
 * Reads and updates asset-management objects (tree nodes in tblNode) with Dapper, mostly through
 * inline SQL and a few stored procedures. Every method opens its own scope from
 * ConnectionScope.Get and passes the scope's Transaction to each command. Tree methods build their
 * WHERE and JOIN clauses from the caller's role flags, so the same text yields different row sets
 * for admins, users under object rights and users with only an AM role. Lookups by id fall back to
 * a placeholder node, null, 0 or false when no row matches. Some suggestion queries read the
 * current person from PersonPrincipal instead of taking it as an argument.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ObjectRepository : IObjectRepository
    {
        /// <summary>
        /// Get object subtree
        /// </summary>
        /// <param name="isAMAdmin">Admin may read all</param>
        /// <param name="usingObjectsRights">Read only for supervised objects</param>
        /// <param name="haveAnyAmRole">Must have some AM role for see the tree</param>
        public IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? objectId, bool showHidden, IEnumerable<int> rootClassIds = null, 
            string treeRootName = null, bool showDiscardedAssets = true, bool showTemplates = false, bool showAllObjects = false)
        {
            // An empty or null search text turns off both search modes, so the procedure never
            // scans for matches or their ancestors when there is nothing to match.
            if (string.IsNullOrEmpty(searchText))
            {
                searchText = null;
                searchInNames = false; //aby jsme neprochazeli cely strom nejdrive kvuli najiti prabuzich pro searchInNames
                searchInProperties = false;//aby jsme neprochazeli cely strom nejdrive kvuli najiti prabuzich pro searchInProperties                                                  
            }
            // Parameters are passed by position, so this order must match the procedure signature.
            // showAllObjects is not passed on.
            string sp = $"exec Internal.spObjectTree @personId,@isAMAdmin,@usingObjectsRights,@haveAnyAmRole,@searchText,@searchInNames,@searchInProperties,@objectId,@showHidden, @rootClassIds, @treeRootName, @showDiscardedAssets, @showTemplates";
            // Class ids travel as one comma-separated string: for example [5, 8] becomes "5,8". A
            // null or empty list becomes "", which is then sent as NULL.
            string rootClasses = String.Join(",", rootClassIds ?? new List<int>());
            using (var scope = ConnectionScope.Get())
            {
                var objects = scope.Connection.Query<ObjectsTreeModel>(sp, new
                {
                    personId,
                    isAMAdmin,
                    usingObjectsRights,
                    haveAnyAmRole,
                    searchText,
                    searchInNames,
                    searchInProperties,
                    objectId,
                    showHidden,
                    rootClassIds = (rootClasses == string.Empty) ? null : rootClasses,
                    treeRootName,
                    showDiscardedAssets,
                    showTemplates
                }, scope.Transaction);
                // Dapper's Query buffers its rows by default, so renaming items here changes the
                // same objects that are returned below.
                if (showTemplates)
                {
                    foreach (var item in objects)
                    {
                        // Only rows flagged isDefaultTemplate get the localized suffix: "Printer"
                        // becomes "Printer (<DefaultObjectTemplate text>)". Other rows keep their
                        // name.
                        item.name = item.isDefaultTemplate ? $"{item.name} ({Localization.DefaultObjectTemplate})" : item.name;
                    }
                }
                return objects;
            }
        }

        public void Delete(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The third argument is the literal 10. The id is sent as a string, matching the
                // procedure's list parameter.
                string sp = "exec spRemoveObjects @objectIds, @childOnly, 10";
                int removeCounter;
                // The procedure is called again and again while Execute reports a positive
                // affected-row count. The loop ends on the first pass that reports zero or a
                // negative count.
                do
                {
                    removeCounter = scope.Connection.Execute(sp, new
                    {
                        objectIds = id.ToString(),
                        childOnly = false
                    }, scope.Transaction);
                }
                while (removeCounter > 0);
            }
        }
        /// <summary>
        /// Returns the direct children of objectId, already shaped as tree rows. Visibility, the
        /// isParent flag and the drag permission are all decided by SQL fragments chosen from the
        /// role flags.
        /// </summary>
        public IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId, bool isAssetManager)
        {
            // The default-template suffix is added in SQL here, whereas GetObjectSubtree adds it
            // in C# afterwards. The Localization text is concatenated into the statement rather
            // than passed as a parameter.
            string sql = @"SELECT
                                intNodeId id,
                                lintParentId pId,
                                case when cl.DefaultObjectTemplateNodeId is not null then (txtName + ' (" + Localization.DefaultObjectTemplate + @")') else txtName end name,
								n.lintClassId classId,
                                lintIconId icon,
                                case when (
									select top 1 1 
									from tblNode ch
									------ prava videt alespon jeden podrazeny objekt ve stromu - kontrola pouze role v AM --------- 
									" + (haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ") + @" ---------------------------------
									    ch.lintParentId=n.intNodeId
								) is null then 0 else 1 end isParent,
								0 target,
								IsHidden,
								c.txtClass className,
								n.RequiredPropertyAlert requiredPropertyAlert,
								case when n.IsActive = 1 then 0 else 1 end as hideRequiredPropertyAlert,
                                case when cl.DefaultObjectTemplateNodeId is not null then 1 else 0 end as isDefaultTemplate,
								------ prava na presun objektu --------- 
								" + (isAMAdmin ? "1" : (usingObjectsRights ? "case when m.liNodeId is null then 0 else 1 end" : (isAssetManager ? "1" : "0"))) + @" as drag
								----------------------------------------
                    FROM 
                        tblNode n 
						join vClass c on lintClassId = c.intClassId
                        left join tblClass cl on cl.DefaultObjectTemplateNodeId = n.intNodeId
						------ prava na presun objektu --------- 
						" + ((!isAMAdmin & usingObjectsRights) ? "left join vPersonNodeRight_Move m on m.liPersonId=@personId and m.liNodeId=n.intNodeId" : "") + @"						
						---------------------------------------------
						------ prava videt objekt ve stromu --------- 
						" + (usingObjectsRights ? (isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=n.intNodeId and r.liPersonId = @personId WHERE ") : (haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ")) + @" ---------------------------------
						lintParentId = @objectId
					order by IsHidden, className, name";

            // Visibility rules for the children: without object rights a user with no AM role gets
            // "WHERE 0=1", so no rows come back. With object rights a non-admin gets an inner join
            // to vPersonNodeRight_Read, so only readable children appear. isParent is forced to 0
            // when haveAnyAmRole is false. drag is 1 for AM admins. Under object rights it depends
            // on a row in vPersonNodeRight_Move. Otherwise it is 1 only for asset managers. Rows
            // sort with IsHidden = 0 first.
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<ObjectsTreeModel>(sql, new
                {
                    personId,
                    objectId
                }, scope.Transaction);
            }

        }
        /// <summary>
        /// Get last book objects from current object to up
        /// </summary>
        /// <param name="objectId">Actual object</param>
        /// <returns></returns>
        public IEnumerable<ObjectNavigation> GetBreadCrumbObjects(int objectId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A recursive CTE climbs from the object through each parent up to the root, so
                // the object itself is included. The rows come ordered by the depth it counts: the
                // object first, then its parent, up to the root.
                string query = @"with Nodes as
                        (
                          select intNodeId, lintParentId, 0 as Depth
                          from tblNode
                          where intNodeId = @objectId
                          union all
                          select node.intNodeId, node.lintParentId, nodes.Depth + 1
                          from tblNode node
                            inner join Nodes nodes on node.intNodeId= nodes.lintParentId
                        )
                        select e.intNodeId as NodeId, e.txtName as NodeName
                        from Nodes ch
                          inner join tblNode e on ch.intNodeId = e.intNodeId
                        order by ch.Depth";

                return scope.Connection.Query<ObjectNavigation>(query, new
                {
                    objectId
                }, scope.Transaction);
            }
        }
        public Node GetById(int objectId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The inner join to vClassLoc for the current person's locale means a node whose
                // class has no text in that locale is treated like a missing node.
                var result = scope.Connection.QueryFirstOrDefault<Node>(@"
						select n.*, cl.LocalizedText as LocalizedClassName 
						from tblNode n 
						join vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
						where intNodeId = @objectId", new
                {
                    objectId,
                    localeId = PersonPrincipal.CurrentPerson.LocaleId()
                }, scope.Transaction);

                // Callers never get null. A missing id yields a new Node whose only set field is
                // the localized "record does not exist" name.
                if (result == null)
                {
                    result = new Node
                    {
                        txtName = Localization.RecordDoesNotExist
                    };
                }
                return result;
            }
        }
        public Node GetByClassId(int classId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Any node of the class may match, and there is no ORDER BY, so which node is
                // returned is not fixed when several share the class.
                var result = scope.Connection.QueryFirstOrDefault<Node>(@"
						select n.*, cl.LocalizedText as LocalizedClassName 
						from tblNode n 
						join vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
						where n.lintClassId = @classId", new
                {
                    classId,
                    localeId = PersonPrincipal.CurrentPerson.LocaleId()
                }, scope.Transaction);

                // Same placeholder fallback as GetById when no node of the class exists.
                if (result == null)
                {
                    result = new Node
                    {
                        txtName = Localization.RecordDoesNotExist
                    };
                }
                return result;
            }
        }

        public async Task<IEnumerable<SuggestNodeModel>> SuggestObjectClasses(string suggest, int? typeId, CancellationToken cancellationToken)
        {
            bool isAdminOrAmAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin();
            bool isAssetManager = PersonPrincipal.CurrentPerson.IsAssetManager();
            // A null typeId is checked as class 0. This runs its own query before the suggestion
            // query opens its scope.
            bool isComputer = IsComputer(typeId ?? 0);

            using (var scope = ConnectionScope.Get())
            {
                var sql = "";
                // Asset managers get only classes with bComputer = 1. Each class's icon is the
                // smallest lintIconId among readable descendants of nodes of class 3.
                if (isAssetManager)
                {
                    sql = @"
                    SELECT C.intClassId Id, D.txtText Name, '' Info, '' AS Path, T.IconId IconId
                    FROM tblClass C
                    LEFT JOIN tblDict D on C.intClassId = D.lintClassId
                    LEFT JOIN (
	                    select o.lintClassId, min(o.lintIconId) IconId
	                    from tblNode t
	                    join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
	                    join tblNode o on o.intNodeId = np.lintNodeId
                        join vPersonNodeRight_Read r on r.liNodeId=o.intNodeId and r.liPersonId = @personId
	                    where t.lintClassId = 3
	                    group by o.lintClassId
                    ) T on T.lintClassId = C.intClassId
                    WHERE (@query IS NULL OR D.txtText LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI) 
                    And C.bComputer = 1";
                }
                // This branch is assigned after the asset-manager one, so an AM admin who is also
                // an asset manager gets this query. Inside it isAdminOrAmAdmin is always true, so
                // the read-rights join is never emitted. Classes 2, 3, 4 and 43 are excluded.
                if (isAdminOrAmAdmin)
                {
                    sql = $@"
                    SELECT C.intClassId Id, D.txtText Name, '' Info, '' AS Path, T.IconId IconId
                    FROM tblClass C
                    LEFT JOIN tblDict D on C.intClassId = D.lintClassId
                    LEFT JOIN (
	                    select o.lintClassId, min(o.lintIconId) IconId
	                    from tblNode t
	                    join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
	                    join tblNode o on o.intNodeId = np.lintNodeId
                        {(isAdminOrAmAdmin ? "" : "join vPersonNodeRight_Read r on r.liNodeId=o.intNodeId and r.liPersonId = @personId")}
	                    where t.lintClassId = 3
	                    group by o.lintClassId
                    ) T on T.lintClassId = C.intClassId
                    WHERE (@query IS NULL OR D.txtText LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI) 
                    AND C.intClassId not in (2,3,4,43)
                    order by {(isComputer ? "C.bComputer desc" : "Name")}";
                }
                // A null suggest makes "@query IS NULL" true, so no name filter applies. Otherwise
                // the name must contain the text, compared case- and accent-insensitively under
                // Latin1_General_CI_AI.
                return await scope.Connection.QueryAsync<SuggestNodeModel>(new CommandDefinition(sql, new
                {
                    query = suggest,
                    personId = PersonPrincipal.CurrentPersonId
                }, transaction: scope.Transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }


        /// <summary>
        /// Returns one dynamic row for the class, or null when the class id does not exist. The
        /// icon is computed as in SuggestObjectClasses.
        /// </summary>
        public async Task<dynamic> SuggestSpecificObjectClassValue(int classId, CancellationToken cancellationToken)
        {
            // Unlike SuggestObjectClasses, plain admins and settings managers also skip the
            // read-rights filter here.
            bool isAdminOrAmAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager();
            using (var scope = ConnectionScope.Get())
            {
                var sql = $@"
                    SELECT C.intClassId Id, D.txtText Name, '' Info, '' AS Path, T.IconId IconId
                    FROM tblClass C
                    LEFT JOIN tblDict D on C.intClassId = D.lintClassId
                    LEFT JOIN (
	                    select o.lintClassId, min(o.lintIconId) IconId
	                    from tblNode t
	                    join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
	                    join tblNode o on o.intNodeId = np.lintNodeId {(isAdminOrAmAdmin ? "" : "join vPersonNodeRight_Read r on r.liNodeId=o.intNodeId and r.liPersonId = @personId ")}
	                    where t.lintClassId = 3
	                    group by o.lintClassId
                    ) T on T.lintClassId = C.intClassId
                    WHERE C.intClassId = @classId";

                return await scope.Connection.QueryFirstOrDefaultAsync(new CommandDefinition(sql, new
                {
                    classId,
                    personId = PersonPrincipal.CurrentPersonId
                }, transaction: scope.Transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }

        public ObjectInfo GetObjectDetailInfo(int objectId)
        {
            // The inner join to tblDict drops nodes whose class has no dictionary text, so such
            // ids return null like missing ones. IsHidden and IsRemoved are exposed as IsSystem
            // and IsInTrash.
            var sql = @"
                SELECT 
					n.intNodeId ObjectId, 
                    n.txtName ObjectName, 
                    d.txtText ClassName,
					n.lintClassId ClassId,
					n.lintParentId ParentObjectId,
                    n.IsHidden IsSystem,
                    n.IsRemoved IsInTrash,
                    n.IsTemplate IsTemplate
                FROM tblNode n
				JOIN tblDict d ON d.lintClassId = n.lintClassId
                WHERE intNodeId = @objectId";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<ObjectInfo>(sql, new
                {
                    objectId
                }, transaction: scope.Transaction);
            }
        }
        /// <summary>
        /// Returns nodes with collected classes.
        /// </summary>
        public IEnumerable<ObjectsTreeModel> GetTreeRootByClass(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole)
        {
            // Roots are nodes with no parent whose class is in rootClass. Dapper expands the list
            // into an IN list. The same rights fragment is applied to the roots and, inside the
            // subquery, to their children, so isParent counts only children the user may see.
            string sql = $@"
				select distinct
					o.intNodeId id,
					o.lintParentId pId,
					o.txtName name,
					dc.txtText className,
					o.lintIconId icon,
					o.IsHidden system,
					o.lintClassId classId,
					case when (
						select top 1 1 
						from tblNode ch
							------ prava ve stromu --------- 
							{(usingObjectsRights ? (isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=ch.intNodeId and r.liPersonId = @personId WHERE ") : (haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND "))} ---------------------------------
							ch.lintParentId=o.intNodeId
						) is null then 0 else 1 end isParent
					
					from tblNode o 
						
					join tblDict dc on dc.lintClassId=o.lintClassId
					------ prava ve stromu --------- 
					{(usingObjectsRights ? (isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=o.intNodeId and r.liPersonId = @personId WHERE ") : (haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND "))} ---------------------------------	
					o.lintParentId is null  and o.lintClassId in @rootClass
					order by o.IsHidden, dc.txtText, o.txtName";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<ObjectsTreeModel>(sql, new
                {
                    personId,
                    rootClass
                }, transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// Select name of object by his ID
        /// </summary>
        public string GetNodeName(int? nodeId)
        {
            // A null id gives "", but an id with no matching node gives null from
            // QueryFirstOrDefault.
            if (!nodeId.HasValue)
                return "";

            string sql = "select txtName from tblNode where intNodeId=@nodeId";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<string>(sql, new { nodeId }, transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// Return name of organization to which company the object is assigned
        /// </summary>
        public string GetAmOrganizationName(int nodeId)
        {
            // The left join keeps the node row even without a kind-48 property, so the result is
            // null both when the node is missing and when the property is missing.
            string sql = @"select
	p.txtValue
from vNodeClass nc
	left join vPropertyKind p on p.lintNodeId=nc.intNodeId and p.intKindCode=48
where nc.intNodeId=@nodeId";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<string>(sql, new { nodeId }, transaction: scope.Transaction);
            }
        }

        public DateTime? GetLastMovedDateTime(int nodeId)
        {
            // The CTE climbs from the node through its parents and stops at, and excludes, any
            // ancestor of class 7. The start node is kept whatever its class. Among history rows
            // with flags 768 on those nodes, the highest ancestor wins, then its latest date.
            // Example: the node (lvl 0) has a row at T1 and its parent (lvl 1) a row at T2. T2 is
            // returned, even if T1 is later. The result is null when no such row exists.
            string sql = $@"with Nodes as (
	select
		n.intNodeId,
		n.lintParentId,
		n.lintClassId,
		0 lvl
	from tblNode n
	where n.intNodeId=@nodeId

	union all

	select
		n.intNodeId,
		n.lintParentId,
		n.lintClassId,
		nd.lvl+1
	from Nodes nd
		join tblNode n on n.intNodeId=nd.lintParentId
	where n.lintClassId!={7}
)
select top 1 
	h.dteDateTime
from Nodes nd
	join tblHistory h on h.lintNodeId=nd.intNodeId
where h.intFlags in (768)
order by nd.lvl desc, h.dteDateTime desc";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<DateTime?>(sql, new { nodeId }, transaction: scope.Transaction);
            }
        }

        public SuggestNodeModel GetObjectSuggestModel(int objectId, bool showHealth)
        {
            // Health columns and joins are emitted only when both SD and configuration management
            // are activated and showHealth is set. Otherwise HealthId and HealthTooltip stay at
            // their defaults.
            string sql = $@"
				select n.intNodeId Id, n.txtName Name, n.txtPath Path, n.lintIconId IconId
				{((ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated) && showHealth ? @",
					vnh.NodeHealthStatusId HealthId,
					nhsl.Description HealthTooltip" : "")}
				from tblNode n
				{((ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated) && showHealth ? @"
					left join vNodeHealth vnh on vnh.NodeId = n.intNodeId
					left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId" : "")}
				where n.intNodeId = @objectId
			";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<SuggestNodeModel>(sql, new { objectId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction);
            }
        }

        public IEnumerable<string> GetObjectTreeTooltipData(int objectId, int personId, int localeId, bool isAdmin)
        {
            // The first row is "<NodeKind text>: <class name>" in the given locale. Up to 100
            // property rows follow, formatted "<kind name>: <value>", with a null value shown as
            // empty. Only top-level properties (ParentNodeId is null) are included.
            string sql = $@"
				select sub.tooltipRow from (
					select @nodeClassText + ': ' +  txtText as tooltipRow, 1 as orderKey    
					from vClassLoc 
					where lintClassId = (select lintClassId from tblNode where intNodeId = @objectId) and ClassLocaleId = @localeId

					union all

					select top 100 k.LocalizedName + ': ' + ISNULL(p.txtValue,'') as tooltipRow, 2 as orderKey
					from vProperty p
					join tblNode n on n.intNodeId = p.lintNodeId
					join vKindLoc k on k.intKindId = p.lintKindId and p.ParentNodeId is null and k.KindLocaleId = @localeId
					{(isAdmin ? "" : @"join (
						select
							kr.KindId,
							kr.ClassId
						from KindRight kr 
							join tRolePerson rp on rp.liRolePersonRoleId=kr.RoleId and rp.liRolePersonPersonId=@personId
						group by kr.KindId,kr.ClassId, kr.CanRead
						having max(kr.CanRead)=1
					) kr on kr.KindId=k.intKindId and (kr.ClassId is null or kr.ClassId=n.lintClassId)
							")}
					where lintNodeId = @objectId
					order by orderKey, tooltipRow
				) sub";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>(sql, new { objectId, localeId, personId, nodeClassText = Localization.NodeKind }, transaction: scope.Transaction);
            }
        }

        public void LinkAttachments(int objectId, IEnumerable<int> attachmentIds)
        {
            // Dapper expands attachmentIds into an IN list, and all matched documents are
            // reassigned to the object, replacing any previous NodeId.
            string sql = "update tDocument set NodeId = @objectId where iDocumentId in @attachmentIds";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new
                {
                    objectId,
                    attachmentIds
                }, scope.Transaction);
            }

        }
        public IEnumerable<tDocument> GetAttachmentInfo(IEnumerable<int> attachmentIds)
        {
            string sql = "select * from tDocument where iDocumentId in @attachmentIds";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tDocument>(sql, new
                {
                    attachmentIds
                },
                scope.Transaction);
            }

        }
        /// <summary>
        /// Only IsActive = 0 is tested. A missing object yields no row, which QuerySingleOrDefault
        /// turns into 0, so the result is false.
        /// </summary>
        public bool IsDiscardedOrHidden(int objectId)
        {
            string sql = @"select top 1 1 from tblNode n
                                where n.intNodeId = @objectId and n.IsActive = 0";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QuerySingleOrDefault<int>(sql, new
                {
                    objectId
                }, transaction: scope.Transaction) > 0;
            }
        }
        /// <summary>
        /// Looks up the bComputer flag of a class. An unknown class id, including 0 for a null
        /// typeId, gives false.
        /// </summary>
        private bool IsComputer(int classId)
        {
            string sql = @"select top 1 1 from tblClass c
                                where c.intClassId = @classId and c.bComputer = 1";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QuerySingleOrDefault<int>(sql, new
                {
                    classId
                }, transaction: scope.Transaction) > 0;
            }
        }
        public bool IsComputerOrComputerSet(int objectId)
        {
            // True when the node's class has bComputer = 1 or the node's class id is 6. False for
            // a missing node.
            string sql = $@"select top 1 1 from tblNode n
                                join tblClass c on c.intClassId = n.lintClassId
                                where n.intNodeId = @objectId and (c.bComputer = 1 or c.intClassId = {6})";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QuerySingleOrDefault<int>(sql, new
                {
                    objectId
                }, transaction: scope.Transaction) > 0;
            }
        }

        public int GetComputerId(int objectId)
        {
            // The first part returns the object itself when its class is a computer class. The
            // second returns one descendant computer, via tblNodeParent, when the object is of
            // class 6. With no match, QueryFirstOrDefault<int> yields 0.
            string sql = $@"select n.intNodeId from tblNode n
	                            join tblClass c on c.intClassId = n.lintClassId
	                            where n.intNodeId = @objectId and c.bComputer = 1

                            union 

                            select top 1 np.lintNodeId from tblNodeParent np
	                            join tblNode n on n.intNodeId = np.lintParentNodeId
	                            join tblNode n2 on n2.intNodeId = np.lintNodeId
	                            join tblClass c on c.intClassId = n2.lintClassId
	                            where c.bComputer = 1 and np.lintParentNodeId = @objectId and n.lintClassId = {6}";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<int>(sql, new
                {
                    objectId
                }, transaction: scope.Transaction);
            }
        }

        public int GetFirstOverLicComputerNodeId(int maxLicenseComputerCount)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Active computer nodes are numbered by ascending id, and the id at position limit
                // + 1 is returned. Example: with a limit of 5 and active computer ids 10, 12, 20,
                // 31, 40 and 55, the result is 55. With five or fewer computers no row matches and
                // the result is 0. Any existing #tmp is dropped first so the statement can run
                // again on the same connection.
                return scope.Connection.ExecuteScalar<int>(@"if object_id('tempdb..#tmp') is not null
	drop table #tmp

create table #tmp (id int primary key, rn int)

insert #tmp
select 
	intNodeId, 
	row_number() over(order by intNodeId) rn
from tblNode n
	join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
where n.IsActive = 1

select id from #tmp where rn=@cnt+1", new { cnt = maxLicenseComputerCount }, transaction: scope.Transaction);
            }
        }

        public void SetTemplate(int newObjectId)
        {
            // Only sets the flag. Nothing else on the node is copied or changed.
            string sql = @"update tblNode
                            set IsTemplate = 1
                            where intNodeId = @nodeId";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new
                {
                    nodeId = newObjectId
                }, scope.Transaction);
            }
        }

        /// <summary>
        /// Despite the name, returns the nodes that own a property whose NodeIdValue references
        /// nodeId, as dynamic rows with NodeId and NodeName. The result is empty when nothing
        /// references it.
        /// </summary>
        public IEnumerable<object> isPersonResponsibleForAsset(int nodeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                string sql = @"select n.intNodeId as NodeId, n.txtName as NodeName
							    from tblProperty p 
							    join tblNode n on n.intNodeId=p.lintNodeId 
							    where NodeIdValue = @nodeId";

                return scope.Connection.Query(sql, new
                {
                    nodeId
                }, transaction: scope.Transaction);
            }
        }
    }
}
