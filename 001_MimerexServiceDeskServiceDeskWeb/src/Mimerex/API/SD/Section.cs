using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.SD.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using tHdSection = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection;
using tHdSectionRights = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSectionRights;
using tSlaRights = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tSlaRights;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Sections (services): lookups used by ticket operations, the section tree (create, move,
    /// copy), the team's rights (tHdSectionRights) and the requesters' SLA rights (tSlaRights).
    /// A section that inherits (tHdSection.InheritRights) has copies of the rights and SLA rights
    /// of the section it inherits from: the section a shortcut points to (TargetHdSectionId), else
    /// its parent. Every change of a section's rights is passed on to the sections that inherit
    /// from it.
    /// </summary>
    public static class Section
    {
        private class TreeRow
        {
            public int iHdSectionId { get; set; }
            public int? liHdSectionParentHdSectionId { get; set; }
            public int? TargetHdSectionId { get; set; }
            public bool InheritRights { get; set; }
        }

        /// <summary>
        /// The id of the section's solver when the section has exactly one, else 0.
        /// </summary>
        public static int GetOnlySolverId(int ticketId, int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var solvers = scope.Connection.Query<int>(
                    "SELECT DISTINCT PersonId FROM HdSectionSolver WHERE HdSectionId = @sectionId",
                    new { sectionId }, scope.Transaction).ToList();
                return solvers.Count == 1 ? solvers[0] : 0;
            }
        }

        /// <summary>
        /// The state a new ticket moves to once it has a solver: the first state (by order)
        /// that the process allows after the given one and that is neither new, resolved nor
        /// closed; null when the process has none.
        /// </summary>
        internal static int? GetFirstStateAfterAssign(ScopeInfo scope, int stateId)
        {
            return scope.Connection.QueryFirstOrDefault<int?>(@"
SELECT TOP 1 TS.id FROM TicketStateRelation R
    JOIN TicketState TS ON TS.id = R.EndTicketStateId
WHERE R.BeginTicketStateId = @stateId AND TS.Removed IS NULL AND TS.TicketStateBehaviorId NOT IN (@isNew, @resolved, @closed)
ORDER BY TS.[Order], TS.id",
                new { stateId, isNew = Ticket.NewStateBehavior, resolved = Ticket.ResolvedStateBehavior, closed = Ticket.ClosedStateBehavior },
                scope.Transaction);
        }

        #region tree

        private static TreeRow Row(ScopeInfo scope, int sectionId)
        {
            return scope.Connection.QueryFirstOrDefault<TreeRow>(
                "SELECT iHdSectionId, liHdSectionParentHdSectionId, TargetHdSectionId, InheritRights FROM tHdSection WHERE iHdSectionId = @sectionId",
                new { sectionId }, scope.Transaction);
        }

        /// <summary>The section and all its subsections (not removed ones only, unless withRemoved).</summary>
        private static List<int> Subtree(ScopeInfo scope, int sectionId, bool withRemoved = false)
        {
            var result = new List<int> { sectionId };
            for (int i = 0; i < result.Count; i++)
                result.AddRange(scope.Connection.Query<int>(
                    "SELECT iHdSectionId FROM tHdSection WHERE liHdSectionParentHdSectionId = @parentId AND (@withRemoved = 1 OR dHdSectionRemoved IS NULL)",
                    new { parentId = result[i], withRemoved = withRemoved ? 1 : 0 }, scope.Transaction).Where(id => !result.Contains(id)));
            return result;
        }

        /// <summary>
        /// Creates a section (a new tHdSection row) and returns its id; a section under a parent
        /// starts by inheriting the parent's rights.
        /// </summary>
        public static int Create(tHdSection section)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (string.IsNullOrWhiteSpace(section.sHdSection))
                    throw new ValidationException("sHdSection", Localization.FillInThisField);
                section.iHdSectionId = 0;
                int id = (int)scope.Connection.Insert(section, scope.Transaction);
                section.iHdSectionId = id;
                if (section.liHdSectionParentHdSectionId != null || section.TargetHdSectionId != null)
                    EnableInheritance(id, false);
                return id;
            }
        }

        /// <summary>
        /// Puts the section (with its subtree) under another parent, or at the top without one.
        /// A section can't go into its own subtree. Inheriting sections of the subtree take the
        /// rights of their new source.
        /// </summary>
        public static void Move(int sectionId, int? parentId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (parentId != null && Subtree(scope, sectionId, true).Contains(parentId.Value))
                    throw new ValidationException("liHdSectionParentHdSectionId", Localization.InvalidValue);
                scope.Connection.Execute("UPDATE tHdSection SET liHdSectionParentHdSectionId = @parentId WHERE iHdSectionId = @sectionId",
                    new { sectionId, parentId }, scope.Transaction);
                RecalculateInheritance(sectionId, true);
            }
        }

        /// <summary>
        /// Copies the section (and, with copyWithSubtree, its subsections that are not removed)
        /// under the target parent (at the top without one), with its rights and SLA rights;
        /// returns the new section's id. The copies' own subsections are not copied again.
        /// </summary>
        public static int Copy(int copiedSectionId, int? targetParentId, bool copyWithSubtree, int personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var copies = new Dictionary<int, int>();
                return CopyOne(scope, copiedSectionId, targetParentId, copyWithSubtree, copies);
            }
        }

        private static int CopyOne(ScopeInfo scope, int sectionId, int? parentId, bool withSubtree, Dictionary<int, int> copies)
        {
            var section = scope.Connection.Get<tHdSection>(sectionId, scope.Transaction);
            if (section == null)
                throw new ValidationException("iHdSectionId", Localization.RecordDoesNotExist);
            bool inherits = Row(scope, sectionId).InheritRights;
            section.iHdSectionId = 0;
            section.liHdSectionParentHdSectionId = parentId;
            int newId = (int)scope.Connection.Insert(section, scope.Transaction);
            copies[sectionId] = newId;

            CopyRights(scope, sectionId, newId);
            CopySlaRights(scope, sectionId, newId);
            scope.Connection.Execute("UPDATE tHdSection SET InheritRights = @inherits WHERE iHdSectionId = @newId",
                new { newId, inherits = inherits ? 1 : 0 }, scope.Transaction);
            if (inherits)
                Recalculate(scope, newId, false, new HashSet<int>());

            if (withSubtree)
                foreach (int childId in scope.Connection.Query<int>(
                    "SELECT iHdSectionId FROM tHdSection WHERE liHdSectionParentHdSectionId = @sectionId AND dHdSectionRemoved IS NULL ORDER BY iHdSectionId",
                    new { sectionId }, scope.Transaction).ToList())
                {
                    if (!copies.ContainsValue(childId))
                        CopyOne(scope, childId, newId, true, copies);
                }
            return newId;
        }

        /// <summary>
        /// Counts the persons that are in a team of a section (solver, operator or manager;
        /// directly or through a group) and the other persons that may ask a section for help (SLA
        /// rights), as the licence check compares them; stores both counts with the time.
        /// </summary>
        public static void RecountSolversAndRequesters()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string members = @"
