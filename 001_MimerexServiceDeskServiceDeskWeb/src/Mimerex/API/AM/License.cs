using System;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.AM.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Software licences (tblLicHist), their assignments to objects (tblLicHistItem), products
    /// (LicDowngrade), relations (LicHistRelation) and sharing. Rights: asset administrators may do
    /// everything; others read and manage the licences of the organizations (LicRight.NodeId,
    /// null for licences of no organization) granted to them or to their roles.
    /// </summary>
    public static class License
    {
        public static tblLicHist GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblLicHist>("select * from tblLicHist where intLicHistId = @id", new { id }, scope.Transaction);
            }
        }

        public static tblLicHistItem GetItemById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblLicHistItem>("select * from tblLicHistItem where intLicHistItemId = @id", new { id }, scope.Transaction);
            }
        }

        public static bool CanUserReadAny() => HasRight("CanRead", null, false);

        public static bool CanUserManageAny(int? organizationId = null) => HasRight("CanModify", organizationId, organizationId.HasValue);

        public static bool CanUserManageInOrganization(int? organizationId) => HasRight("CanModify", organizationId, true);

        public static bool CanUserRead(int licenseId) => HasRightOnLicense("CanRead", licenseId);

        public static bool CanUserManage(int licenseId) => HasRightOnLicense("CanModify", licenseId);

        /// <summary>
        /// Stores the licence (new when it has no id yet) and returns its id.
        /// </summary>
        public static int CreateOrUpdate(tblLicHist license)
        {
            if (!CanUserManageInOrganization(license.OrganizationNodeId))
            {
                throw new LicenseUnauthorizedAccessException("You may not manage licences of this organization.");
            }
            using (var scope = ConnectionScope.Get())
            {
                if (license.intLicHistId == 0)
                {
                    license.intLicHistId = (int)scope.Connection.Insert(license, scope.Transaction);
                }
                else
                {
                    scope.Connection.Update(license, scope.Transaction);
                }
                return license.intLicHistId;
            }
        }

        /// <summary>
        /// Assigns the licence to the object of the item (a new item, or an existing one moved).
        /// </summary>
        public static void Assign(tblLicHistItem item)
        {
            using (var scope = ConnectionScope.Get())
            {
                CheckNotAssigned(scope, item);
                if (item.intLicHistItemId == 0)
                {
                    // Each call makes an assignment of its own: callers assign one item to several
                    // objects in turn, so the item keeps no id.
                    scope.Connection.Insert(item, scope.Transaction);
                    item.intLicHistItemId = 0;
                }
                else
                {
                    scope.Connection.Update(item, scope.Transaction);
                }
            }
        }

        public static void EditAssignment(tblLicHistItem item)
        {
            using (var scope = ConnectionScope.Get())
            {
                CheckNotAssigned(scope, item);
                scope.Connection.Update(item, scope.Transaction);
            }
        }

        public static void DeleteAssignment(int itemId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from tblLicHistItem where intLicHistItemId = @itemId", new { itemId }, scope.Transaction);
            }
        }

        /// <summary>Releases the licence assigned to an object by removing the assignment.</summary>
        public static void Release(int itemId, int personId)
        {
            DeleteAssignment(itemId);
        }

        /// <summary>
        /// Moves an assignment to another object and/or cost centre (null leaves it as it is).
        /// </summary>
        public static void Move(int itemId, int? targetObjectId, string costCenter)
        {
            var item = GetItemById(itemId) ?? throw new ArgumentException("Licence assignment does not exist.", nameof(itemId));
            if (targetObjectId.HasValue)
            {
                item.NodeId = targetObjectId.Value;
            }
            if (costCenter != null)
            {
                item.txtDepartment = costCenter;
            }
            EditAssignment(item);
        }

        /// <summary>Adds the product to the licence, or changes its note.</summary>
        public static void AddOrUpdateProduct(int licenseId, int productId, string notes)
        {
            using (var scope = ConnectionScope.Get())
            {
                var parameters = new { licenseId, productId, notes };
                if (scope.Connection.Execute("update LicDowngrade set [Desc] = @notes where LicHistId = @licenseId and ProductId = @productId", parameters, scope.Transaction) == 0)
                {
                    scope.Connection.Execute("insert into LicDowngrade (LicHistId, ProductId, [Desc]) values (@licenseId, @productId, @notes)", parameters, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// Relates two licences. A negative type is the type read from the other end, so the
        /// licences swap ends.
        /// </summary>
        public static void AddOrUpdateRelation(int licenseId, int targetLicenseId, int relationTypeId, int? relationId = null)
        {
            if (licenseId == targetLicenseId)
            {
                throw new LicenseRelationConditionViolatedException("A licence cannot be related to itself.");
            }
            int begin = relationTypeId < 0 ? targetLicenseId : licenseId;
            int end = relationTypeId < 0 ? licenseId : targetLicenseId;
            int typeId = Math.Abs(relationTypeId);
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>(@"select count(*) from LicHistRelation where (isnull(@relationId, 0) = 0 or id <> @relationId)
and ((BeginLicHistId = @begin and EndLicHistId = @end) or (BeginLicHistId = @end and EndLicHistId = @begin))", new { relationId, begin, end }, scope.Transaction) > 0)
                {
                    throw new LicenseRelationConditionViolatedException("These licences are already related.");
                }
                var parameters = new { relationId, begin, end, typeId };
                if (relationId.HasValue)
                {
                    scope.Connection.Execute("update LicHistRelation set BeginLicHistId = @begin, EndLicHistId = @end, LicHistRelationTypeId = @typeId where id = @relationId", parameters, scope.Transaction);
                }
                else
                {
                    scope.Connection.Execute("insert into LicHistRelation (BeginLicHistId, EndLicHistId, LicHistRelationTypeId) values (@begin, @end, @typeId)", parameters, scope.Transaction);
                }
            }
        }

        public static void RemoveRelation(int licenseId, int relationId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from LicHistRelation where id = @relationId and (BeginLicHistId = @licenseId or EndLicHistId = @licenseId)", new { licenseId, relationId }, scope.Transaction);
            }
        }

        /// <summary>Marks the product on the computer as covered by the licence of another object.</summary>
        public static void Share(int productId, int computerId, int licenseObjectId, string note)
        {
            using (var scope = ConnectionScope.Get())
            {
                var parameters = new { productId, computerId, licenseObjectId, note };
                if (scope.Connection.Execute("update tblLicTrans set LicNodeId = @licenseObjectId, txtDesc = @note where lintProductId = @productId and NodeId = @computerId", parameters, scope.Transaction) == 0)
                {
                    scope.Connection.Execute("insert into tblLicTrans (lintProductId, NodeId, LicNodeId, txtDesc) values (@productId, @computerId, @licenseObjectId, @note)", parameters, scope.Transaction);
                }
            }
        }

        public static LicenseSharing GetShared(int productId, int computerId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<LicenseSharing>("select lintProductId ProductId, NodeId ComputerNodeId, LicNodeId, txtDesc from tblLicTrans where lintProductId = @productId and NodeId = @computerId", new { productId, computerId }, scope.Transaction);
            }
        }

        public static void RemoveSharing(int productId, int computerId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from tblLicTrans where lintProductId = @productId and NodeId = @computerId", new { productId, computerId }, scope.Transaction);
            }
        }

        private static void CheckNotAssigned(ScopeInfo scope, tblLicHistItem item)
        {
            if (item.NodeId.HasValue && scope.Connection.ExecuteScalar<int>(
                "select count(*) from tblLicHistItem where lintLicHistId = @licenseId and NodeId = @nodeId and intLicHistItemId <> @itemId",
                new { licenseId = item.lintLicHistId, nodeId = item.NodeId, itemId = item.intLicHistItemId }, scope.Transaction) > 0)
            {
                throw new LicenseAlreadyAssignedException("The licence is already assigned to this object.");
            }
        }

        private static bool HasRightOnLicense(string column, int licenseId)
        {
            var license = GetById(licenseId);
            return license != null && HasRight(column, license.OrganizationNodeId, true);
        }

        /// <param name="column">CanRead or CanModify of LicRight.</param>
        /// <param name="byOrganization">Whether the right must be for that organization (null: no
        /// organization) or may be for any.</param>
        private static bool HasRight(string column, int? organizationId, bool byOrganization)
        {
            if (PersonPrincipal.CurrentPerson.IsAMAdmin())
            {
                return true;
            }
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>($@"select count(*) from LicRight
where {column} = 1
and (PersonId = @personId or RoleId in (select liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @personId))
and (@byOrganization = 0 or isnull(NodeId, 0) = isnull(@organizationId, 0))",
                    new { personId = PersonPrincipal.CurrentPersonId, organizationId, byOrganization = byOrganization ? 1 : 0 }, scope.Transaction) > 0;
            }
        }
    }
}
