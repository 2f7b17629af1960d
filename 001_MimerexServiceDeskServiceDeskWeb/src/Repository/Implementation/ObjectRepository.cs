/*
 * Reads asset objects (tblNode rows) for trees, breadcrumbs, detail panels, suggestions and
 * tooltips. ExpandTree and GetTreeRootByClass build their SQL from flags and add the same
 * visibility fragment for a node and for its children. With object rights on, admins see every
 * node and others see only nodes listed for them in vPersonNodeRight_Read. With rights off, any
 * asset-management role sees every node, and no role yields no rows. Every query runs in its own
 * ConnectionScope and passes that scope's transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class ObjectRepository : IObjectRepository
    {
        public IEnumerable<ObjectsTreeModel> GetObjectSubtree(
            int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? objectId, bool showHidden,
            IEnumerable<int> rootClassIds = null, string treeRootName = null)
        {
            // The exec text passes values by position, so their order must match the stored
            // procedure's parameter list. The names bind to the anonymous object below.
            var sql = "exec Internal.spObjectTree @personId,@isAMAdmin,@usingObjectsRights,@haveAnyAmRole,@searchText,@searchInNames,@searchInProperties,@objectId,@showHidden, @rootClassIds, @treeRootName";
            // Root class ids are sent as one comma-separated string, so [5, 12] becomes "5,12".
            // Null or empty input gives an empty string, which is sent as SQL NULL below.
            var rootClasses = string.Join(",", rootClassIds ?? new List<int>());

            using (var connection = ConnectionScope.Get())
            {
                return connection.Connection.Query<ObjectsTreeModel>(sql,
                    new
                    {
                        personId,
                        isAMAdmin,
                        usingObjectsRights,
                        haveAnyAmRole,
                        searchText,
                        searchInNames,
                        searchInProperties,
                        objectId,//pokud bylo pozadovano jen jednou vetvu a ne celu strom
                        showHidden,
                        rootClassIds = rootClasses == string.Empty ? null : rootClasses,//id trid korenovych objektu stromu
                        treeRootName = treeRootName // nazev korenoveho objektu
                    },
                    connection.Transaction).ToList();
            }
        }

        /// <summary>
        /// Vraci objekty na danem parent nodu
        /// </summary>
        /// <param name="personId"></param>
        /// <param name="isAMAdmin"></param>
        /// <param name="usingObjectsRights"></param>
        /// <param name="haveAnyAmRole"></param>
        /// <param name="objectId"></param>
        /// <param name="isAssetManager"></param>
        /// <returns></returns>
        public IEnumerable<ObjectsTreeModel> ExpandTree(
           int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId, bool isAssetManager)
        {
            // Returns the direct children of objectId. isParent is 1 only when at least one child
            // passes the same visibility filter, so a node whose children are all invisible to the
            // user shows as a leaf. drag is 1 for admins. With rights on, drag needs a
            // vPersonNodeRight_Move row, the only case where that left join is added; with rights
            // off it follows isAssetManager. hideRequiredPropertyAlert is 0 only for a node that
            // is neither hidden nor in vNodeDisposed. Rows sort with bolHidden 0 first, then by
            // class and name.
            using (var connection = ConnectionScope.Get())
            {
                return connection.Connection.Query<ObjectsTreeModel>(
                    @"SELECT
                                intNodeId id,
                                lintParentId pId,
                                txtName name,
								n.lintClassId classId,
                                lintIconId icon,
                                case when (
									select top 1 1 
									from tblNode ch
									------ prava videt objekt ve stromu --------- 
									"
                                    + (usingObjectsRights ? isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=ch.intNodeId and r.liPersonId = @personId WHERE " : haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ") +
                                    @" ---------------------------------
									ch.lintParentId=n.intNodeId
								) is null then 0 else 1 end isParent,
								0 target,
								bolHidden,
								c.txtClass className,
								n.RequiredPropertyAlert requiredPropertyAlert,
								case when n.bolHidden = 0 and nd.NodeId is null then 0 else 1 end as hideRequiredPropertyAlert,
								------ prava na presun objektu --------- 
								" + (isAMAdmin ? "1" :
                                    usingObjectsRights ? "case when m.liNodeId is null then 0 else 1 end" :
                                    isAssetManager ? "1" : "0") + @" as drag
								----------------------------------------
                    FROM 
                        tblNode n 
						join vClass c on lintClassId = c.intClassId
						left join vNodeDisposed nd on nd.NodeId=n.intNodeId
						------ prava na presun objektu --------- 
						" + (!isAMAdmin & usingObjectsRights ? "left join vPersonNodeRight_Move m on m.liPersonId=@personId and m.liNodeId=n.intNodeId" : "") + @"						
						---------------------------------------------
						------ prava videt objekt ve stromu --------- 
						" + (usingObjectsRights ? isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=n.intNodeId and r.liPersonId = @personId WHERE " : haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ") +
                                    @" ---------------------------------
						lintParentId = @objectId
					order by bolHidden, className, name",
                    new { personId, objectId }, connection.Transaction).ToList();
            }

        }

        public IEnumerable<ObjectNavigation> GetBreadCrumbObjects(int objectId)
        {
            using (var connection = ConnectionScope.Get())
            {
                // The recursive CTE walks from objectId up through lintParentId to the root. The
                // result holds the object itself plus every ancestor, and an unknown id returns no
                // rows.
                string sqlCommand = @"with Nodes as
                        (
                          select intNodeId, lintParentId
                          from tblNode
                          where intNodeId = @objectId
                          union all
                          select node.intNodeId, node.lintParentId
                          from tblNode node
                            inner join Nodes nodes on node.intNodeId= nodes.lintParentId
                        )
                        select e.intNodeId as NodeId, e.txtName as NodeName
                        from Nodes ch
                          inner join tblNode e on ch.intNodeId = e.intNodeId";
                // There is no ToList here, because Dapper's default buffered query has already
                // read all rows before the scope closes.
                return connection.Connection.Query<ObjectNavigation>(sqlCommand, new { objectId }, connection.Transaction);
            }
        }

        public Node GetById(int objectId)
        {
            using (var connection = ConnectionScope.Get())
            {
                // The inner join to vClassLoc uses the current person's locale. A class with no
                // localized name for that locale therefore yields null, the same as an unknown id.
                return connection.Connection.QueryFirstOrDefault<Node>(
					@"
						select n.*, cl.LocalizedText as LocalizedClassName 
						from tblNode n 
						join vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
						where intNodeId = @objectId", new { objectId = objectId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, connection.Transaction);
            }
        }

        public ObjectInfo GetObjectDetailInfo(int objectId)
        {
            // The first four numbers fill the IsSystem class list. The fifth is compared with the
            // class of the object's top-level ancestor, which is found through tblNodeParent as
            // the parent that has no parent of its own. If no such ancestor row exists, the
            // comparison is NULL and IsInTrash comes out 0.
            String sqlCommnand = String.Format(
				@"
                SELECT 
					n.intNodeId ObjectId, 
                    n.txtName ObjectName, 
                    d.txtText ClassName,
					n.lintClassId ClassId,
					n.lintParentId ParentObjectId,
                    CASE WHEN n.lintClassId IN ({0},{1},{2},{3}) THEN 1 ELSE 0 END IsSystem,
                    CASE WHEN (SELECT tn.lintClassId FROM tblNodeParent tp JOIN tblNode tn ON tn.intNodeId = tp.lintParentNodeId WHERE tp.lintNodeId = @objectId and tn.lintParentId is null) = {4} THEN 1 ELSE 0 END IsInTrash
                FROM tblNode n
				JOIN tblDict d ON d.lintClassId = n.lintClassId
                WHERE intNodeId = @objectId",
                2, 3, 4, 43, 2);

            using (ScopeInfo connection = ConnectionScope.Get())
            {
                return connection.Connection.QueryFirstOrDefault<ObjectInfo>(sqlCommnand, new {objectId = objectId}, connection.Transaction);
            }
        }

        public IEnumerable<ObjectsTreeModel> GetTreeRootByClass(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole)
        {
            // Lists top-level nodes whose class is in rootClass. It uses the same visibility
            // fragment as ExpandTree for both the node and its isParent check. Dapper expands "in
            // @rootClass" into one parameter per list item. Class names come from tblDict, and the
            // system column carries bolHidden.
            string sqlCommand = @"
				select distinct
					o.intNodeId id,
					o.lintParentId pId,
					o.txtName name,
					dc.txtText className,
					o.lintIconId icon,
					o.bolHidden system,
					o.lintClassId classId,
					case when (
						select top 1 1 
						from tblNode ch
							------ prava ve stromu --------- 
							" + (usingObjectsRights ? isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=ch.intNodeId and r.liPersonId = @personId WHERE " : haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ") +
                                @" ---------------------------------
							ch.lintParentId=o.intNodeId
						) is null then 0 else 1 end isParent
					
					from tblNode o 
						
					join tblDict dc on dc.lintClassId=o.lintClassId
					------ prava ve stromu --------- 
					" + (usingObjectsRights ? isAMAdmin ? "WHERE " : "JOIN vPersonNodeRight_Read r ON r.liNodeId=o.intNodeId and r.liPersonId = @personId WHERE " : haveAnyAmRole ? "WHERE " : "WHERE 0=1 AND ") +
            @" ---------------------------------	
					o.lintParentId is null  and o.lintClassId in @rootClass
					order by o.bolHidden, dc.txtText, o.txtName";

            using (var connection = ConnectionScope.Get())
            {
                return connection.Connection.Query<ObjectsTreeModel>(sqlCommand, new { personId = personId, rootClass }, connection.Transaction);
            }
        }

		public string GetNodeName(int? nodeId)
		{
			// A null id returns an empty string without running a query, whereas an id with no
			// matching node returns null.
			if (!nodeId.HasValue)
				return "";

			string sqlCommand = @"select txtName from tblNode where intNodeId=@nodeId";
			using (ScopeInfo connection = ConnectionScope.Get())
			{
				return connection.Connection.QueryFirstOrDefault<string>(sqlCommand, new { nodeId }, connection.Transaction);
			}
		}

		public DateTime? GetLastMovedDateTime(int nodeId)
		{
			// The CTE climbs from nodeId through its parents, numbering levels from 0. It stops
			// before any ancestor whose class equals the formatted-in number, and keeps the start
			// node whatever its class. History rows with flag 768 on any of these nodes are ranked
			// by highest level first, then by latest time. For example, with node A at level 0
			// under B at level 1, if both have such rows, B's latest time wins. No rows gives
			// null.
			string sqlCommand = string.Format(@"with Nodes as (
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
	where n.lintClassId!={0}
)
select top 1 
	h.dteDateTime
from Nodes nd
	join tblHistory h on h.lintNodeId=nd.intNodeId
where h.intFlags in (768)
order by nd.lvl desc, h.dteDateTime desc", 7);

			using (ScopeInfo connection = ConnectionScope.Get())
			{
				return connection.Connection.QueryFirstOrDefault<DateTime?>(sqlCommand, new { nodeId }, connection.Transaction);
			}
		}

        /// <summary>
        /// Gets node data used in ApiSuggestTreeNode. Do not change fields specified in query
        /// </summary>
        public SuggestNodeModel GetObjectSuggestModel(int objectId, bool showHealth)
        {
            // Both interpolated fragments test the same three conditions, so the health columns
            // and the joins that supply them appear together or not at all. If any condition is
            // false, HealthId and HealthTooltip are not selected. localeId is sent either way.
            string sql = $@"
				select n.intNodeId Id, n.txtName Name, n.txtPath Path, n.lintIconId IconId
				{(ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated && showHealth ? @",
					vnh.NodeHealthStatusId HealthId,
					nhsl.Description HealthTooltip" : "")}
				from tblNode n
				{(ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated && showHealth ? @"
					left join vNodeHealth vnh on vnh.NodeId = n.intNodeId
					left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId" : "")}
				where n.intNodeId = @objectId
			";

            using (ScopeInfo connection = ConnectionScope.Get())
            {
                return connection.Connection.QueryFirstOrDefault<SuggestNodeModel>(sql, 
					new 
					{ 
						objectId,
						localeId = PersonPrincipal.CurrentPerson.LocaleId()
					}, connection.Transaction);
            }
        }

		/// <summary>
		/// Gets data for tooltip of node in asset tree
		/// </summary>
		/// <param name="objectId"></param>
		/// <returns></returns>
		public IEnumerable<string> GetObjectTreeTooltipData(int objectId, int personId, int localeId, bool isAdmin)
		{
			// Builds tooltip lines. The first is the localized class name prefixed by the NodeKind
			// label. Then come up to 100 "kind: value" lines for the node's top-level properties
			// (ParentNodeId null), with a null value shown as empty. For non-admins, the extra
			// join keeps only kinds where some role of the person has CanRead = 1, either for
			// every class (ClassId null) or for this node's class.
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

			using (ScopeInfo connection = ConnectionScope.Get())
			{
				// The NodeKind label and the caller's localeId are sent as parameters rather than
				// spliced into the SQL.
				return connection.Connection.Query<string>(sql, 
					new 
					{ 
						objectId,
						localeId,
						personId,
						nodeClassText = Localization.NodeKind,
					}, connection.Transaction);
			}
		}
	}
}