SELECT R.liHdSectionRightsPersonId AS PersonId FROM tHdSectionRights R
    JOIN tHdSection S ON S.iHdSectionId = R.liHdSectionRightsHdSectionId
WHERE S.dHdSectionRemoved IS NULL AND R.liHdSectionRightsPersonId IS NOT NULL
    AND (R.bHdSectionRightsSolver = 1 OR R.bHdSectionRightsOperator = 1 OR R.bHdSectionRightsManager = 1)
UNION
SELECT RP.liRolePersonPersonId FROM tHdSectionRights R
    JOIN tHdSection S ON S.iHdSectionId = R.liHdSectionRightsHdSectionId
    JOIN tRolePerson RP ON RP.liRolePersonRoleId = R.liHdSectionRightsRoleId
WHERE S.dHdSectionRemoved IS NULL AND RP.liRolePersonPersonId IS NOT NULL
    AND (R.bHdSectionRightsSolver = 1 OR R.bHdSectionRightsOperator = 1 OR R.bHdSectionRightsManager = 1)";
                const string requesters = @"
SELECT SR.liSlaRightsPersonId AS PersonId FROM tSlaRights SR
    JOIN tHdSection S ON S.iHdSectionId = SR.liHdSectionId
WHERE S.dHdSectionRemoved IS NULL AND SR.liSlaRightsPersonId IS NOT NULL
UNION
SELECT RP.liRolePersonPersonId FROM tSlaRights SR
    JOIN tHdSection S ON S.iHdSectionId = SR.liHdSectionId
    JOIN tRolePerson RP ON RP.liRolePersonRoleId = SR.liSlaRightsRoleId
