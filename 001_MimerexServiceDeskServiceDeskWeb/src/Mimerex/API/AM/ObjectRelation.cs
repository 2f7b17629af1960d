using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Relations between objects (NodeRelation) of a relation type (NodeRelationType). A removed
    /// relation stays, with its RemovedDate. A negative type id is the type read from its end
    /// (its EndName), so the objects swap ends.
    /// </summary>
    public static class ObjectRelation
    {
        /// <summary>
        /// Relates the objects and returns the id of the new relation. Refused
        /// (ObjectRelationConditionViolatedException) when the objects are the same, the type does
        /// not exist, the objects are already related by the type, the end object of a one-to-many
        /// type already has its begin object, or a type that is not cyclic would close a cycle.
        /// </summary>
        /// <param name="origin">Where the relation comes from; 0 for a person's own edit. It is not
        /// stored.</param>
        public static int Create(int beginNodeId, int endNodeId, int relationTypeId, int personId, int origin)
        {
            using (var scope = ConnectionScope.Get())
            {
                return Insert(scope, beginNodeId, endNodeId, relationTypeId, personId, null);
            }
        }

        /// <summary>
        /// Changes the type (or direction) of the relation: the relation is removed and a new one of
        /// the new type is made, whose id is returned; an unchanged type keeps the relation.
        /// </summary>
        public static int Edit(int relationId, int relationTypeId, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var relation = scope.Connection.QueryFirstOrDefault<NodeRelation>("select * from NodeRelation where id = @relationId and RemovedDate is null", new { relationId }, scope.Transaction)
                    ?? throw new ObjectRelationConditionViolatedException("The relation does not exist.");
                if (relationTypeId == relation.NodeRelationTypeId)
                {
                    return relation.id;
                }

                scope.BeginTransaction();
                try
                {
                    int newId = Insert(scope, relation.BeginNodeId, relation.EndNodeId, relationTypeId, personId, relation.id);
                    MarkRemoved(scope, relation.id, personId);
                    scope.CommitTransaction();
                    return newId;
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        public static void Remove(int relationId, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                MarkRemoved(scope, relationId, personId);
            }
        }

        private static void MarkRemoved(ScopeInfo scope, int relationId, int personId)
        {
            scope.Connection.Execute("update NodeRelation set RemovedDate = GETUTCDATE(), RemovedByPersonId = @personId where id = @relationId and RemovedDate is null",
                new { relationId, personId }, scope.Transaction);
        }

        /// <param name="replacedId">The relation being replaced, left out of the checks.</param>
        private static int Insert(ScopeInfo scope, int beginNodeId, int endNodeId, int relationTypeId, int personId, int? replacedId)
        {
            if (relationTypeId < 0)
            {
                int node = beginNodeId;
                beginNodeId = endNodeId;
                endNodeId = node;
            }
            int typeId = Math.Abs(relationTypeId);

            if (beginNodeId == endNodeId)
            {
                throw new ObjectRelationConditionViolatedException("An object cannot be related to itself.");
            }
            var type = scope.Connection.QueryFirstOrDefault<NodeRelationType>("select * from NodeRelationType where id = @typeId", new { typeId }, scope.Transaction)
                ?? throw new ObjectRelationConditionViolatedException("The relation type does not exist.");

            var related = scope.Connection.Query<NodeRelation>(@"select * from NodeRelation
where NodeRelationTypeId = @typeId and RemovedDate is null and id <> isnull(@replacedId, 0)",
                new { typeId, replacedId }, scope.Transaction).ToList();

            if (related.Any(r => r.BeginNodeId == beginNodeId && r.EndNodeId == endNodeId
                || !type.Directional && r.BeginNodeId == endNodeId && r.EndNodeId == beginNodeId))
            {
                throw new ObjectRelationConditionViolatedException("The objects are already related this way.");
            }
            if (type.OneToMany && related.Any(r => r.EndNodeId == endNodeId))
            {
                throw new ObjectRelationConditionViolatedException("The object already has a relation of this type.");
            }
            if (type.Directional && !type.Cyclic && Reaches(related, endNodeId, beginNodeId))
            {
                throw new ObjectRelationConditionViolatedException("The relation would close a cycle.");
            }

            return scope.Connection.ExecuteScalar<int>(@"insert into NodeRelation (BeginNodeId, EndNodeId, NodeRelationTypeId, CreatedDate, CreatedByPersonId)
values (@beginNodeId, @endNodeId, @typeId, GETUTCDATE(), @personId);
select cast(SCOPE_IDENTITY() as int)", new { beginNodeId, endNodeId, typeId, personId }, scope.Transaction);
        }

        /// <summary>True when the relations lead from one object to the other.</summary>
        private static bool Reaches(List<NodeRelation> relations, int fromNodeId, int toNodeId)
        {
            var seen = new HashSet<int> { fromNodeId };
            var next = new Queue<int>(seen);
            while (next.Count > 0)
            {
                int node = next.Dequeue();
                foreach (var relation in relations.Where(r => r.BeginNodeId == node))
                {
                    if (relation.EndNodeId == toNodeId)
                    {
                        return true;
                    }
                    if (seen.Add(relation.EndNodeId))
                    {
                        next.Enqueue(relation.EndNodeId);
                    }
                }
            }
            return false;
        }
    }
}
