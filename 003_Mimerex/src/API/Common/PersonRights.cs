using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// What a person may do, read from the roles (groups) he belongs to and from the rights of the
    /// service desk sections.
    /// A person belongs to a role when tRolePerson links him to it (directly or through an
    /// included group) or when the role is marked bRoleEveryone. He holds a global role when he
    /// belongs to the system role of that behaviour (tRole.RoleBehaviorId). A row of
    /// tHdSectionRights gives its member (a person, or the members of a role) the flagged rights in
    /// its section; the members of its RequesterRoleId are requesters of that section.
    /// </summary>
    public static class PersonRights
    {
        [Flags]
        public enum SectionRoles
        {
            TicketsRequester = 1,
            SectionSolver = 2,
            /// <summary>bHdSectionRightsOperator</summary>
            SectionMainSolver = 4,
            SectionManager = 8,
            SectionExceptionalSolver = 16,
            /// <summary>The manager of a section's solver team is its section manager.</summary>
            rsrSectionSolverTeamManager = SectionManager,
        }

        private static readonly RoleBehavior.BehaviorId[] AssetManagementRoles =
        {
            RoleBehavior.BehaviorId.FullAssetManagementAccess,
            RoleBehavior.BehaviorId.AMAdministrator,
            RoleBehavior.BehaviorId.AMOperator,
            RoleBehavior.BehaviorId.AMViewTool,
            RoleBehavior.BehaviorId.AM_AddItem,
            RoleBehavior.BehaviorId.AM_Asset,
            RoleBehavior.BehaviorId.AM_IO_Add,
            RoleBehavior.BehaviorId.AM_ItemOfItemGroup,
            RoleBehavior.BehaviorId.AM_Lic,
            RoleBehavior.BehaviorId.AssetManagementAccessSelfAddition,
            RoleBehavior.BehaviorId.AssetRelationsManager,
            RoleBehavior.BehaviorId.AssetRelationsReader,
            RoleBehavior.BehaviorId.SoftwareLicensesManager,
            RoleBehavior.BehaviorId.ApplicationProfilesManager,
            RoleBehavior.BehaviorId.INVENTORY_AUDIT_MANAGING,
            RoleBehavior.BehaviorId.INVENTORY_AUDIT_READ,
            RoleBehavior.BehaviorId.INVENTORY_SPECIFIC_PLACE_ASSIGNED,
            RoleBehavior.BehaviorId.SETTINGS_EDIT_ASSET,
            RoleBehavior.BehaviorId.SW_MODIFY_LICENSE,
        };

        /// <summary>The roles the person belongs to (the @personId parameter).</summary>
        private const string PersonRolesSql = @"
SELECT r.iRoleId FROM tRole r
WHERE r.bRoleEveryone = 1
   OR EXISTS (SELECT 1 FROM tRolePerson rp WHERE rp.liRolePersonRoleId = r.iRoleId AND rp.liRolePersonPersonId = @personId)";

        public static bool IsAdmin(int personId)
        {
            return HaveGlobalRole(personId, RoleBehavior.BehaviorId.Administrator, false);
        }

        /// <summary>
        /// True when the person belongs to the system role of the behaviour; with
        /// administratorHasRole an administrator holds every global role.
        /// </summary>
        public static bool HaveGlobalRole(int personId, RoleBehavior.BehaviorId behaviorId, bool administratorHasRole = true)
        {
            return HaveAnyGlobalRole(personId, new[] { behaviorId }, administratorHasRole);
        }

        /// <summary>
        /// True when the person holds any of the asset management roles.
        /// </summary>
        public static bool HaveAnyAssetManagementRole(int personId, bool administratorHasRole = true)
        {
            return HaveAnyGlobalRole(personId, AssetManagementRoles, administratorHasRole);
        }

        private static bool HaveAnyGlobalRole(int personId, RoleBehavior.BehaviorId[] behaviorIds, bool administratorHasRole)
        {
            var behaviors = behaviorIds.Select(b => (int)b).ToList();
            if (administratorHasRole)
            {
                behaviors.Add((int)RoleBehavior.BehaviorId.Administrator);
            }
            using (var scope = MimerexContext.GetConnectionScope())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM tRole r
    WHERE r.RoleBehaviorId IN @behaviors AND r.iRoleId IN (" + PersonRolesSql + @")
) THEN 1 ELSE 0 END", new { personId, behaviors }, scope.Transaction) == 1;
            }
        }

        /// <summary>
        /// True when the person has any of the given roles in at least one section that is not
        /// removed.
        /// </summary>
        public static bool IsAnySectionRoleMember(int personId, SectionRoles roles)
        {
            return HasSectionRole(personId, roles, null);
        }

        /// <summary>
        /// True when the person solves tickets in at least one section: as solver, main solver or
        /// exceptional solver.
        /// </summary>
        public static bool IsAnySectionSolverTeamMember(int personId)
        {
            return HasSectionRole(personId, SectionRoles.SectionSolver | SectionRoles.SectionMainSolver | SectionRoles.SectionExceptionalSolver, null);
        }

        /// <summary>
        /// An administrator reads every ticket; anyone else reads the tickets he requested, was
        /// requested for or solves (himself or through the ticket's solver group), and every ticket
        /// of a section where he is solver, main solver, exceptional solver, manager or reader.
        /// </summary>
        public static bool CanReadTicket(int personId, int ticketId)
        {
            if (IsAdmin(personId))
            {
                return true;
            }
            using (var scope = MimerexContext.GetConnectionScope())
            {
                var ticket = scope.Connection.QueryFirstOrDefault<TicketPeople>(@"
SELECT liHdTicketHdSectionId AS SectionId, liHdTicketUserPersonId AS RequesterId, RequestedForPersonId AS RequestedForId,
       liHdTicketSolverPersonId AS SolverId, SolverGroupRoleId AS SolverGroupId
FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);
                if (ticket == null)
                {
                    return false;
                }
                if (ticket.RequesterId == personId || ticket.RequestedForId == personId || ticket.SolverId == personId)
                {
                    return true;
                }
                if (ticket.SolverGroupId.HasValue && scope.Connection.ExecuteScalar<int>(@"
SELECT CASE WHEN @roleId IN (" + PersonRolesSql + ") THEN 1 ELSE 0 END",
                    new { personId, roleId = ticket.SolverGroupId.Value }, scope.Transaction) == 1)
                {
                    return true;
                }
                return HasSectionRole(personId, SectionRoles.SectionSolver | SectionRoles.SectionMainSolver | SectionRoles.SectionExceptionalSolver | SectionRoles.SectionManager, ticket.SectionId, includeReaders: true);
            }
        }

        private class TicketPeople
        {
            public int SectionId { get; set; }
            public int? RequesterId { get; set; }
            public int? RequestedForId { get; set; }
            public int? SolverId { get; set; }
            public int? SolverGroupId { get; set; }
        }

        private static bool HasSectionRole(int personId, SectionRoles roles, int? sectionId, bool includeReaders = false)
        {
            // Each flag adds a condition on a fixed column; nothing of the caller goes into the text.
            var memberRights = new List<string>();
            if (roles.HasFlag(SectionRoles.SectionSolver)) memberRights.Add("sr.bHdSectionRightsSolver = 1");
            if (roles.HasFlag(SectionRoles.SectionMainSolver)) memberRights.Add("sr.bHdSectionRightsOperator = 1");
            if (roles.HasFlag(SectionRoles.SectionManager)) memberRights.Add("sr.bHdSectionRightsManager = 1");
            if (roles.HasFlag(SectionRoles.SectionExceptionalSolver)) memberRights.Add("sr.ExceptionalSolver = 1");
            if (includeReaders) memberRights.Add("sr.Reader = 1");

            var conditions = new List<string>();
            if (memberRights.Count > 0)
            {
                conditions.Add("((" + string.Join(" OR ", memberRights) + @")
      AND (sr.liHdSectionRightsPersonId = @personId OR sr.liHdSectionRightsRoleId IN (" + PersonRolesSql + ")))");
            }
            if (roles.HasFlag(SectionRoles.TicketsRequester))
            {
                conditions.Add("sr.RequesterRoleId IN (" + PersonRolesSql + ")");
            }
            if (conditions.Count == 0)
            {
                return false;
            }

            using (var scope = MimerexContext.GetConnectionScope())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM tHdSectionRights sr
    JOIN tHdSection s ON s.iHdSectionId = sr.liHdSectionRightsHdSectionId AND s.dHdSectionRemoved IS NULL
    WHERE " + (sectionId.HasValue ? "sr.liHdSectionRightsHdSectionId = @sectionId AND " : "") + "(" + string.Join(" OR ", conditions) + @")
) THEN 1 ELSE 0 END", new { personId, sectionId }, scope.Transaction) == 1;
            }
        }
    }
}