WHERE S.dHdSectionRemoved IS NULL AND RP.liRolePersonPersonId IS NOT NULL";

                int solverCount = scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tPerson P
WHERE P.dPersonRemoved IS NULL AND P.iPersonId IN (" + members + ")", null, scope.Transaction);
                int userCount = scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tPerson P
WHERE P.dPersonRemoved IS NULL AND P.iPersonId IN (" + requesters + @")
    AND P.iPersonId NOT IN (" + members + ")", null, scope.Transaction);

                Mimerex.API.Common.DbProperty.ServiceDesk_SolverCount = solverCount;
                Mimerex.API.Common.DbProperty.ServiceDesk_UserCount = userCount;
                Mimerex.API.Common.DbProperty.ServiceDesk_UserCount_LastUpdate = DateTime.UtcNow;
            }
        }

        #endregion

        #region inheritance

        public static bool IsInheritanceEnabled(int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return Row(scope, sectionId)?.InheritRights ?? false;
            }
        }

        /// <summary>The section a section inherits from: its shortcut's target, else its parent.</summary>
        private static int? Source(TreeRow row)
        {
            return row.TargetHdSectionId ?? row.liHdSectionParentHdSectionId;
        }

        /// <summary>
        /// The section takes the rights and SLA rights of its source (its shortcut's target, else
        /// its parent) and keeps them in step from now on; with recalculateSubtree the sections
        /// inheriting from it follow. Refused (InheritanceException) when the section has no
        /// source or when the sources lead back to the section itself.
        /// </summary>
        public static void EnableInheritance(int sectionId, bool recalculateSubtree)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = Row(scope, sectionId);
                if (row == null || Source(row) == null)
                    throw new InheritanceException(Localization.InheritanceRecursionMultiple);

                // The chain of inheriting sources must not come back to this section.
                var seen = new HashSet<int> { sectionId };
                int? source = Source(row);
                while (source != null)
                {
                    if (!seen.Add(source.Value))
                        throw new InheritanceException(Localization.InheritanceRecursionMultiple);
                    var sourceRow = Row(scope, source.Value);
                    source = sourceRow != null && sourceRow.InheritRights ? Source(sourceRow) : null;
                }

                scope.Connection.Execute("UPDATE tHdSection SET InheritRights = 1 WHERE iHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                Recalculate(scope, sectionId, recalculateSubtree, new HashSet<int>());
            }
        }

        /// <summary>
        /// The section stops inheriting; with keepRights it keeps the rights it has now as its
        /// own, else it starts with none.
        /// </summary>
        public static void DisableInheritance(int sectionId, bool keepRights)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE tHdSection SET InheritRights = 0 WHERE iHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                if (!keepRights)
                {
                    scope.Connection.Execute("DELETE FROM tHdSectionRights WHERE liHdSectionRightsHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                    scope.Connection.Execute("DELETE FROM tSlaRights WHERE liHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                    PassOn(scope, sectionId);
                }
            }
        }

        /// <summary>
        /// An inheriting section takes its source's rights again; with recalculateSubtree the
        /// subsections (and shortcuts) that inherit from it follow, and so on down.
        /// </summary>
        public static void RecalculateInheritance(int sectionId, bool recalculateSubtree)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                Recalculate(scope, sectionId, recalculateSubtree, new HashSet<int>());
            }
        }

        private static void Recalculate(ScopeInfo scope, int sectionId, bool recalculateSubtree, HashSet<int> done)
        {
            if (!done.Add(sectionId))
                return;
            var row = Row(scope, sectionId);
            if (row == null)
                return;
            int? source = Source(row);
            if (row.InheritRights && source != null)
            {
                CopyRights(scope, source.Value, sectionId);
                CopySlaRights(scope, source.Value, sectionId);
            }
            if (recalculateSubtree || row.InheritRights)
                foreach (int heirId in Heirs(scope, sectionId))
                    Recalculate(scope, heirId, true, done);
        }

        /// <summary>The sections that inherit from the section (its inheriting subsections and shortcuts).</summary>
        private static List<int> Heirs(ScopeInfo scope, int sectionId)
        {
            return scope.Connection.Query<int>(@"
SELECT iHdSectionId FROM tHdSection
WHERE InheritRights = 1 AND iHdSectionId <> @sectionId
    AND (TargetHdSectionId = @sectionId OR (TargetHdSectionId IS NULL AND liHdSectionParentHdSectionId = @sectionId))",
                new { sectionId }, scope.Transaction).ToList();
        }

        /// <summary>After a change of the section's rights, the sections inheriting from it follow.</summary>
        private static void PassOn(ScopeInfo scope, int sectionId)
        {
            var done = new HashSet<int> { sectionId };
            foreach (int heirId in Heirs(scope, sectionId))
                Recalculate(scope, heirId, true, done);
        }

        private static void CopyRights(ScopeInfo scope, int fromSectionId, int toSectionId)
        {
            scope.Connection.Execute(@"
DELETE FROM tHdSectionRights WHERE liHdSectionRightsHdSectionId = @toSectionId;
INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, liHdSectionRightsRoleId, bHdSectionRightsSolver,
    bHdSectionRightsOperator, bHdSectionRightsManager, Reader, ExceptionalSolver, IrregularOperator, SolverGroup, RequesterRoleId)
SELECT @toSectionId, liHdSectionRightsPersonId, liHdSectionRightsRoleId, bHdSectionRightsSolver,
    bHdSectionRightsOperator, bHdSectionRightsManager, Reader, ExceptionalSolver, IrregularOperator, SolverGroup, RequesterRoleId
FROM tHdSectionRights WHERE liHdSectionRightsHdSectionId = @fromSectionId",
                new { fromSectionId, toSectionId }, scope.Transaction);
        }

        private static void CopySlaRights(ScopeInfo scope, int fromSectionId, int toSectionId)
        {
            scope.Connection.Execute(@"
DELETE FROM tSlaRights WHERE liHdSectionId = @toSectionId;
INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liSlaRightsRoleId, liHdSectionId, bSlaRightsDefault)
SELECT liSlaRightsSlaId, liSlaRightsPersonId, liSlaRightsRoleId, @toSectionId, bSlaRightsDefault
FROM tSlaRights WHERE liHdSectionId = @fromSectionId",
                new { fromSectionId, toSectionId }, scope.Transaction);
        }

        #endregion

        #region team rights

        private static tHdSectionRights CopyOf(tHdSectionRights right, int sectionId, int? personId, int? roleId)
        {
            return new tHdSectionRights
            {
                liHdSectionRightsHdSectionId = sectionId,
                liHdSectionRightsPersonId = personId,
                liHdSectionRightsRoleId = roleId,
                bHdSectionRightsSolver = right.bHdSectionRightsSolver,
                bHdSectionRightsOperator = right.bHdSectionRightsOperator,
                bHdSectionRightsManager = right.bHdSectionRightsManager,
                Reader = right.Reader,
                ExceptionalSolver = right.ExceptionalSolver,
                IrregularOperator = right.IrregularOperator,
                SolverGroup = right.SolverGroup,
                RequesterRoleId = right.RequesterRoleId
            };
        }

        /// <summary>Gives a member (the right's person or group) its roles in the right's section.</summary>
        public static int AddRight(tHdSectionRights right, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = CopyOf(right, right.liHdSectionRightsHdSectionId, right.liHdSectionRightsPersonId, right.liHdSectionRightsRoleId);
                right.iHdSectionRightsId = (int)scope.Connection.Insert(row, scope.Transaction);
                PassOn(scope, right.liHdSectionRightsHdSectionId);
                return right.iHdSectionRightsId;
            }
        }

        /// <summary>Gives the right's member the right's roles in each of the sections.</summary>
        public static void AddRights(tHdSectionRights right, IEnumerable<int> sectionIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int sectionId in sectionIds.Distinct())
                {
                    scope.Connection.Insert(CopyOf(right, sectionId, right.liHdSectionRightsPersonId, right.liHdSectionRightsRoleId), scope.Transaction);
                    PassOn(scope, sectionId);
                }
            }
        }

        /// <summary>Gives each of the groups and persons the right's roles in the right's section.</summary>
        public static void AddRights(tHdSectionRights right, IEnumerable<int> roleIds, IEnumerable<int> personIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int roleId in (roleIds ?? Enumerable.Empty<int>()).Distinct())
                    scope.Connection.Insert(CopyOf(right, right.liHdSectionRightsHdSectionId, null, roleId), scope.Transaction);
                foreach (int personId in (personIds ?? Enumerable.Empty<int>()).Distinct())
                    scope.Connection.Insert(CopyOf(right, right.liHdSectionRightsHdSectionId, personId, null), scope.Transaction);
                PassOn(scope, right.liHdSectionRightsHdSectionId);
            }
        }

        public static void UpdateRight(tHdSectionRights right, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int sectionId = scope.Connection.QueryFirstOrDefault<int?>(
                    "SELECT liHdSectionRightsHdSectionId FROM tHdSectionRights WHERE iHdSectionRightsId = @id", new { id = right.iHdSectionRightsId }, scope.Transaction)
                    ?? throw new ValidationException("iHdSectionRightsId", Localization.RecordDoesNotExist);
                var row = CopyOf(right, sectionId, right.liHdSectionRightsPersonId, right.liHdSectionRightsRoleId);
                row.iHdSectionRightsId = right.iHdSectionRightsId;
                scope.Connection.Update(row, scope.Transaction);
                PassOn(scope, sectionId);
            }
        }

        public static void DeleteRight(int rightId, int authorId)
        {
            DeleteRights(new[] { rightId }, authorId);
        }

        public static void DeleteRights(IEnumerable<int> rightIds, int authorId)
        {
            var ids = rightIds.ToList();
            if (!ids.Any())
                return;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var sections = scope.Connection.Query<int>(
                    "SELECT DISTINCT liHdSectionRightsHdSectionId FROM tHdSectionRights WHERE iHdSectionRightsId IN @ids", new { ids }, scope.Transaction).ToList();
                scope.Connection.Execute("DELETE FROM tHdSectionRights WHERE iHdSectionRightsId IN @ids", new { ids }, scope.Transaction);
                foreach (int sectionId in sections)
                    PassOn(scope, sectionId);
            }
        }

        /// <summary>Takes all rights of the sections away.</summary>
        public static void DeleteAllRights(IEnumerable<int> sectionIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int sectionId in sectionIds.Distinct())
                {
                    scope.Connection.Execute("DELETE FROM tHdSectionRights WHERE liHdSectionRightsHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                    PassOn(scope, sectionId);
                }
            }
        }

        /// <summary>The destination sections get the source section's rights instead of their own.</summary>
        public static void ReplaceRights(int sourceSectionId, IEnumerable<int> destinationSectionIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int sectionId in destinationSectionIds.Distinct().Where(id => id != sourceSectionId))
                {
                    CopyRights(scope, sourceSectionId, sectionId);
                    PassOn(scope, sectionId);
                }
            }
        }

        #endregion

        #region SLA rights

        private static tSlaRights CopyOf(tSlaRights right, int sectionId, int? personId, int? roleId)
        {
            return new tSlaRights
            {
                liSlaRightsSlaId = right.liSlaRightsSlaId,
                liSlaRightsPersonId = personId,
                liSlaRightsRoleId = roleId,
                liHdSectionId = sectionId,
                bSlaRightsDefault = right.bSlaRightsDefault
            };
        }

        /// <summary>Lets the right's person or group ask the right's section for help under the right's SLA.</summary>
        public static int AddSlaRight(tSlaRights right, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                right.iSlaRightsId = (int)scope.Connection.Insert(CopyOf(right, right.liHdSectionId, right.liSlaRightsPersonId, right.liSlaRightsRoleId), scope.Transaction);
                PassOn(scope, right.liHdSectionId);
                return right.iSlaRightsId;
            }
        }

        /// <summary>Lets each of the groups and persons ask the right's section under the right's SLA.</summary>
        public static void AddSlaRights(tSlaRights right, IEnumerable<int> roleIds, IEnumerable<int> personIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int roleId in (roleIds ?? Enumerable.Empty<int>()).Distinct())
                    scope.Connection.Insert(CopyOf(right, right.liHdSectionId, null, roleId), scope.Transaction);
                foreach (int personId in (personIds ?? Enumerable.Empty<int>()).Distinct())
                    scope.Connection.Insert(CopyOf(right, right.liHdSectionId, personId, null), scope.Transaction);
                PassOn(scope, right.liHdSectionId);
            }
        }

        public static void UpdateSlaRight(tSlaRights right, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = CopyOf(right, right.liHdSectionId, right.liSlaRightsPersonId, right.liSlaRightsRoleId);
                row.iSlaRightsId = right.iSlaRightsId;
                scope.Connection.Update(row, scope.Transaction);
                PassOn(scope, right.liHdSectionId);
            }
        }

        public static void DeleteSlaRights(IEnumerable<int> rightIds, int authorId)
        {
            var ids = rightIds.ToList();
            if (!ids.Any())
                return;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var sections = scope.Connection.Query<int>(
                    "SELECT DISTINCT liHdSectionId FROM tSlaRights WHERE iSlaRightsId IN @ids", new { ids }, scope.Transaction).ToList();
                scope.Connection.Execute("DELETE FROM tSlaRights WHERE iSlaRightsId IN @ids", new { ids }, scope.Transaction);
                foreach (int sectionId in sections)
                    PassOn(scope, sectionId);
            }
        }

        /// <summary>Takes all SLA rights of the sections away.</summary>
        public static void DeleteAllSlaRights(IEnumerable<int> sectionIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int sectionId in sectionIds.Distinct())
                {
                    scope.Connection.Execute("DELETE FROM tSlaRights WHERE liHdSectionId = @sectionId", new { sectionId }, scope.Transaction);
                    PassOn(scope, sectionId);
                }
            }
        }

        /// <summary>The destination sections get the source section's SLA rights instead of their own.</summary>
        public static void ReplaceSlaRights(int sourceSectionId, IEnumerable<int> destinationSectionIds, int authorId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                foreach (int sectionId in destinationSectionIds.Distinct().Where(id => id != sourceSectionId))
                {
                    CopySlaRights(scope, sourceSectionId, sectionId);
                    PassOn(scope, sectionId);
                }
            }
        }

        #endregion
    }
}
