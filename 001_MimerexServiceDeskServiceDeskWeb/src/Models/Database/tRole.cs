/*
 * Maps rows of dbo.tRole for Dapper.Contrib and holds static operations for roles, their members
 * and the lookup lists built from them. Each method opens a ConnectionScope and runs its SQL on
 * the scope's connection and transaction. The membership methods follow one pattern: a select
 * finds the rows that will change and writes an AuditLog record for each one. A batch then adds
 * RoleMembershipLog rows and changes tRolePerson or tRoleRole under the same filters. Several of
 * them finish with RolePersonIncluded_Reduce or RolePersonIncluded_Grow, which keep the inherited
 * person rows in step with the group links. The lookup methods return dynamic rows shaped as Id,
 * DisplayLine1, PersonEmail, PersonEmail2, DisplayLine2, Description and Person = 0, so role rows
 * share one suggestion format.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Dapper.Contrib reads this attribute to get the table name for Get, Insert and Update.
    /// </summary>
    [Table("dbo.tRole")]
    public class tRole
    {
        public virtual DateTime? AdCreated { get; set; }
        public virtual bool AdDistributionGroup { get; set; }
        public virtual string AdPath { get; set; }
        public virtual string AzureAdObjectId { get; set; }
        public virtual int? AzureAdTenantId { get; set; }
        public virtual bool bRoleEveryone { get; set; }
        public virtual string DistributionEmail { get; set; }
        public virtual DateTime? dRoleCreated { get; set; }
        /// <summary>
        /// Dapper.Contrib treats a [Key] property as generated by the database, so Insert leaves
        /// iRoleId out and Get and Update look rows up by it.
        /// </summary>
        [Key]
        public virtual int iRoleId { get; set; }
        public virtual DateTime? LastImport { get; set; }
        public virtual int RoleBehaviorId { get; set; }
        public virtual string sDesc { get; set; }
        public virtual string sRole { get; set; }
        public virtual string sRoleAdGuid { get; set; }

        /// <summary>
        /// Looks up one role by its key through Dapper.Contrib. It returns null when no row has
        /// that id, and CanBeEdited and CreateOrUpdate use the result without a null check.
        /// </summary>
        public static tRole GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tRole>(id, transaction: scope.Transaction);
            }
        }

        public static tRole GetRegisteredUsers()
        {
            using (var scope = ConnectionScope.Get())
            {
                // Returns the first role whose RoleBehaviorId is 20, passed in as
                // registeredUsersGroupId. There is no order by, so if several rows match, which
                // one comes back is not defined. FirstOrDefault gives null when none match.
                return scope.Connection.Query<tRole>(@"
                select * from tRole where RoleBehaviorId = @registeredUsersGroupId", new { registeredUsersGroupId = 20 }, scope.Transaction).FirstOrDefault();
            }
        }

        public static dynamic SuggestOne(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Builds the same column shape as GetSuggestedGroups for a single role, so one
                // role can be shown like an item from the suggestion list. It returns null when
                // the id does not exist.
                return scope.Connection.Query(@"
select r.iRoleId Id,
	r.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
    r.sDesc as Description, 
	0 as Person From tRole r
where iRoleId = @roleId
order by DisplayLine1 asc", new { roleId = id}, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// ids is a delimited list that ToIntList turns into role ids. An empty result returns
        /// before any connection is opened.
        /// </summary>
        public static void Delete(string ids)
        {
            List<int> splittedRoleIds = ids.ToIntList();
            if (splittedRoleIds.Count() == 0)
                return;
            using (var scope = ConnectionScope.Get())
            {
                // Finds every tRoleRole link in which one of the deleted roles is the member, with
                // the names of both sides. The left joins keep a link even when a name cannot be
                // found, and the name then comes back null.
                string query = @"               
select MEM.sRole AS removed, R.sRole
from tRoleRole RR 
left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId
left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
WHERE RR.liRoleRoleMemberRoleId IN @roleIds;";
                // Dapper expands the list parameter roleIds for the IN clause. The method writes
                // one DeletedGroup audit record per link found, with the member's name as
                // "Group/person" and the containing group as "Group name".
                foreach (dynamic removedGroup in scope.Connection.Query(query, new { roleIds = splittedRoleIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction))
                {
                    Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                    auditEntry.Add("Group/person", removedGroup.removed);
                    auditEntry.Add("Group name", removedGroup.sRole);
                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeletedGroup, auditEntry);
                }
                // Role.Delete is called once per id, only after every audit record has been
                // written.
                foreach (int roleId in splittedRoleIds)
                    Role.Delete(roleId);
            }
        }

        public static bool CanBeDeleted(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Adds up how many rows in five tables point at the role. union all is needed
                // here: with counts of 2 in SamAlertRule and 2 in DocumentFolderRight, union all
                // gives 4, while a plain union would merge the equal counts into one row and give
                // 2. sum always yields one row, so SingleOrDefault gets a single number, and 0
                // means nothing refers to the role.
                int result = scope.Connection.Query<int>(@"
select sum(t.cnt) cnt 
from ( 
select count(*) cnt from SamAlertRule where AlertRoleId = @RoleId
union all 
select count(*) cnt from SlaAlertRuleReceiver where RoleId = @RoleId 
union all 
select count(*) cnt from tApprovalSchemaItem where liApprovalSchemaItemAuthorityRoleId = @RoleId
union all 
select count(*) cnt from TransferConfirmAlertRule where AlertRoleId = @RoleId
union all 
select count(*) cnt from DocumentFolderRight where RoleId = @RoleId
		) t;", new { RoleId = id }, scope.Transaction).SingleOrDefault();

                return result == 0;
            }
        }
        public static bool CanBeEdited(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var role = GetById(id);
                // A role can be edited only when it is not flagged bRoleEveryone and its
                // RoleBehaviorId is not 20. For example, a role with bRoleEveryone false and
                // RoleBehaviorId 1 returns true, and any role with RoleBehaviorId 20 returns
                // false.
                return role.bRoleEveryone != true && role.RoleBehaviorId != 20;
            }
        }

        public static bool CreateOrUpdate(GroupEditModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A positive iRoleId means the role already exists. Zero or a negative value takes
                // the insert branch.
                if (model.iRoleId > 0)
                {
                    // Reloads the stored row and changes only sRole and sDesc. Update then writes
                    // back the stored values of every other column, not whatever the model carries
                    // for them.
                    var sec = GetById(model.iRoleId);
                    sec.sRole = model.sRole;
                    sec.sDesc = model.sDesc;

                    scope.Connection.Update(sec, scope.Transaction);
                }
                else
                {
                    //group behavior
                    model.RoleBehaviorId = 1;
                    // Stamps the creation time in UTC before the insert. The model's own iRoleId
                    // is ignored, because the key is generated by the database.
                    model.dRoleCreated = DateTime.UtcNow;

                    scope.Connection.Insert((tRole)model, scope.Transaction);
                }

                // Returns true on both branches. A failure shows up as an exception, not as false.
                return true;
            }
        }

        /// <summary>
        /// Removes inherited person rows that no longer have support. A row with a non-null
        /// liRolePersonIncludedRoleId stays only while a tRoleRole link from its role to the
        /// included role exists and the same person still has a row in the included role.
        /// </summary>
        public static void RolePersonIncluded_Reduce()
        {
            int affected;
            using (var scope = ConnectionScope.Get())
            {
                // Repeats until a pass deletes nothing, because one delete can remove the support
                // for a row one level higher. Take P directly in C, B containing C, A containing
                // B, and the B–C link just removed. Pass 1 deletes (B,P,C). Pass 2 deletes
                // (A,P,B), whose support was (B,P,C). Pass 3 deletes 0 rows and the loop ends.
                do
                {
                    affected = scope.Connection.Execute(@"
delete from tRolePerson
where not liRolePersonIncludedRoleId is null
and not exists( 
select *
from tRoleRole as rr
inner join tRolePerson as rp on rp.liRolePersonRoleId=rr.liRoleRoleMemberRoleId
where rr.liRoleRoleRoleId=tRolePerson.liRolePersonRoleId 
and rp.liRolePersonPersonId=tRolePerson.liRolePersonPersonId 
and rp.liRolePersonRoleId=tRolePerson.liRolePersonIncludedRoleId)", null, scope.Transaction);
                } while (affected > 0);

                // The stored procedure runs once, after membership has settled, so it sees the
                // final tRolePerson rows.
                scope.Connection.Execute("exec spUpdateHdSectionRightsCache", null, scope.Transaction);
            }
        }

        /// <summary>
        /// Adds inherited person rows. For each link from a parent role to a member role and each
        /// tRolePerson row of the member role, it inserts (parent, person, member) unless that
        /// exact triple already exists.
        /// </summary>
        public static void RolePersonIncluded_Grow()
        {
            int affected;
            using (var scope = ConnectionScope.Get())
            {
                // Inherited rows are themselves sources for the next pass, so chains spread one
                // level per pass. With P in C, B containing C and A containing B: pass 1 adds
                // (B,P,C), pass 2 adds (A,P,B), pass 3 adds 0. Each triple is added at most once,
                // and only a finite number of triples can exist, so the loop ends even when links
                // form a cycle.
                do
                {
                    affected = scope.Connection.Execute(@"
insert into tRolePerson(liRolePersonRoleId, liRolePersonPersonId, liRolePersonIncludedRoleId)
    select rr.liRoleRoleRoleId, rp.liRolePersonPersonId, rp.liRolePersonRoleId 
    from tRoleRole as rr
    inner join tRolePerson as rp on rp.liRolePersonRoleId=rr.liRoleRoleMemberRoleId        
    where not exists(
        select * from tRolePerson as rp2 
        where rp2.liRolePersonRoleId=rr.liRoleRoleRoleId and rp2.liRolePersonPersonId=rp.liRolePersonPersonId and rp2.liRolePersonIncludedRoleId=rp.liRolePersonRoleId)", null, scope.Transaction);
                } while (affected > 0);

                // Refreshes the same cache as RolePersonIncluded_Reduce, once, after the loop.
                scope.Connection.Execute("exec spUpdateHdSectionRightsCache", null, scope.Transaction);
            }
        }

        /// <summary>
        /// ids here are tRoleRole row ids, meaning links between two roles, not role ids.
        /// </summary>
        public static void RemoveGroupMembershipFrom(string ids)
        {
            List<int> splittedRoleRoleIds = ids.ToIntList();
            if (splittedRoleRoleIds.Count() == 0)
                return;

            using (var scope = ConnectionScope.Get())
            {
                // The two "not" conditions skip any link between a bRoleEveryone role and a role
                // whose RoleBehaviorId equals RegisteredUsers, in either direction. The same
                // filter appears in the log insert and in the delete, so the audit records, the
                // log rows and the deleted links cover the same set.
                string query = @"               
select MEM.sRole AS removed, R.sRole
    from tRoleRole RR 
        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId 
     where RR.iRoleRoleId in @roleRoleIds
        and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
        and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers)";
                foreach (dynamic removedGroup in scope.Connection.Query(query, new { roleRoleIds = splittedRoleRoleIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction))
                {
                    Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                    auditEntry.Add("Group/person", removedGroup.removed);
                    auditEntry.Add("Group name", removedGroup.sRole);
                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeletedGroup, auditEntry);
                }

                // Within this batch the RoleMembershipLog insert runs before the delete, so its
                // joins can still read both role names from the links that are about to go. CURR
                // supplies the name of the current person as ModifiedBy.
                string q = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
select GETUTCDATE(), 2, MEM.sRole, 2, R.sRole, CURR.sPerson
    from tRoleRole RR 
        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId 
        left join tPerson CURR on CURR.iPersonId = @PersonId
     where RR.iRoleRoleId in @roleRoleIds
        and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
        and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers)
	
    delete rr
    from tRoleRole rr
        left join tRole r1 on r1.iRoleId = rr.liRoleRoleRoleId 
        left join tRole r2 on r2.iRoleId = rr.liRoleRoleMemberRoleId
    where iRoleRoleId in @roleRoleIds
        and not (r1.bRoleEveryone = 1 and r2.RoleBehaviorId = @registeredUsers) 
        and not (r2.bRoleEveryone = 1 and r1.RoleBehaviorId = @registeredUsers)";
                scope.Connection.Execute(q, new { roleRoleIds = splittedRoleRoleIds, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
                // After the links are gone, inherited person rows that depended on them are
                // removed by RolePersonIncluded_Reduce.
                RolePersonIncluded_Reduce();
            }
        }

        /// <summary>
        /// ids are tRolePerson row ids. userId only supplies the member name written to
        /// RoleMembershipLog. The rows actually deleted are picked by ids alone.
        /// </summary>
        public static void RemoveUserMembershipFrom(int userId, string ids)
        {
            List<int> splittedRolePersonIds = ids.ToIntList();
            if (splittedRolePersonIds.Count() == 0)
                return;

            using (var scope = ConnectionScope.Get())
            {
                // Rows in roles whose RoleBehaviorId equals RegisteredUsers are never audited,
                // logged or deleted. The audit names come from each row's own person, using the
                // login or, when that is null, SamAccountName.
                string query = @"               
select R.sRole, P.sPerson, isnull(P.sPersonLogin, P.SamAccountName) as sPersonLogin
    from tRolePerson RP 
        left join tRole R on R.iRoleId = RP.liRolePersonRoleId
	    left join tPerson P on P.iPersonId = RP.liRolePersonPersonId
	where RP.iRolePersonId in @rolePersonIds
        and R.RoleBehaviorId <> @registeredUsers";
                foreach (dynamic removedGroup in scope.Connection.Query(query, new { rolePersonIds = splittedRolePersonIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers}, scope.Transaction))
                {
                    Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                    auditEntry.Add("Group/person", removedGroup.sPerson + " (" + removedGroup.sPersonLogin + ")");
                    auditEntry.Add("Group name", removedGroup.sRole);
                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeletedGroup, auditEntry);
                }

                // Each matching row gets a log entry naming the person loaded by @UserId, followed
                // by the delete, which has the same role filter but uses an inner join.
                string q = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 1, P.sPerson, 2, R.sRole, CURR.sPerson 
    from tRolePerson RP 
        left join tRole R on R.iRoleId = RP.liRolePersonRoleId 
        left join tPerson P on P.iPersonId = @UserId
        left join tPerson CURR on CURR.iPersonId = @PersonId 
    where RP.iRolePersonId  in @rolePersonIds
        and R.RoleBehaviorId <> @registeredUsers
	
    delete rp
    from tRolePerson rp
        inner join tRole r on r.iRoleId = rp.liRolePersonRoleId
    where iRolePersonId in @rolePersonIds
        and r.RoleBehaviorId != @registeredUsers";
                scope.Connection.Execute(q, new { rolePersonIds = splittedRolePersonIds, userId = userId, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
                // The removed person may have been the source of inherited rows in parent groups,
                // and RolePersonIncluded_Reduce clears those.
                RolePersonIncluded_Reduce();
            }
        }

        /// <summary>
        /// ids are tRolePerson row ids. Roles with the RegisteredUsers behavior are excluded
        /// throughout.
        /// </summary>
        public static void RemoveUsersFromGroup(string ids)
        {
            List<int> splittedRolePersonIds = ids.ToIntList();
            if (splittedRolePersonIds.Count() == 0)
                return;
            using (var scope = ConnectionScope.Get())
            {
                string query = @"               
    select P.sPerson, isnull(P.sPersonLogin, P.SamAccountName) as sPersonLogin, R.sRole
    from tRolePerson RP 
        inner join tRole R on R.iRoleId = RP.liRolePersonRoleId
		left join tPerson P on P.iPersonId = RP.liRolePersonPersonId
    where RP.iRolePersonId in @rolePersonIds
        and R.RoleBehaviorId <> @registeredUsers;";
                foreach (dynamic removedUser in scope.Connection.Query(query, new { rolePersonIds = splittedRolePersonIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction))
                {
                    Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                    auditEntry.Add("Group/person", removedUser.sPerson + " (" + removedUser.sPersonLogin + ")");
                    auditEntry.Add("Group name", removedUser.sRole);
                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeletedGroup, auditEntry);
                }

                // Each log entry names the person of each removed row. Unlike
                // RemoveUserMembershipFrom, no RolePersonIncluded_Reduce call follows the delete.
                string q = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 1, P.sPerson, 2, R.sRole, CURR.sPerson
    from tRolePerson RP 
        inner join tRole R on R.iRoleId = RP.liRolePersonRoleId
		left join tPerson P on P.iPersonId = RP.liRolePersonPersonId
		left join tPerson CURR on CURR.iPersonId = @PersonId 
    where RP.iRolePersonId in @rolePersonIds
        and R.RoleBehaviorId <> @registeredUsers;

    delete rp
    from tRolePerson rp
        inner join tRole r on r.iRoleId = rp.liRolePersonRoleId
    where iRolePersonId in @rolePersonIds
        and r.RoleBehaviorId <> @registeredUsers";
                scope.Connection.Execute(q, new { rolePersonIds = splittedRolePersonIds, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
            }
        }

        /// <summary>
        /// ids are tRoleRole row ids. The audit, log and delete filters match those in
        /// RemoveGroupMembershipFrom, and no RolePersonIncluded_Reduce call follows.
        /// </summary>
        public static void RemoveRolesFromGroup(string ids)
        {
            List<int> splittedRoleRoleIds = ids.ToIntList();
            if (splittedRoleRoleIds.Count() == 0)
                return;

            using (var scope = ConnectionScope.Get())
            {
                string query = @"               
       select MEM.sRole AS removed, R.sRole 
    from tRoleRole RR 
        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId 
    where RR.iRoleRoleId in @roleRoleIds
        and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
        and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers);";
                foreach (dynamic removedRole in scope.Connection.Query(query, new { roleRoleIds = splittedRoleRoleIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction))
                {
                    Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                    auditEntry.Add("Group/person", removedRole.removed);
                    auditEntry.Add("Group name", removedRole.sRole);
                    AuditLog.LogAuditRecord(AuditLog.MessageType.DeletedGroup, auditEntry);
                }

                string q = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 2, MEM.sRole, 2, R.sRole, CURR.sPerson 
    from tRoleRole RR 
        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId 
        left join tPerson CURR on CURR.iPersonId = @PersonId
    where RR.iRoleRoleId in @roleRoleIds
        and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
        and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers)

delete rr
from tRoleRole rr
    left join tRole R on R.iRoleId = rr.liRoleRoleRoleId 
    left join tRole MEM on MEM.iRoleId = rr.liRoleRoleMemberRoleId 
where rr.iRoleRoleId in @roleRoleIds
    and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
    and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers)";
                scope.Connection.Execute(q, new { roleRoleIds = splittedRoleRoleIds, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
            }
        }

        /// <summary>
        /// roleId is the group that receives members. personIds and roleIds are comma-separated,
        /// and a null or empty string skips that part. Each element is passed to SQL as a string
        /// parameter.
        /// </summary>
        public static void AddMembersToGroup(int roleId, string roleIds, string personIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (!String.IsNullOrEmpty(personIds))
                {
                    foreach (string added in personIds.Split(','))
                    {
                        // Returns a row only when the role exists, its RoleBehaviorId is not
                        // RegisteredUsers, and the person has no direct row in it
                        // (liRolePersonIncludedRoleId IS NULL). So an audit record is written only
                        // for a real new direct membership.
                        string query = @"               
  select P.sPerson, isnull(P.sPersonLogin, P.SamAccountName) as sPersonLogin, R.sRole 
    from tRole R 
        left join tPerson P on P.iPersonId = @AddedPersonId
    where R.iRoleId = @RoleId
        and R.RoleBehaviorId != @registeredUsers
        and not exists(select * from tRolePerson where liRolePersonRoleId=@RoleId and liRolePersonPersonId=@AddedPersonId and liRolePersonIncludedRoleId IS NULL)";
                        // Dapper buffers the result by default, so Count() and First() that follow
                        // work on the rows already read.
                        var added_personId = scope.Connection.Query(query, new { roleId = roleId, addedPersonId = added, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);

                        if (added_personId.Count() != 0)
                        {
                            Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                            auditEntry.Add("Group/person", added_personId.First().sPerson + " (" + added_personId.First().sPersonLogin + ")");
                            auditEntry.Add("Group name", added_personId.First().sRole);
                            AuditLog.LogAuditRecord(AuditLog.MessageType.AddedGroupMembership, auditEntry);
                        }

                        // The log insert comes before the tRolePerson insert in the batch, so its
                        // not-exists test still sees the state before the insert. The tRolePerson
                        // insert checks only that the person exists and has no direct row in the
                        // role. It does not check the role's behavior.
                        string membSql = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 1, P.sPerson, 1, R.sRole, CURR.sPerson 
    from tRole R 
        left join tPerson P on P.iPersonId = @AddedPersonId
        left join tPerson CURR on CURR.iPersonId =  @PersonId
    where R.iRoleId = @RoleId
        and R.RoleBehaviorId != @registeredUsers
        and not exists(select * from tRolePerson where liRolePersonRoleId=@RoleId and liRolePersonPersonId=@AddedPersonId and liRolePersonIncludedRoleId IS NULL)

insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) 
    select @RoleId, iPersonId 
    from tPerson 
    where iPersonId=@AddedPersonId 
        and not exists(select * from tRolePerson where liRolePersonRoleId=@RoleId and liRolePersonPersonId=@AddedPersonId and liRolePersonIncludedRoleId IS NULL)
";
                        scope.Connection.Query(membSql, new { roleId = roleId, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, addedPersonId = added, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
                    }
                }

                if (!String.IsNullOrEmpty(roleIds))
                {
                    foreach (string added in roleIds.Split(','))
                    {
                        // For member roles, the new link goes from roleId (the parent) to the
                        // added role. A role is never linked to itself, and an existing link is
                        // not added twice.
                        string query = @"               
  select RR.sRole AS Added, R.sRole 
    from tRole R 
        left join tRole RR on RR.iRoleId = @AddedRoleId 
    where R.iRoleId = @RoleId
        and R.iRoleId <> @AddedRoleId
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@RoleId and liRoleRoleMemberRoleId=@AddedRoleId)";
                        var added_roleId = scope.Connection.Query(query, new { roleId = roleId, addedRoleId = added, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);

                        if (added_roleId.Count() != 0)
                        {
                            Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                            auditEntry.Add("Group/person", added_roleId.First().Added);
                            auditEntry.Add("Group name", added_roleId.First().sRole);
                            AuditLog.LogAuditRecord(AuditLog.MessageType.AddedGroupMembership, auditEntry);
                        }

                        // Same order as the person branch: the log row is written while the
                        // not-exists test still holds, and then the link is inserted under the
                        // same conditions.
                        string membSql = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 2, RR.sRole, 1, R.sRole, CURR.sPerson 
    from tRole R 
        left join tRole RR on RR.iRoleId = @AddedRoleId 
        left join tPerson CURR on CURR.iPersonId = @PersonId
    where R.iRoleId = @RoleId
        and R.iRoleId <> @AddedRoleId
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@RoleId and liRoleRoleMemberRoleId=@AddedRoleId)

insert into tRoleRole (liRoleRoleRoleId, liRoleRoleMemberRoleId) 
    select iRoleId, @AddedRoleId  
    from tRole 
    where iRoleId=@RoleId 
        and iRoleId<>@AddedRoleId 
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@RoleId and liRoleRoleMemberRoleId=@AddedRoleId )
";
                        scope.Connection.Query(membSql, new { roleId = roleId, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, addedRoleId = added }, scope.Transaction);
                    }
                }
                // Runs once, after all persons and roles are added, so new links pass their
                // members on to parent groups.
                RolePersonIncluded_Grow();
            }
        }

        /// <summary>
        /// The opposite direction to AddMembersToGroup: roleId becomes a member of each role listed
        /// in roleIds. roleIds must not be null, because Split is called on it without a check.
        /// </summary>
        public static void AddGroupMembership(int roleId, string roleIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                foreach (string added in roleIds.Split(','))
                {
                    // The target group must not be bRoleEveryone, must not be roleId itself, must
                    // not have the RegisteredUsers behavior, and must not already contain roleId.
                    // An audit record is written only when all of these hold.
                    string query = @"               
  select RR.sRole AS added, R.sRole 
    from tRole R 
        left join tRole RR on RR.iRoleId =@RoleId 
    where R.iRoleId=@AddedRoleId 
        and R.bRoleEveryone=0 
        and R.iRoleId<>@RoleId 
        and R.RoleBehaviorId <> @registeredUsers
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@AddedRoleId and liRoleRoleMemberRoleId=@RoleId)";
                    var added_addedRoleId = scope.Connection.Query(query, new { roleId = roleId, addedRoleId = added, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);

                    if (added_addedRoleId.Count() != 0)
                    {
                        Dictionary<string, string> auditEntry = new Dictionary<string, string>();
                        auditEntry.Add("Group/person", added_addedRoleId.First().added);
                        auditEntry.Add("Group name", added_addedRoleId.First().sRole);
                        AuditLog.LogAuditRecord(AuditLog.MessageType.AddedGroupMembership, auditEntry);
                    }

                    // The log and the link insert repeat the audit query's conditions, so an entry
                    // is logged only for a link that is actually created.
                    string q = @"
insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy) 
    select GETUTCDATE(), 2, RR.sRole, 1, R.sRole, CURR.sPerson 
    from tRole R 
        left join tRole RR on RR.iRoleId =@RoleId 
        left join tPerson CURR on CURR.iPersonId = @PersonId 
    where R.iRoleId=@AddedRoleId 
        and R.bRoleEveryone=0 
        and R.iRoleId<>@RoleId 
        and R.RoleBehaviorId <> @registeredUsers
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@AddedRoleId and liRoleRoleMemberRoleId=@RoleId)

insert into tRoleRole (liRoleRoleRoleId, liRoleRoleMemberRoleId)
    select iRoleId, @RoleId
    from tRole 
    where iRoleId=@AddedRoleId
        and bRoleEveryone=0 
        and iRoleId<>@RoleId 
        and RoleBehaviorId <> @registeredUsers
        and not exists(select * from tRoleRole where liRoleRoleRoleId=@AddedRoleId and liRoleRoleMemberRoleId=@RoleId)";
                    scope.Connection.Query(q, new { roleId = roleId, personId = ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId, addedRoleId = added, registeredUsers= RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction);
                }
            }
            // Called after the scope is disposed, and it opens its own scope.
            RolePersonIncluded_Grow();
        }

        public static IEnumerable<dynamic> GetSuggestedGroups(string pattern = "", bool checkRightsForGroups = false)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A null pattern becomes empty, so like '%%' matches every role with a non-null
                // sRole. The Latin1_General_CI_AI collation makes matching ignore case and
                // accents.
                if (pattern == null) pattern = "";
                string query = "";
                if (checkRightsForGroups && !ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin())
                {
                    // For a non-admin with checkRightsForGroups set, the recursive CTE pairs each
                    // role with itself (lvl 0) and with every role reachable through member links.
                    // Roles reachable from the role whose RoleBehaviorId is the formatted value 3
                    // are then left out. The lvl < 99 cap keeps recursion under the 100 allowed by
                    // maxrecursion, even when links form cycles. The inner select must return at
                    // most one row. If it returns none, nothing is excluded.
                    query = string.Format(@"
                    ;with RoleMembers as
                    (
                    select iRoleId as RoleId, iRoleId as MemberRoleId, 0 as lvl from tRole
                    union all
                    select RM.RoleId, RR.liRoleRoleMemberRoleId, RM.lvl + 1
                    from RoleMembers RM
                    inner join tRoleRole RR ON RM.MemberRoleId = RR.liRoleRoleRoleId
                    where RM.lvl < 99
                    )

                    select r.iRoleId Id,
	                    r.sRole DisplayLine1,
	                    NULL as PersonEmail,
	                    NULL as PersonEmail2,
	                    NULL as DisplayLine2,
                        r.sDesc as Description,
	                    0 as Person From tRole r
	                    where r.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
		                    and r.iRoleId not in (select MemberRoleId from RoleMembers where 
                                RoleMembers.RoleId = (SELECT iRoleId FROM tRole WHERE RoleBehaviorId = {0}))
                    order by DisplayLine1 asc
                    option (maxrecursion 100)", 3);
                }
                else
                {
                    // Admins, and callers that do not request the rights check, get every role
                    // whose name matches the pattern.
                    query = @"               
                    select r.iRoleId Id,
	                    r.sRole DisplayLine1,
	                    NULL as PersonEmail,
	                    NULL as PersonEmail2,
	                    NULL as DisplayLine2,
                        r.sDesc as Description,
	                    0 as Person From tRole r
	                    where r.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
                    order by DisplayLine1 asc";
                }

                return scope.Connection.Query
                (
                    query,
                    new { pattern = pattern }, scope.Transaction
                );
            }
        }
        /// <summary>
        /// Lists the roles that have SolverGroup rights in the given section. Unless isTemplate is
        /// set, only rights whose RequesterRoleId is a role the requester belongs to, directly or
        /// inherited, are kept. requesterId is still passed when isTemplate is true, but the query
        /// does not use it then.
        /// </summary>
        public static IEnumerable<dynamic> GetSolverGroups(int sectionId, int requesterId, bool isTemplate = false, string pattern = "")
        {
            string requesterSql = "";
            if (!isTemplate)
            {
                requesterSql += "and hsr.RequesterRoleId in (select distinct liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @requesterId) ";
            }

            using (var scope = ConnectionScope.Get())
            {
                if (pattern == null) pattern = "";
                // requesterSql is inserted at {0}. distinct collapses a role that has several
                // matching rights rows into one entry.
                string query = string.Format(@"               
select distinct r.iRoleId Id,
	r.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
    r.sDesc as Description,
	0 as Person 
from tRole r
join tHdSectionRights hsr on hsr.liHdSectionRightsRoleId = r.iRoleId
where hsr.liHdSectionRightsHdSectionId = @sectionId and SolverGroup = 1 {0} and r.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
order by DisplayLine1 asc", requesterSql);

                return scope.Connection.Query
                (
                    query,
                    new { pattern = pattern, sectionId = sectionId, requesterId = requesterId }, scope.Transaction
                );
            }
        }

        /// <summary>
        /// Collects the solver roles from every section whose TicketTypeId equals processId.
        /// distinct keeps one entry per role when several sections grant it.
        /// </summary>
        public static IEnumerable<dynamic> GetSolverGroupsForProcess(int processId, string pattern = "")
        {
            using (var scope = ConnectionScope.Get())
            {
                pattern = pattern ?? string.Empty;
                string query = @"               
select distinct r.iRoleId Id,
	r.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
    r.sDesc as Description,
	0 as Person 
from tHdSection s
join tHdSectionRights hsr on hsr.liHdSectionRightsHdSectionId = s.iHdSectionId and hsr.SolverGroup = 1
join tRole r on r.iRoleId = hsr.liHdSectionRightsRoleId and r.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
where s.TicketTypeId = @processId
order by DisplayLine1 asc";
                return scope.Connection.Query(
                    query,
                    new { processId = processId, pattern = pattern }, scope.Transaction
                );
            }
        }

        /// <summary>
        /// ticketIds is a comma-separated list of integers. The method returns only the solver
        /// roles that are valid for every listed ticket.
        /// </summary>
        public static IEnumerable<dynamic> GetSolverGroupsForTickets(string ticketIds, string pattern = "")
        {
            using (var scope = ConnectionScope.Get())
            {
                if (pattern == null) pattern = "";

                // The ids are loaded into the temporary table #temp1 so the query can join on them
                // and count them.
                scope.Connection.Execute("create table #temp1 (liHdTicketId int)", null, scope.Transaction);
                string insertSql = "insert into #temp1 (liHdTicketId) values ";
                foreach (var ticketId in ticketIds.Split(','))
                {
                    // int.Parse throws a FormatException for any element that is not an integer,
                    // for example the empty element in "1,,2", before the insert runs.
                    insertSql += $"({int.Parse(ticketId)}),";
                }
                // Drops the trailing comma. For "1,2" the statement becomes "insert into #temp1
                // (liHdTicketId) values (1),(2)".
                insertSql = insertSql.Remove(insertSql.Length - 1);
                scope.Connection.Execute(insertSql, null, scope.Transaction);

                // The inner query yields one row per role and ticket, where the role is a solver
                // for the ticket's section and the right's RequesterRoleId is a role of the
                // ticket's user. The having clause keeps roles whose ticket count equals the row
                // count of #temp1. With tickets 1, 2 and 3, a role valid for only 1 and 3 counts
                // 2, not 3, and is dropped.
                string query = $@"               
select tr.iRoleId Id,
	tr.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
    tr.sDesc as Description,
	0 as Person  
from (
    select iRoleId, sRole, sDesc, COUNT(*) cnt
	from (
        select r.iRoleId, r.sRole, sDesc, t.iHdTicketId 
        from tRole r
        join tHdSectionRights hsr on hsr.liHdSectionRightsRoleId = r.iRoleId
        join tHdTicket t on t.liHdTicketHdSectionId = hsr.liHdSectionRightsHdSectionId
        join #temp1 tmp on tmp.liHdTicketId = t.iHdTicketId
        where SolverGroup = 1 and hsr.RequesterRoleId in (select distinct liRolePersonRoleId from tRolePerson where liRolePersonPersonId = liHdTicketUserPersonId) 
        group by r.iRoleId, r.sRole, r.sDesc, t.iHdTicketId
    ) as tab
    group by iRoleId, sRole, sDesc
    having count(*) = (select count(*) from #temp1)
) as tr 
where tr.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
order by tr.sRole";
                return scope.Connection.Query(
                    query,
                    new { pattern = pattern }, scope.Transaction
                );
            }
        }

        /// <summary>
        /// Works like GetSolverGroupsForTickets, but only rights in sectionId are considered,
        /// whatever section each ticket is in. The query starts from each ticket's user and that
        /// user's roles.
        /// </summary>
        public static IEnumerable<dynamic> GetSolverGroupsTicketsForSection(string ticketIds, int sectionId, string pattern = "")
        {
            using (var scope = ConnectionScope.Get())
            {
                if (pattern == null) pattern = "";

                scope.Connection.Execute("create table #temp1 (liHdTicketId int)", null, scope.Transaction);
                string insertSql = "insert into #temp1 (liHdTicketId) values ";
                foreach (var ticketId in ticketIds.Split(','))
                {
                    insertSql += $"({int.Parse(ticketId)}),";
                }
                insertSql = insertSql.Remove(insertSql.Length - 1);
                scope.Connection.Execute(insertSql, null, scope.Transaction);

                string query = $@"               
select tr.iRoleId Id,
	tr.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
    tr.sDesc as Description,
	0 as Person  
from (
	select iRoleId, sRole, sDesc, COUNT(*) cnt
	from (
		select r.iRoleId, r.sRole, sDesc, t.iHdTicketId 
		from tHdTicket t
		join tRolePerson rp on rp.liRolePersonPersonId = t.liHdTicketUserPersonId
		join tHdSectionRights hsr on hsr.RequesterRoleId = rp.liRolePersonRoleId
		join tRole r on r.iRoleId = hsr.liHdSectionRightsRoleId
		where t.iHdTicketId in (select liHdTicketId from #temp1) and hsr.SolverGroup = 1 and hsr.liHdSectionRightsHdSectionId = @sectionId  
		group by r.iRoleId, r.sRole, sDesc, t.iHdTicketId
	) as tab
	group by iRoleId, sRole, sDesc
	having count(*) = (select count(*) from #temp1)
) as tr 
where tr.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
order by tr.sRole";
                return scope.Connection.Query(
                    query,
                    new { pattern = pattern, sectionId = sectionId }, scope.Transaction
                );
            }
        }

        /// <summary>
        /// Returns the tRoleRole ids from ids that the current person may remove, joined with
        /// commas, or an empty string when ids yields none.
        /// </summary>
        public static string CheckGroupsBeforeRemoving(string ids)
        {
            List<int> originalRoleRoleIds = ids.ToIntList();
            List<int> roleRoleIdsToReturn = new List<int>();
            if (!originalRoleRoleIds.Any())
                return "";

            // For an admin, ids is returned as the caller passed it, without being parsed again or
            // filtered.
            if (ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin())  //all roleRoleIds belong to this person
                return ids;

            using (var scope = ConnectionScope.Get())
            {
                string query = @"               
                    select R.iRoleId AS removedRoleId, RR.iRoleRoleId
                    from tRoleRole RR 
                        left join tRole R on R.iRoleId = RR.liRoleRoleRoleId 
                        left join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId 
                    where RR.iRoleRoleId in @originalRoleRoleIds
                        and not (R.bRoleEveryone = 1 and MEM.RoleBehaviorId = @registeredUsers) 
                        and not (MEM.bRoleEveryone = 1 and R.RoleBehaviorId = @registeredUsers)";//remove check for structure that must stay
                // Only links that pass the everyone/RegisteredUsers filter are checked. Each is
                // kept when CanManipulateWithGroups allows the parent role. For example, with
                // "4,7,9", where 7 is protected and the parent role of 9 is refused, the result is
                // "4".
                foreach (dynamic g in scope.Connection.Query(query, new { originalRoleRoleIds = originalRoleRoleIds, registeredUsers = RoleBehavior.RoleBehaviorId.RegisteredUsers }, scope.Transaction))
                {
                    if (ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPerson.CanManipulateWithGroups(g.removedRoleId))
                        roleRoleIdsToReturn.Add(g.iRoleRoleId);
                }
                return String.Join(",", roleRoleIdsToReturn);
            }
        }
    }
}
