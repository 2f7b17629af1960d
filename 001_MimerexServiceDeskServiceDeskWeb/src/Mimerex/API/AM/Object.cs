using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.API.AM.Model.ObjectRight;
using tblNode = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// The object tree: tblNode (lintParentId is the parent), tblNodeParent (every ancestor of a
    /// node and the node itself, one row each) and the properties of the objects (tblProperty).
    /// </summary>
    public static class Object
    {
        /// <summary>
        /// The object, or null when it does not exist or the person may not read it.
        /// </summary>
        public static tblNode GetById(int personId, int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var node = scope.Connection.QueryFirstOrDefault<tblNode>("select * from tblNode where intNodeId = @id", new { id }, scope.Transaction);
                if (node == null || !ObjectRight.CheckForUser(personId, id, Right.Read))
                {
                    return null;
                }
                return node;
            }
        }

        /// <summary>
        /// The object of a special class (site, templates root, recycle bin), or null.
        /// </summary>
        public static tblNode GetSpecialObject(ObjectClass.Code code)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblNode>("select top 1 * from tblNode where lintClassId = @classId order by intNodeId", new { classId = (int)code }, scope.Transaction);
            }
        }

        /// <summary>
        /// Ids from the root of the tree down to the object itself.
        /// </summary>
        public static IEnumerable<int> GetNodePath(int personId, int id)
        {
            var path = new List<int>();
            using (var scope = ConnectionScope.Get())
            {
                int? current = id;
                while (current.HasValue && !path.Contains(current.Value))
                {
                    path.Insert(0, current.Value);
                    current = scope.Connection.QueryFirstOrDefault<int?>("select lintParentId from tblNode where intNodeId = @id", new { id = current.Value }, scope.Transaction);
                }
            }
            return path;
        }

        /// <summary>
        /// Creates an object from a template (its class, icon, name and properties) under the
        /// parent, by default under the site. Returns the id of the new object.
        /// </summary>
        public static int Create(int personId, int templateId, int? parentId)
        {
            if (!parentId.HasValue)
            {
                parentId = GetSpecialObject(ObjectClass.Code.Site)?.intNodeId;
            }
            if (parentId.HasValue && !ObjectRight.CheckForUser(personId, parentId.Value, Right.CreateObject))
            {
                throw new UnauthorizedAccessException("You have no right to create objects here.");
            }
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>("select count(*) from tblNode where intNodeId = @templateId", new { templateId }, scope.Transaction) == 0)
                {
                    throw new ArgumentException("Template does not exist.", nameof(templateId));
                }
                return CopyNode(scope, templateId, parentId, false);
            }
        }

        /// <summary>
        /// Copies the object with its properties and its whole subtree under the destination.
        /// </summary>
        public static void Copy(int personId, int id, int destinationId)
        {
            CheckNotSpecial(id);
            if (!ObjectRight.CheckForUser(personId, destinationId, Right.Paste))
            {
                throw new UnauthorizedAccessException("You have no right to paste objects here.");
            }
            using (var scope = ConnectionScope.Get())
            {
                if (GetSubtree(scope, id).Contains(destinationId))
                {
                    throw new InvalidOperationException("An object cannot be copied into itself.");
                }
                CopyTree(scope, id, destinationId);
            }
        }

        /// <param name="runAutoActions">Whether the custom applications' move actions are asked;
        /// they are run by the custom applications service, not here.</param>
        public static void Move(int personId, int id, int destinationId, bool runAutoActions)
        {
            CheckNotSpecial(id);
            if (!ObjectRight.CheckForUser(personId, id, Right.Move) || !ObjectRight.CheckForUser(personId, destinationId, Right.CreateObject))
            {
                throw new UnauthorizedAccessException("You have no right to move this object here.");
            }
            using (var scope = ConnectionScope.Get())
            {
                MoveNode(scope, id, destinationId);
            }
        }

        /// <summary>
        /// Deletes the object: into the recycle bin (marked removed) when asked and the bin
        /// exists, otherwise for good with its subtree.
        /// </summary>
        public static void Delete(int personId, int id, bool toRecycleBin)
        {
            CheckNotSpecial(id);
            if (!ObjectRight.CheckForUser(personId, id, Right.Delete))
            {
                throw new UnauthorizedAccessException("You have no right to delete this object.");
            }
            var recycleBin = toRecycleBin ? GetSpecialObject(ObjectClass.Code.RecycleBin) : null;
            using (var scope = ConnectionScope.Get())
            {
                if (recycleBin != null && !GetNodePath(personId, id).Contains(recycleBin.intNodeId))
                {
                    MoveNode(scope, id, recycleBin.intNodeId);
                    scope.Connection.Execute("update tblNode set IsRemoved = 1 where intNodeId in @ids", new { ids = GetSubtree(scope, id) }, scope.Transaction);
                }
                else
                {
                    DeleteTree(scope, id);
                }
            }
        }

        /// <summary>Deletes the objects as the current person.</summary>
        public static void Delete(IEnumerable<int> ids, bool toRecycleBin)
        {
            foreach (int id in ids)
            {
                Delete(PersonPrincipal.CurrentPersonId, id, toRecycleBin);
            }
        }

        /// <summary>Deletes for good everything in the recycle bin.</summary>
        public static void EmptyRecycleBin(int personId)
        {
            var recycleBin = GetSpecialObject(ObjectClass.Code.RecycleBin);
            if (recycleBin == null)
            {
                return;
            }
            using (var scope = ConnectionScope.Get())
            {
                foreach (int child in scope.Connection.Query<int>("select intNodeId from tblNode where lintParentId = @id", new { id = recycleBin.intNodeId }, scope.Transaction).ToList())
                {
                    DeleteTree(scope, child);
                }
            }
        }

        private static void CheckNotSpecial(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                int? classId = scope.Connection.QueryFirstOrDefault<int?>("select lintClassId from tblNode where intNodeId = @id", new { id }, scope.Transaction);
                if (classId == null)
                {
                    throw new ArgumentException("Object does not exist.", nameof(id));
                }
                if (ObjectClass.IsSpecial(classId.Value))
                {
                    throw new InvalidOperationException("A special object cannot be changed this way.");
                }
            }
        }

        /// <summary>The object and all its descendants.</summary>
        private static List<int> GetSubtree(ScopeInfo scope, int id)
        {
            var ids = scope.Connection.Query<int>("select lintNodeId from tblNodeParent where lintParentNodeId = @id and lintNodeId <> @id", new { id }, scope.Transaction).ToList();
            ids.Insert(0, id);
            return ids;
        }

        /// <summary>
        /// Adds an object of the class under the parent (with its ancestors in tblNodeParent) and
        /// returns its id.
        /// </summary>
        internal static int Insert(ScopeInfo scope, int classId, string name, int? parentId, string directoryObjectId = null)
        {
            int nodeId = scope.Connection.ExecuteScalar<int>(@"insert into tblNode (lintParentId, lintClassId, txtName, txtLDAPGUID, IsTemplate, IsHidden)
values (@parentId, @classId, @name, @directoryObjectId, 0, 0);
select cast(SCOPE_IDENTITY() as int)", new { parentId, classId, name, directoryObjectId }, scope.Transaction);
            AddAncestors(scope, nodeId, parentId);
            return nodeId;
        }

        private static void AddAncestors(ScopeInfo scope, int nodeId, int? parentId)
        {
            scope.Connection.Execute(@"insert into tblNodeParent (lintNodeId, lintParentNodeId)
select @nodeId, lintParentNodeId from tblNodeParent where lintNodeId = @parentId and lintParentNodeId <> @parentId
union all select @nodeId, @parentId where @parentId is not null
union all select @nodeId, @nodeId;
update tblNode set txtPath = (select case when isnull(p.txtPath, '') = '' then p.txtName else p.txtPath + '/' + p.txtName end from tblNode p where p.intNodeId = @parentId)
where intNodeId = @nodeId", new { nodeId, parentId }, scope.Transaction);
        }

        private static int CopyNode(ScopeInfo scope, int sourceId, int? parentId, bool keepTemplate)
        {
            int newId = scope.Connection.ExecuteScalar<int>(@"insert into tblNode (lintParentId, lintClassId, txtName, lintIconId, IsTemplate, IsHidden)
select @parentId, lintClassId, txtName, lintIconId, case when @keepTemplate = 1 then IsTemplate else 0 end, 0 from tblNode where intNodeId = @sourceId;
select cast(SCOPE_IDENTITY() as int)", new { parentId, sourceId, keepTemplate = keepTemplate ? 1 : 0 }, scope.Transaction);

            scope.Connection.Execute(@"insert into tblProperty (lintNodeId, lintKindId, txtValue, intNameOrder, bolInheritable, NodeIdValue)
select @newId, lintKindId, txtValue, intNameOrder, bolInheritable, NodeIdValue from tblProperty where lintNodeId = @sourceId", new { newId, sourceId }, scope.Transaction);

            AddAncestors(scope, newId, parentId);
            return newId;
        }

        private static int CopyTree(ScopeInfo scope, int sourceId, int parentId)
        {
            int newId = CopyNode(scope, sourceId, parentId, true);
            foreach (int child in scope.Connection.Query<int>("select intNodeId from tblNode where lintParentId = @sourceId", new { sourceId }, scope.Transaction).ToList())
            {
                CopyTree(scope, child, newId);
            }
            return newId;
        }

        private static void MoveNode(ScopeInfo scope, int id, int destinationId)
        {
            var subtree = GetSubtree(scope, id);
            if (subtree.Contains(destinationId))
            {
                throw new InvalidOperationException("An object cannot be moved into itself.");
            }
            scope.Connection.Execute("update tblNode set lintParentId = @destinationId where intNodeId = @id", new { id, destinationId }, scope.Transaction);
            // The ancestors outside the moved subtree are replaced by the destination's.
            scope.Connection.Execute("delete from tblNodeParent where lintNodeId in @subtree and lintParentNodeId not in @subtree", new { subtree }, scope.Transaction);
            var ancestors = scope.Connection.Query<int>("select lintParentNodeId from tblNodeParent where lintNodeId = @destinationId and lintParentNodeId <> @destinationId", new { destinationId }, scope.Transaction).ToList();
            ancestors.Add(destinationId);
            foreach (int node in subtree)
            {
                foreach (int ancestor in ancestors)
                {
                    scope.Connection.Execute("insert into tblNodeParent (lintNodeId, lintParentNodeId) values (@node, @ancestor)", new { node, ancestor }, scope.Transaction);
                }
            }
        }

        private static void DeleteTree(ScopeInfo scope, int id)
        {
            var ids = GetSubtree(scope, id);
            scope.Connection.Execute("delete from tblProperty where lintNodeId in @ids", new { ids }, scope.Transaction);
            scope.Connection.Execute("delete from tblUserNodeRight where lintNodeId in @ids", new { ids }, scope.Transaction);
            scope.Connection.Execute("delete from tblNodeParent where lintNodeId in @ids or lintParentNodeId in @ids", new { ids }, scope.Transaction);
            scope.Connection.Execute("delete from tblNode where intNodeId in @ids", new { ids }, scope.Transaction);
        }
    }
}
