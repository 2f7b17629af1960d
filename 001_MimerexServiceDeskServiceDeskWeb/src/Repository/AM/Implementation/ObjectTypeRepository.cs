/*
 * Reads and writes object types (rows of tblClass with their display name in tblDict) and the
 * nodes, properties and log entries tied to them, each method running one Dapper SQL batch. Every
 * method opens its own ConnectionScope and passes its Transaction, so calls by one caller can
 * share that scope's transaction while the repository keeps no state of its own. A type change is
 * driven from outside in steps: GetNodesToEdit or GetNodesForUnification select the nodes,
 * UpdateProps moves them to the new class, then template properties and icons are applied with
 * UnifyNodesPropertiesToTemplate and SetNodesIcon. LogTypeChangeOnNodes must run before
 * UpdateProps, because it skips nodes already carrying the new class id.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    /// <summary>
    /// Dapper-based implementation of IObjectTypeRepository; each method disposes its scope when
    /// the method returns.
    /// </summary>
    public class ObjectTypeRepository : IObjectTypeRepository
    {
        /// <summary>
        /// Sets the class and icon of one node together; a null iconId writes NULL, clearing the
        /// node's icon.
        /// </summary>
        public void UpdateNodeClass(int nodeId, int? iconId, int classId)
        {
            const string sql = @"
                update tblNode
                set lintIconId = @iconId, lintClassId = @classId
                where intNodeId = @nodeId";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { iconId, classId, nodeId }, scope.Transaction);
        }

        /// <summary>
        /// Renames the type and sets the same icon on every node of that class in one batch; a null
        /// model writes nothing, and a null IconId clears the icon on all those nodes.
        /// </summary>
        public void Update(ObjectTypeModel model)
        {
            if (model == null)
                return;

            const string sql = @"
                    begin
	                    begin tran

	                    update tblDict 
                        set txtText = @name
                        where lintClassId = @classId

                        update tblNode 
                        set lintIconId = @iconId
                        where lintClassId = @classId

	                    commit tran
                    end";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { classId = model.TypeId, name = model.Name, iconId = model.IconId }, scope.Transaction);
        }

        /// <summary>
        /// "select top 1 1" yields a single 1 when a class of that name exists and no row
        /// otherwise, which QuerySingleOrDefault turns into 0, so the result is true only on a
        /// match.
        /// </summary>
        public bool ClassNameExists(string className)
        {
            const string sql = @"
                select top 1 1
                from vClass c 
                where c.txtClass = @name";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<int>(sql, new { name = className }, scope.Transaction) > 0;
        }

        /// <summary>
        /// Picks the next id as max(intClassId)+1 but never below 5000. For example, a max of 120
        /// gives 121, which is raised to 5000, while a max of 5007 gives 5008. It then adds the
        /// tblClass row and its tblDict name and selects the id back as NewClassId, which is the
        /// value returned.
        /// </summary>
        public int Insert(string name, bool computer)
        {
            const string sql = @"
                    declare @classId int
                    select @classId=max(intClassId)+1 from tblClass

                    declare @firstUserClassId int=5000
                    if @classId<@firstUserClassId
	                    set @classId=@firstUserClassId

                    begin
	                    begin tran

	                    insert tblClass (intClassId,bComputer)
	                    values (@classId,@isComputer)

	                    insert tblDict (lintClassId,txtText)
	                    values (@classId,@className)

	                    set nocount off
	                    select @classId NewClassId

	                    commit tran
                    end";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QueryFirstOrDefault<int>(sql, new { className = name, isComputer = computer }, scope.Transaction);
        }

        /// <summary>
        /// Removes the class row first and then its name rows in tblDict, as two separate
        /// statements on the same scope; a null id does nothing.
        /// </summary>
        public void Delete(int? classId)
        {
            if (!classId.HasValue)
                return;

            const string sqlClass = @"delete from tblClass
                        where intClassId = @classId";

            const string sqlDict = @"delete from tblDict
                        where lintClassId = @classId";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sqlClass, new { classId }, scope.Transaction);
            scope.Connection.Execute(sqlDict, new { classId }, scope.Transaction);
        }

        public int ObjectTypeOccurence(int id, bool template = true)
        {
            const string sql = @"
                declare @classId int = (select top 1 lintClassId from tblNode where intNodeId = @nodeId)

                select count(*)
                from tblNode n
                where n.lintClassId = @classId and n.IsTemplate = @isTemplate";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<int>(sql, new { nodeId = id, isTemplate = template }, scope.Transaction);
        }

        /// <summary>
        /// True when at least one class names this node as its DefaultObjectTemplateNodeId.
        /// </summary>
        public bool IsDefaultTemplate(int id)
        {
            const string sql = @"
                select count(*)
                from tblNode n
                join tblClass c on c.DefaultObjectTemplateNodeId = n.intNodeId
                where n.intNodeId = @nodeId";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<int>(sql, new { nodeId = id }, scope.Transaction) > 0;
        }

        /// <summary>
        /// Name comes from tblDict, and IconId is the smallest lintIconId among nodes of this class
        /// that hang below a class-3 node through tblNodeParent, with self-links excluded. Both are
        /// left joins, so a class without a name or such nodes still returns with null fields.
        /// Returns null when the class row is absent; more than one tblDict row for the class would
        /// make QuerySingleOrDefault throw.
        /// </summary>
        public ObjectTypeModel GetById(int typeId)
        {
            const string sql = @"
                SELECT D.txtText AS Name, C.intClassId AS TypeId, C.bComputer AS Computer, T.IconId AS IconId
                FROM tblClass C
                LEFT JOIN tblDict D on C.intClassId = D.lintClassId
                LEFT JOIN (
	                select o.lintClassId, min(o.lintIconId) IconId
	                from tblNode t
	                join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
	                join tblNode o on o.intNodeId = np.lintNodeId
                    where t.lintClassId = 3
	                group by o.lintClassId
                ) T on T.lintClassId = C.intClassId
                WHERE C.intClassId = @typeId";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<ObjectTypeModel>(sql, new { typeId }, scope.Transaction);
        }

        /// <summary>
        /// The node id is written into the SQL text, or NULL when the flag is false, in which case
        /// nodeId is ignored. For example, typeId 5001, nodeId 42 and true give "set
        /// DefaultObjectTemplateNodeId = 42"; false gives "= NULL".
        /// </summary>
        public void UpdateDefaultTemplate(int typeId, int nodeId, bool isDefaultTeplate)
        {
            string sql = @"
                update tblClass
                set DefaultObjectTemplateNodeId = " + (isDefaultTeplate ? nodeId.ToString() : "NULL") + @"
                where intClassId = @typeId";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { typeId }, scope.Transaction);
        }

        /// <summary>
        /// Null both when the class does not exist and when it has no default template.
        /// </summary>
        public int? GetTemplateNodeId(int typeId)
        {
            const string sql = @"
                SELECT C.DefaultObjectTemplateNodeId
                FROM tblClass C
                WHERE C.intClassId = @typeId";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<int?>(sql, new { typeId }, scope.Transaction);
        }

        /// <summary>
        /// Lists the node's own top-level properties (ParentNodeId null) whose kind the template
        /// lacks at top level, i.e. the ones UnifyNodesPropertiesToTemplate would delete. The
        /// txtValue != N'' test also drops NULL values, since a comparison with NULL is not true.
        /// </summary>
        public IEnumerable<dynamic> MissingPropertiesVsTemplate(int nodeId, int templateNodeId)
        {
            const string sql = @"
                SELECT N.txtName as NodeName, K.txtName as KindName, P.txtValue as PropertyValue FROM vProperty P 
                JOIN tblKind K ON K.intKindId = P.lintKindId 
				JOIN tblNode N ON N.intNodeId = P.lintNodeId
                WHERE 
                lintNodeId=@nodeId AND txtValue != N'' 
                AND lintKindId NOT IN ( 
	                SELECT lintKindId 
	                FROM tblProperty 
	                WHERE 
		                lintNodeId=@templateNodeId 
		                AND ParentNodeId IS NULL
	                )
                AND ParentNodeId IS NULL";

            using var scope = ConnectionScope.Get();
            return scope.Connection.Query<dynamic>(sql, new { nodeId, templateNodeId }, scope.Transaction);
        }

        /// <summary>
        /// Makes each node's top-level properties match the template in five ordered steps: insert
        /// kinds missing on the node, log the properties about to go, delete kinds the template
        /// lacks, align state, name order and inheritable flags, then refresh each node's property
        /// cache. Logging must come before the delete, because it reads those properties through
        /// vProperty. Insert and update skip hidden nodes and nodes with a class-43 parent, but the
        /// log and delete steps do not. Each log text takes the tblDict row with
        /// lintPropEditMsgId=0 and replaces $1 with the kind name and $2 with the old value, or an
        /// empty string when that is null.
        /// </summary>
        public void UnifyNodesPropertiesToTemplate(IEnumerable<int> nodeIds, int templateNodeId, int personId)
        {
            const string sql = @"
            begin
                --sqltrInsertPropertiesToNodeByTemplate
                INSERT INTO tblProperty (
	                lintNodeId,
	                lintKindId,
	                txtValue,
	                intState,
	                bolInheritable,
	                intNameOrder
                )
                select
	                n.intNodeId,
	                pt.lintKindId,
	                pt.txtValue,
	                pt.intState,
	                pt.bolInheritable,
	                pt.intNameOrder
                from tblProperty pt
	                join tblNode nt on nt.intNodeId=pt.lintNodeId
	                join tblNode n on n.IsHidden=0 and n.intNodeId in @nodeIds
	                left join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=pt.lintKindId and p.ParentNodeId is null
	                left join (
		                select
			                np.lintNodeId
		                from tblNodeParent np
			                join tblNode pat on pat.intNodeId=np.lintParentNodeId and pat.lintClassId=43
	                ) pat on pat.lintNodeId=n.intNodeId
                where pt.lintNodeId=@templateNodeId
	                and pt.ParentNodeId is null
	                and p.lintNodeId is null
	                and pat.lintNodeId is null

                --sqltrLog_Prop_Delete3
                INSERT INTO tblLog 
                (
	                lintNodeId,
	                dteLog,
	                liLogPersonId,
	                lintLogKindId,
	                txtLog,
	                KindId
                )
                SELECT
	                P.lintNodeId,
	                GETUTCDATE(),
	                @personId, 
	                4, /*logkPropertyChanged*/
                    (SELECT REPLACE(
	                    (SELECT REPLACE(
		                    (SELECT txtText FROM tblDict WHERE lintPropEditMsgId=0),
		                    '$1',
		                    K.txtName)),
		                '$2',
		                CASE WHEN P.txtValue IS NULL THEN '' ELSE P.txtValue END)
	                ),
	                K.intKindId
                FROM (vProperty AS P
	                INNER JOIN tblKind AS K ON P.lintKindId=K.intKindId and P.ParentNodeId is null)
                WHERE P.lintNodeId in @nodeIds
                AND	P.lintKindId NOT IN (SELECT p2.lintKindId FROM tblProperty p2 WHERE p2.lintNodeId=@templateNodeId and p2.ParentNodeId is null)
            
                
                --sqltrDeletePropertiesToNodeByTemplate
                delete from p
                from tblProperty p
	                left join tblProperty pt on pt.lintNodeId=@templateNodeId and pt.lintKindId=p.lintKindId and pt.ParentNodeId is null
                where 
	                p.lintNodeId in @nodeIds
	                and p.ParentNodeId is null
	                and pt.lintNodeId is null

                --sqltrUpdatePropertiesToNodeByTemplate
                update p
                set p.intState=pt.intState,
	                p.intNameOrder=pt.intNameOrder,
	                p.bolInheritable=pt.bolInheritable
                from tblNode nt 
	                join tblProperty pt on nt.intNodeId=pt.lintNodeId and pt.ParentNodeId is null
	                join tblProperty p on p.lintKindId=pt.lintKindId and p.ParentNodeId is null
	                join tblNode n on n.intNodeId=p.lintNodeId and n.intNodeId in @nodeIds and n.IsHidden=0
	                left join (
		                select
			                np.lintNodeId
		                from tblNodeParent np
			                join tblNode pat on pat.intNodeId=np.lintParentNodeId and pat.lintClassId=43
	                ) pat on pat.lintNodeId=n.intNodeId
                where nt.intNodeId=@templateNodeId
	                and pat.lintNodeId is null
	                and (isnull(p.intState,0)!=isnull(pt.intState,0) or isnull(p.intNameOrder,0)!=isnull(pt.intNameOrder,0) or p.bolInheritable!=pt.bolInheritable)
            
                DECLARE @NodeId int
		        DECLARE NodeCursor CURSOR FOR SELECT intNodeId FROM tblNode WHERE intNodeId IN @nodeIds
		        OPEN NodeCursor
		        FETCH NEXT FROM NodeCursor INTO @NodeId
		        WHILE @@FETCH_STATUS = 0
		        BEGIN
			        exec spUpdatePropCache_Subtree @NodeId

			        FETCH NEXT FROM NodeCursor INTO @NodeId
		        END

	            CLOSE NodeCursor
	            DEALLOCATE NodeCursor
            end
            ";

            // The batch returns no result set that is read; the call is made only for its side
            // effects.
            using var scope = ConnectionScope.Get();
            scope.Connection.Query(sql, new { nodeIds, templateNodeId, personId}, scope.Transaction);
        }

        /// <summary>
        /// False when the class row does not exist.
        /// </summary>
        public bool IsComputer(int typeId)
        {
            const string sql = @"
                SELECT bComputer 
                FROM tblClass 
                WHERE intClassId=@typeId";
            
            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<bool>(sql, new { typeId }, scope.Transaction);
        }

        /// <summary>
        /// Writes one log row of kind 4. Its text is tString 80 with $1 replaced by the current
        /// class name and $2 by the new one, so names A and B turn each placeholder into A and B
        /// respectively.
        /// </summary>
        public void LogTypeChange(int nodeId, int currentTypeId, int newTypeId, int personId)
        {
            const string sql = @"
                INSERT INTO tblLog 
                (
	                lintNodeId,
	                dteLog,
	                liLogPersonId,
	                lintLogKindId,
	                txtLog
                )
                SELECT
	                @nodeId,
	                GETUTCDATE(),
	                @personId, 
	                4,
	                (SELECT REPLACE(
		                (SELECT REPLACE(
			                (SELECT mString FROM tString WHERE iStringId = 80),
			                '$1',
			                (SELECT txtClass from vClass WHERE intClassId = @currentTypeId))),
		                '$2',
		                (SELECT txtClass from vClass WHERE intClassId = @newTypeId))
	                )";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { nodeId, currentTypeId, newTypeId, personId }, scope.Transaction);
        }

        /// <summary>
        /// Logs one row per node, reading each node's current class from tblNode. Nodes whose class
        /// has no tblClass row, or that already have newTypeId, are skipped, so this has to run
        /// before the class is changed.
        /// </summary>
        public void LogTypeChangeOnNodes(IEnumerable<int> nodeIds, int newTypeId, int personId)
        {
            const string sql = @"
                INSERT INTO tblLog 
                (
	                lintNodeId,
	                dteLog,
	                liLogPersonId,
	                lintLogKindId,
	                txtLog
                )
                SELECT
	                intNodeId,
	                GETUTCDATE(),
	                @personId, 
	                4,
	                (SELECT REPLACE(
		                (SELECT REPLACE(
			                (SELECT mString FROM tString WHERE iStringId = 80),
			                '$1',
			                (SELECT txtClass from vClass WHERE intClassId = lintClassId))),
		                '$2',
		                (SELECT txtClass from vClass WHERE intClassId = @newTypeId))
	                ) as txtLog
                FROM tblNode 
                WHERE intNodeId IN @nodeIds
	                AND lintClassId IN (SELECT intClassId FROM tblClass)
                    AND lintClassId <> @newTypeId";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { nodeIds, newTypeId, personId }, scope.Transaction);
        }

        /// <summary>
        /// For each node, a cursor calls spTakeLicence for every tblLicHistItem on it, then deletes
        /// its tblInstHist rows. Its tblDetect ids are joined with FOR XML PATH, and STUFF removes
        /// the leading comma, so ids 7 and 9 give ",7,9", which becomes "7,9", passed to
        /// spRemoveDetects. A node without detections passes NULL.
        /// </summary>
        public void RemoveLicAndDetForComputers(IEnumerable<int> nodeIds)
        {
            const string sql = @"
                DECLARE @NodeId int
				DECLARE NodeCursor CURSOR FOR 
                    SELECT N.intNodeId 
                    FROM tblNode N
                    WHERE N.intNodeId IN @nodeIds
				OPEN NodeCursor
				FETCH NEXT FROM NodeCursor INTO @NodeId
				WHILE @@FETCH_STATUS = 0
				BEGIN
					--licenses
					DECLARE @LicHistId int
					DECLARE LicHistCursor CURSOR FOR SELECT intLicHistItemId FROM tblLicHistItem WHERE NodeId=@NodeId
 
					OPEN LicHistCursor
					FETCH NEXT FROM LicHistCursor INTO @LicHistId
 
					WHILE @@FETCH_STATUS = 0
					BEGIN
						exec spTakeLicence @LicHistId

						FETCH NEXT FROM LicHistCursor INTO @LicHistId
					END

					CLOSE LicHistCursor
					DEALLOCATE LicHistCursor

					--installations
					DELETE FROM tblInstHist WHERE lintComputerNodeId = @NodeId

					--detections
					DECLARE @DetectIds NVARCHAR(MAX) = (
					SELECT STUFF(
						(
							SELECT ',' + CAST(intDetectId AS NVARCHAR)
							FROM tblDetect 
							WHERE lintComputerNodeId=@NodeId
							FOR XML PATH('')
						), 1, 1, '')
					)
					EXEC dbo.spRemoveDetects @DetectIds

					FETCH NEXT FROM NodeCursor INTO @NodeId
				END

				CLOSE NodeCursor
				DEALLOCATE NodeCursor
                ";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { nodeIds }, scope.Transaction);
        }

        public IEnumerable<dynamic> GetNodesToEdit(string nodeIds)
        {
            string sql = @"
                select 
	                n.intNodeId as NodeId,
	                n.lintClassId as TypeId,
	                c.bComputer as Computer
                from dbo.ftCommaListToTableIds(@nodeIds) ids
	                join tblNode n on n.intNodeId=ids.id
	                join tblClass c on c.intClassId=n.lintClassId
	                " + (PersonPrincipal.CurrentPerson.HaveGlobalRole(RoleBehavior.BehaviorId.ApplicationWrite) ? "" 
                     : "join vPersonNodeRight_Write w on w.liNodeId=n.intNodeId and w.liPersonId=@personId");
            
            using var scope = ConnectionScope.Get();
            return scope.Connection.Query<dynamic>(sql, new { nodeIds, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
        }

        /// <summary>
        /// bComputer = 0 is not true when the left join finds no class, so nodes with a missing
        /// class do not count as non-computer.
        /// </summary>
        public bool AnyNonComputerNodes(IEnumerable<int> nodeIds)
        {
            const string sql = @"
                SELECT TOP 1 
	                N.intNodeId 
                from tblNode N 
	                LEFT JOIN tblClass C ON C.intClassId = N.lintClassId
                WHERE C.bComputer = 0
	                AND N.intNodeId in @nodeIds";

            using var scope = ConnectionScope.Get();
            return scope.Connection.QuerySingleOrDefault<int>(sql, new { nodeIds }, scope.Transaction) > 0;
        }

        /// <summary>
        /// The default statement moves only nodes whose current class is a computer class; AM
        /// admins may move any listed node. Both forms leave out nodes that some property
        /// references through NodeIdValue.
        /// </summary>
        public void UpdateProps(int typeId, IEnumerable<int> nodesToEdit, bool isAMAdmin)
        {
            string sql = @"
                update tblNode 
                set lintClassId=@typeId
                where intNodeId in (
	                select intNodeId 
	                from tblNode n
		                join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
	                where n.intNodeId in @nodesToEdit
		                and n.intNodeId not in (select NodeIdValue from tblProperty where NodeIdValue is not null)
                )";

            if (isAMAdmin)
            {
                sql = @"
                update tblNode 
                set lintClassId=@typeId
                where intNodeId in @nodesToEdit
	                and intNodeId not in (select NodeIdValue from tblProperty where NodeIdValue is not null)";
            }

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { typeId, nodesToEdit }, scope.Transaction);
        }

        /// <summary>
        /// Applies the same filters as UpdateProps. For non-admins it also reports Computer as the
        /// constant 1, since only computer-class nodes pass the join.
        /// </summary>
        public IEnumerable<dynamic> GetNodesForUnification(IEnumerable<int> nodesToEdit, bool isAMAdmin)
        {
            string sql = @"
                select 
	                n.intNodeId as NodeId,
	                n.lintClassId as TypeId,
	                " + (isAMAdmin ? "c.bComputer as Computer " : "1 as Computer ") +
                "from tblNode n \r\n\t            join tblClass c on c.intClassId=n.lintClassId " + (isAMAdmin ? "" : "and c.bComputer=1") +
                "where n.intNodeId in @nodesToEdit\r\n\t                and n.intNodeId not in (select NodeIdValue from tblProperty where NodeIdValue is not null)";

            using var scope = ConnectionScope.Get();
            return scope.Connection.Query<dynamic>(sql, new { nodesToEdit, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
        }

        /// <summary>
        /// Only rows whose icon differs are written, with a missing icon compared as 0. A null
        /// templateIcon makes the &lt;&gt; test unknown, so no row is updated.
        /// </summary>
        public void SetNodesIcon(IEnumerable<int> nodeIds, int? templateIcon)
        {
            const string sql = @"
                update tblNode
                set lintIconId = @templateIcon
                where intNodeId in @nodeIds
                    and isnull(lintIconId, 0) <> @templateIcon";

            using var scope = ConnectionScope.Get();
            scope.Connection.Execute(sql, new { nodeIds, templateIcon }, scope.Transaction);
        }
    }
}
