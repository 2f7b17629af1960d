/*
 * Loads and edits object relations for a link diagram with Dapper over the connection and
 * transaction taken from ConnectionScope. GetRelations sends one multi-statement SQL batch that
 * fills vertex and edge temp tables, then reads its two result sets in order: objects first, then
 * links. Smaller queries load relation types, dropdown entries, single relations and object data.
 * Dapper.Contrib inserts, updates and deletes NodeRelationType rows. When
 * ActivationHelper.IsSdActivated is set, the object queries add health columns localised to the
 * current person's locale.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation {
	/// <summary>
	/// Every method takes ConnectionScope.Get() in a using declaration and passes its Transaction
	/// to Dapper, so the scope is disposed when the method returns. Results are therefore read
	/// eagerly before the method returns.
	/// </summary>
	public class ObjectRelationRepository: IObjectRelationRepository {

        public (IEnumerable<LinkDiagramObjectModel> Objects, IEnumerable<LinkDiagramLinkModel> Links) GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null) {
            // Builds the graph in temp tables: root at level 0, direct neighbours at level 1, then
            // further levels only until every id in diagramObjectIds is present, then the expanded
            // object's neighbours, then the collapse. Returns nothing when rootObjectId is null or
            // when both expandedObjectId and collapsedObjectId are given. Relation types with
            // NodeRelationTypeBehaviorId 4 are followed through tblNode parent links instead of
            // NodeRelation rows. The level loop ends once all diagram ids are reached or a level adds
            // no vertex, so an id that cannot be reached from the root through the shown types is left out.
            // Collapsing removes every vertex one level deeper than the collapsed node that is
            // linked to it, then repeats level by level; for example, collapsing a node at level 1
            // removes its linked level-2 nodes, then their linked level-3 nodes. Expandable is
            // null for the root, 1 when a shown relation still leads outside the graph, 0 when all
            // relations are shown and one goes to a deeper level, and null otherwise.
            var sql = $@"
					set nocount on

					if @rootObjectId is null
						return

					if(@expandedObjectId is not null and @collapsedObjectId is not null)
						return

					--typy vazeb
					if object_id('tempdb..#relTypes') is not null
						drop table #relTypes
					create table #relTypes (id int primary key, tree bit not null)
					insert #relTypes 
						select 
							ids.id,
							case when nrt.NodeRelationTypeBehaviorId=4 then 1 else 0 end tree --4=nadrazeny/podrazeny
						from ftCommaListToTableIds(@showRelationTypeIds) ids
						join NodeRelationType nrt on nrt.id=ids.id

					--diagram nodes
					if object_id('tempdb..#diagramObjects') is not null
						drop table #diagramObjects
					create table #diagramObjects (id int primary key)
					insert #diagramObjects select id from ftCommaListToTableIds(@diagramObjectIds)

					if object_id('tempdb..#vertexes') is not null
						drop table #vertexes
					create table #vertexes (id int primary key, lvl int, expandable bit)

					--root vzdy
					insert #vertexes (id,lvl,expandable)
					select intNodeId,0,null from tblNode where intNodeId=@rootObjectId

					--1. level se rozbali vzdy (ale podle typu vazeb)
					--strom
					insert #vertexes (id,lvl)
					select
						t.intNodeId,
						1
					from (
							select intNodeId from tblNode where lintParentId=@rootObjectId
							union
							select lintParentId from tblNode where intNodeId=@rootObjectId and lintParentId is not null
						) t
						join #relTypes rt on rt.tree=1

					--vazby
					insert #vertexes (id,lvl)
					select
						nr.BeginNodeId,
						1
					from (
							select BeginNodeId, NodeRelationTypeId from NodeRelation where EndNodeId=@rootObjectId and RemovedDate is null
							union
							select EndNodeId, NodeRelationTypeId from NodeRelation where BeginNodeId=@rootObjectId and RemovedDate is null
						) nr
						join #relTypes rt on rt.id=nr.NodeRelationTypeId
						left join #vertexes v on v.id=nr.BeginNodeId
					where v.id is null
					except
					select id,lvl from #vertexes

					--dalsi levely dokud nejsou vlozeny vsechny vrcholy z #diagramObjects
					declare @actLvl int=2
					while exists(select top 1 1 from #diagramObjects dn left join #vertexes v on v.id=dn.id where v.id is null)
					begin
						--strom
						insert #vertexes (id,lvl)
						select
							r.EndId,
							@actLvl
						from #vertexes v
							join (
								select intNodeId BegId,lintParentId EndId from tblNode
								union
								select lintParentId,intNodeId from tblNode
							) r on r.BegId=v.id
							join #relTypes rt on rt.tree=1
							join #diagramObjects dn on dn.id=r.EndId
							left join #vertexes vprev on vprev.id=r.EndId
						where v.lvl=@actLvl-1
							and vprev.id is null				
						group by r.EndId

						--vazby
						insert #vertexes (id,lvl)
						select
							r.EndNodeId,
							@actLvl
						from #vertexes v
							join (
								select BeginNodeId,EndNodeId,NodeRelationTypeId from NodeRelation where RemovedDate is null
								union
								select EndNodeId,BeginNodeId,NodeRelationTypeId from NodeRelation where RemovedDate is null
							) r on r.BeginNodeId=v.id
							join #relTypes rt on rt.id=r.NodeRelationTypeId
							join #diagramObjects dn on dn.id=r.EndNodeId
							left join #vertexes vprev on vprev.id=r.EndNodeId
						where v.lvl=@actLvl-1
							and vprev.id is null
						group by r.EndNodeId

						if not exists(select top 1 1 from #vertexes where lvl=@actLvl)
							break

						set @actLvl+=1
					end

					--expanze rozbalovaneho objektu
					--tree
					insert #vertexes (id,lvl)
					select
						r.EndNodeId,
						@actLvl
					from (
							select intNodeId EndNodeId from tblNode where lintParentId=@expandedObjectId
							union
							select lintParentId from tblNode where intNodeId=@expandedObjectId and lintParentId is not null
						) r
						join #relTypes rt on rt.tree=1
						left join #vertexes v on v.id=r.EndNodeId
					where v.id is null

					--vazby
					insert #vertexes (id,lvl)
					select
						r.EndNodeId,
						@actLvl
					from (
							select BeginNodeId EndNodeId, NodeRelationTypeId from NodeRelation where EndNodeId=@expandedObjectId and RemovedDate is null
							union
							select EndNodeId,NodeRelationTypeId from NodeRelation where BeginNodeId=@expandedObjectId and RemovedDate is null
						) r
						join #relTypes rt on rt.id=r.NodeRelationTypeId
						left join #vertexes v on v.id=r.EndNodeId
					where v.id is null
					except
					select id,lvl from #vertexes
		

					--hrany
					if object_id('tempdb..#edges') is not null
						drop table #edges
					create table #edges (relationId varchar(64), begId int, endId int, typeId int)

					--strom
					insert #edges
					select
						't'+cast(n.lintParentId as varchar)+cast(n.intNodeId as varchar) id,
						n.lintParentId,
						n.intNodeId,
						rt.id
					from #vertexes v
						join #relTypes rt on rt.tree=1
						join tblNode n on n.intNodeId=v.id and n.lintParentId in (select id from #vertexes)

					--vazby
					insert #edges
					select
						nr.id,
						nr.BeginNodeId,
						nr.EndNodeId,
						nr.NodeRelationTypeId
					from #vertexes v
						join NodeRelation nr on nr.BeginNodeId=v.id and nr.EndNodeId in (select id from #vertexes) and nr.RemovedDate is null
						join #relTypes rt on rt.id=nr.NodeRelationTypeId

					--sbaleni nektereho node
					if @collapsedObjectId is not null
					begin
						if object_id('tempdb..#nodes') is not null
							drop table #nodes
						create table #nodes (id int primary key, lvl int)

						select @actLvl=lvl from #vertexes where id=@collapsedObjectId

						--najdi vsechny objekty v grafu, ktere maji vyssi level a primou vazbu se sbalovanym
						insert #nodes
						select v.id,v.lvl
						from #vertexes v
							join #vertexes vc on vc.id=@collapsedObjectId
							left join #edges eb on eb.endId=v.id and eb.begId=vc.id
							left join #edges ee on ee.begId=v.id and ee.endId=vc.id
						where v.lvl=@actLvl+1
							and coalesce(eb.endId,ee.begId) is not null
						group by v.id,v.lvl

						set @actLvl+=1
						while exists(select top 1 1 from #nodes where lvl=@actLvl)
						begin
							insert #nodes
							select v.id,v.lvl
							from #vertexes v
								join #nodes n on n.lvl=@actLvl
								left join #edges eb on eb.endId=v.id and eb.begId=n.id
								left join #edges ee on ee.begId=v.id and ee.endId=n.id
							where v.lvl=@actLvl+1
								and coalesce(eb.endId,ee.begId) is not null
							group by v.id,v.lvl
		
							set @actLvl+=1
						end

						--smaz nodes
						delete v
						from #vertexes v
							join #nodes n on n.id=v.id

						--odebrat vsechny hrany, ktere nemaji nektery vrchol ve #vertexes
						delete e
						from #edges e
							left join #vertexes vb on vb.id=e.begId
							left join #vertexes ve on ve.id=e.endId
						where vb.id is null or ve.id is null
					end

					--vypocet tlacitek [+] a [-]
					update v 
					set v.expandable=
						case 
							when v.id=@rootObjectId then null
							when coalesce(nn.intNodeId,np.lintParentId,nrb.BeginNodeId,nre.EndNodeId) is null then --nema uz zadne nerozbalene vazby
								--pokud ma vazby na vyssi level nez je sam tak 0=[-] jinak NULL
								case when exists(
									select 1 
									from #edges e 
										join #vertexes vb on vb.id=e.begId
										join #vertexes ve on ve.id=e.endId
									where (e.begId=v.id and ve.lvl>v.lvl) 
										or (e.endId=v.id and vb.lvl>v.lvl)
									) then 0 else null end
							else 1	-- [+]
						end
					from #vertexes v
						left join tblNode nn on nn.intNodeId=v.id and nn.lintParentId is not null and nn.lintParentId not in (select id from #vertexes)	and exists(select 1 from #relTypes where tree=1)
						left join tblNode np on np.lintParentId=v.id and np.intNodeId not in (select id from #vertexes) and exists(select 1 from #relTypes where tree=1)
						left join NodeRelation nrb on nrb.BeginNodeId=v.id and nrb.RemovedDate is null and nrb.EndNodeId not in (select id from #vertexes) and nrb.NodeRelationTypeId in (select id from #relTypes)
						left join NodeRelation nre on nre.EndNodeId=v.id and nre.RemovedDate is null and nre.BeginNodeId not in (select id from #vertexes) and nre.NodeRelationTypeId in (select id from #relTypes)

					--------------------------------------------------------------------------
					--vypis uzlu
					--------------------------------------------------------------------------
					select
						id ObjectId,
						n.txtName ObjectName,
						n.lintIconId IconId,
						expandable [Expandable]
						" +
						(ActivationHelper.IsSdActivated ?
						 @",
						vnh.NodeHealthStatusId HealthId,
						nhsl.Description HealthTooltip" : "") + @"
					from #vertexes v
						join tblNode n on n.intNodeId=v.id
						" + (ActivationHelper.IsSdActivated ? @"
						left join vNodeHealth vnh on vnh.NodeId = v.id
						left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId" : "") + @"						
					--------------------------------------------------------------------------
					--vypis hran
					--------------------------------------------------------------------------
					select 
						e.relationId EdgeId,
						e.begId BeginObjectId,
						case when nrt.Directional = 1 then nrt.BeginName + ' &rarr; ' + nrt.EndName else nrt.BeginName end RelationName,
						e.endId EndObjectId,
						nrt.LineStyle,
						nrt.LineColor,
						nrt.Directional
					from #edges e
						join tblNode nb on nb.intNodeId=e.begId
						join tblNode ne on ne.intNodeId=e.endId
						join NodeRelationType nrt on nrt.id=e.typeId ";
            // The anonymous object's property names bind to the batch's @ parameters. localeId
            // comes from the current person and is sent even when IsSdActivated is false and the
            // health joins are absent from the text.
            using var ctx = ConnectionScope.Get();
            using var multi = ctx.Connection.QueryMultiple(sql, new { rootObjectId, showRelationTypeIds, diagramObjectIds, expandedObjectId, collapsedObjectId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, ctx.Transaction);
            // Only the batch's two final selects return rows, so the first Read maps vertexes and
            // the second maps edges. Swapping the two reads would map each result set onto the
            // wrong model.
            var objects = multi.Read<LinkDiagramObjectModel>().ToList();
            // Tree edges carry an EdgeId of 't' plus the parent id plus the child id, so parent 12
            // and child 3 give "t123". Relation edges carry NodeRelation.id. RelationName uses the
            // HTML arrow entity for directional types, for example "uses &rarr; used by".
            var links = multi.Read<LinkDiagramLinkModel>().ToList();
            // Both sequences are lists built before the using declarations dispose the grid reader
            // and the scope, so callers can still enumerate them afterwards.
            return (objects, links);
        }

        /// <summary>
        /// Returns every NodeRelationType row, since the query has no filter. A directional type is
        /// named BeginName/EndName, so "parent" and "child" give "parent/child". A non-directional
        /// type shows only BeginName.
        /// </summary>
        public IEnumerable<RelationTypesModel> GetRelationTypes(int personId) {
            const string sql = @"
				select 
					nrt.id RelationId,
					case when nrt.Directional = 1 then nrt.BeginName + '/' + nrt.EndName else nrt.BeginName end RelationName,
					nrt.LineStyle,
					nrt.LineColor,
					nrt.NodeRelationTypeBehaviorId
				from NodeRelationType nrt";

            using var context = ConnectionScope.Get();
            // Dapper's Query buffers rows by default, so the returned sequence stays readable
            // after the scope is disposed at return.
            return context.Connection.Query<RelationTypesModel>(sql, new { personId }, context.Transaction);
        }

        /// <summary>
        /// Builds dropdown entries for the requested types, skipping tree types
        /// (NodeRelationTypeBehaviorId 4). Each type gives one entry with its BeginName and
        /// positive id. A directional type gives a second entry with its EndName and negated id, so
        /// the sign marks the direction. For example, "3, 5" with type 5 directional yields 3 and 5
        /// under their begin names and -5 under type 5's end name.
        /// </summary>
        public IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet) {
            // Null becomes an empty string. Each piece is trimmed and parsed, and pieces that are
            // not integers are dropped. So "3, x,5" gives [3, 5], and null or "" gives an empty
            // array.
            var relationTypeIds = (relationTypesToGet ?? "").Split(',')
                .Select(s => int.TryParse(s.Trim(), out var typeId) ? (int?)typeId : null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .ToArray();
            // Dapper expands the relationTypeIds array into a parameter list for both in clauses.
            // union all keeps both rows of a directional type, and no order by is given, so entry
            // order is left to the database.
            string sql = @"select BeginName RelationName, id RelationTypeId from NodeRelationType where NodeRelationTypeBehaviorId <> 4 and id in @relationTypeIds
								union all
								select EndName RelationName, -id RelationTypeId from NodeRelationType where NodeRelationTypeBehaviorId <> 4 and id in @relationTypeIds and Directional = 1";

            using var context = ConnectionScope.Get();
            return context.Connection.Query<RelationTypesDropdownModel>(sql, new { relationTypeIds }, context.Transaction);
        }

        /// <summary>
        /// Returns null when no NodeRelationType has this id.
        /// </summary>
        public NodeRelationType GetTypeById(int id) {
            const string sql =
				@"
				select * from NodeRelationType where id=@id";
            using var context = ConnectionScope.Get();
            return context.Connection.QueryFirstOrDefault<NodeRelationType>(sql, new { id }, context.Transaction);
        }

		/// <summary>
		/// Builds the same link shape and RelationName as the edge select in GetRelations, for one
		/// NodeRelation row. It does not filter on RemovedDate, so a removed relation is still
		/// returned. It returns null when the id is unknown or its type row is missing.
		/// </summary>
		public LinkDiagramLinkModel GetDiagramLinkById(int id) {
			const string sql =
				@"
					select 
						nr.id EdgeId,
						nr.BeginNodeId BeginObjectId,
						case when nrt.Directional = 1 then nrt.BeginName + ' &rarr; ' + nrt.EndName else nrt.BeginName end RelationName,
						nr.EndNodeId EndObjectId,
						nrt.LineStyle,
						nrt.LineColor,
						nrt.Directional
					from NodeRelation nr
						join NodeRelationType nrt on nrt.id=nr.NodeRelationTypeId 
					where nr.id = @id";
			using var context = ConnectionScope.Get();
			return context.Connection.QueryFirstOrDefault<LinkDiagramLinkModel>(sql, new { id }, context.Transaction);
		}

		/// <summary>
		/// Dapper.Contrib builds the insert from the NodeRelationType mapping and runs it inside
		/// the scope's transaction.
		/// </summary>
		public void CreateType(NodeRelationType model) {
			using var context = ConnectionScope.Get();
			context.Connection.Insert(model, context.Transaction);
		}

        /// <summary>
        /// Dapper.Contrib updates the row matched by the model's key with all mapped properties.
        /// </summary>
        public void UpdateType(NodeRelationType model) {
	        using var context = ConnectionScope.Get();
	        context.Connection.Update(model, context.Transaction);
        }

        /// <summary>
        /// select top 1 1 returns one row holding 1 when any NodeRelation references the type, and
        /// no row otherwise. QuerySingleOrDefault turns no row into 0, so the result is true only
        /// when the type is referenced. Removed relations count too, because RemovedDate is not
        /// checked.
        /// </summary>
        public bool IsTypeUsed(int id) {
	        string sql = $@"select top 1 1 from NodeRelation WHERE NodeRelationTypeId = @id";
	        using var context = ConnectionScope.Get();
	        return context.Connection.QuerySingleOrDefault<int>(sql, new { id }, context.Transaction) > 0;
        }

        /// <summary>
        /// Deletes by the model's key. No usage check runs here; IsTypeUsed is a separate call.
        /// </summary>
        public void DeleteType(NodeRelationType model) {
	        using var context = ConnectionScope.Get();
	        context.Connection.Delete(model, context.Transaction);
        }

		/// <summary>
		/// Returns the relation even when RemovedDate is set, and null when the id is unknown.
		/// </summary>
		public NodeRelation GetById(int id) {
			const string sql = @"select * from NodeRelation where id=@id";
			using var context = ConnectionScope.Get();
			return context.Connection.QueryFirstOrDefault<NodeRelation>(sql, new { id }, context.Transaction);
		}

		/// <summary>
		/// Returns the same columns as GetRelations' vertex result set, so both map onto
		/// LinkDiagramObjectModel. Expandable is fixed at 0. Ids missing from tblNode are simply
		/// absent, and no order by is given. Dapper expands objectIds into the in list.
		/// </summary>
		public IEnumerable<LinkDiagramObjectModel> GetObjectsData(int[] objectIds) {
			// The health columns and their two left joins are added as a pair, so the select list
			// and the from clause stay consistent whichever way IsSdActivated is set. Left joins
			// keep objects that have no health or no localised description.
			string sql = @"
                select 
	                intNodeId ObjectId,
	                txtName ObjectName,
	                lintIconId IconId,
	                0 Expandable" + (ActivationHelper.IsSdActivated ? @",
	                vnh.NodeHealthStatusId HealthId,
	                nhsl.Description HealthTooltip" : "") + @"
                from tblNode 
                " + (ActivationHelper.IsSdActivated ? @"
                left join vNodeHealth vnh on vnh.NodeId = intNodeId
                left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId" : "") + @"
                where intNodeId in @objectIds
            ";

			using var context = ConnectionScope.Get();
			return context.Connection.Query<LinkDiagramObjectModel>(sql, new { objectIds, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, context.Transaction);
		}
	}
}
