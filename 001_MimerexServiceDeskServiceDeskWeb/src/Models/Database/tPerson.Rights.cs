using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The person's rights: global roles (membership in a group of a role behavior, kept by
    /// PersonRights), roles in services (tHdSectionRights given to the person or to a group the
    /// person is in, tSlaRights for requesters) and roles in one request.
    /// </summary>
    public partial class tPerson
    {
        [Flags]
        public enum TicketRoles
        {
            SectionRequester = 1,
            SectionSolver = 2,
            SectionOperator = 4,
            SectionManager = 8,
            SectionReader = 16,
            SectionExceptionalSolver = 32,
            TicketSolver = 64,
            TicketRequester = 128,
            TicketRequesterOrRequesterManager = 256,
            TicketRequestParticipant = 512,
            TicketRequestParticipantManager = 1024,
            TicketFollower = 2048,
            TicketApprovalAuthority = 4096,
            TicketReaderDueToSectionSla = 8192,
            AllSolverRoles = SectionSolver | SectionOperator | SectionManager | SectionExceptionalSolver | TicketSolver
        }

        /// <summary>
        /// Global roles; each stands for the role behavior of RoleBehaviorOf.
        /// </summary>
        [Flags]
        public enum GlobalRoles
        {
            Administrator = 1,
            AssetAdministrators = 2,
            AssetManagers = 4,
            SoftwareManager = 8,
            SoftwareLicenseManagers = 16,
            HwAndSwDetectionsManagers = 32,
            AssetRelationsManagers = 64,
            AssetRelationsReaders = 128,
            WorkTime = 256
        }

        public enum NodeRights
        {
            Read,
            Write,
            Move
        }

        private static RoleBehavior.BehaviorId RoleBehaviorOf(GlobalRoles role)
        {
            switch (role)
            {
                case GlobalRoles.Administrator: return RoleBehavior.BehaviorId.Administrator;
                case GlobalRoles.AssetAdministrators: return RoleBehavior.BehaviorId.AssetManagementAdministrator;
                case GlobalRoles.AssetManagers: return RoleBehavior.BehaviorId.AM_Asset;
                case GlobalRoles.SoftwareManager: return RoleBehavior.BehaviorId.AM_Lic;
                case GlobalRoles.SoftwareLicenseManagers: return RoleBehavior.BehaviorId.SoftwareLicensesManager;
                case GlobalRoles.HwAndSwDetectionsManagers: return RoleBehavior.BehaviorId.AMOperator;
                case GlobalRoles.AssetRelationsManagers: return RoleBehavior.BehaviorId.AssetRelationsManager;
                case GlobalRoles.AssetRelationsReaders: return RoleBehavior.BehaviorId.AssetRelationsReader;
                default: return RoleBehavior.BehaviorId.Work;
            }
        }

        #region global roles

        public bool IsAdmin()
        {
            return PersonRights.IsAdmin(iPersonId);
        }

        public bool HaveGlobalRole(RoleBehavior.BehaviorId behaviorId, bool includeAdministrator = true)
        {
            return PersonRights.HaveGlobalRole(iPersonId, behaviorId, includeAdministrator);
        }

        /// <summary>
        /// One of the given roles is enough; the flag goes to PersonRights.HaveGlobalRole with each
        /// role.
        /// </summary>
        public bool HaveGlobalRoles(GlobalRoles roles, bool haveOneFromMoreRoles = true)
        {
            return HaveGlobalRoles(iPersonId, roles, haveOneFromMoreRoles);
        }

        public static bool HaveGlobalRoles(int personId, GlobalRoles roles, bool requireAtLeastOne = true)
        {
            return Enum.GetValues(typeof(GlobalRoles)).Cast<GlobalRoles>()
                .Where(role => roles.HasFlag(role))
                .Any(role => PersonRights.HaveGlobalRole(personId, RoleBehaviorOf(role), requireAtLeastOne));
        }

        public bool IsAMAdmin()
        {
            return HaveGlobalRoles(GlobalRoles.AssetAdministrators);
        }

        public bool HaveAnyAMRole()
        {
            return PersonRights.HaveAnyAssetManagementRole(iPersonId);
        }

        public bool IsAssetManager()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.AM_Asset);
        }

        public bool IsSettingsManager()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.SettingsManager);
        }

        public bool IsContactManager()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.ContactManager);
        }

        public bool IsContactsReader()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.ContactsReader);
        }

        public bool IsTeamManager()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.TeamManager);
        }

        public bool IsCustomApplicationsManager()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.ApplicationWrite);
        }

        /// <summary>
        /// Service desk administration: the right to change services' administration, or managing
        /// a service.
        /// </summary>
        public bool IsSectionAdmin()
        {
            return HaveGlobalRole(RoleBehavior.BehaviorId.ChangeSectionAdminRight) || IsAnySectionManager(iPersonId);
        }

        /// <summary>
        /// Object and protocol templates: asset management administrators and the asset settings
        /// editors.
        /// </summary>
        public bool UserCanModifyAnyTemplates()
        {
            return IsAMAdmin() || HaveGlobalRole(RoleBehavior.BehaviorId.SETTINGS_EDIT_ASSET);
        }

        public bool UserCanReadAnyLicenses()
        {
            return IsAMAdmin() || HaveGlobalRole(RoleBehavior.BehaviorId.SoftwareLicensesManager) || HaveLicRight("CanRead");
        }

        public bool UserCanModifyAnyLicenses()
        {
            return IsAMAdmin() || HaveGlobalRole(RoleBehavior.BehaviorId.SoftwareLicensesManager) || HaveLicRight("CanModify");
        }

        /// <summary>
        /// A license right (LicRight) with the given flag, given to the person or to a group of the
        /// person.
        /// </summary>
        private bool HaveLicRight(string flagColumn)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>($@"
                    SELECT COUNT(*) FROM LicRight
                    WHERE {flagColumn} = 1 AND (PersonId = @personId
                        OR RoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId))",
                    new { personId = iPersonId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// Members of a group can be changed by administrators, and by settings managers unless the
        /// group is a member of a private group (role kind 3).
        /// </summary>
        public bool CanManipulateWithGroups(int roleId)
        {
            return IsAdmin() || (IsSettingsManager() && !Role.IsMemberOfAnotherRole(roleId, null, 3));
        }

        /// <summary>
        /// Attendance is shown when the attendance module is activated and the person may record
        /// work time.
        /// </summary>
        public static bool ShowAttendanceControl()
        {
            return Infrastructure.ActivationHelper.IsAttendanceActivated
                && Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRoles(GlobalRoles.WorkTime);
        }

        /// <summary>
        /// The first administration page the person may open (action, controller), in the order of
        /// the administration menu; null when there is none.
        /// </summary>
        public KeyValuePair<string, string>? GetAdministrationRedirectAction()
        {
            bool isAdmin = IsAdmin();
            bool isSettingsManager = IsSettingsManager();
            if (isAdmin || isSettingsManager || IsContactManager())
                return new KeyValuePair<string, string>("Index", "Users");
            if (Infrastructure.ActivationHelper.IsAmActivated && (HaveGlobalRole(RoleBehavior.BehaviorId.SETTINGS_EDIT_ASSET)
                || HaveGlobalRole(RoleBehavior.BehaviorId.INVENTORY_AUDIT_MANAGING) || HaveGlobalRole(RoleBehavior.BehaviorId.INVENTORY_SPECIFIC_PLACE_ASSIGNED)))
                return new KeyValuePair<string, string>("Index", "SettingsAM");
            if (Infrastructure.ActivationHelper.IsAmActivated && (UserCanModifyAnyTemplates() || HaveGlobalRole(RoleBehavior.BehaviorId.SW_MODIFY_LICENSE)))
                return new KeyValuePair<string, string>("Index", "ObjectTemplates");
            if (Infrastructure.ActivationHelper.IsSdActivated && IsSectionAdmin())
                return new KeyValuePair<string, string>("Index", "Sections");
            return null;
        }

        public bool HasAccessToAdministration()
        {
            return GetAdministrationRedirectAction() != null;
        }

        public bool CanSetPassword()
        {
            return string.IsNullOrEmpty(sPersonAdGuid) && !IsFromAad && !bPersonGuest;
        }

        #endregion

        #region object (node) rights

        /// <summary>
        /// Object rights are in use when the AM settings turn them on (tblSystemSetting.bolNode_Rights).
        /// </summary>
        public static bool UsingNodeRights()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>("SELECT ISNULL(MAX(bolNode_Rights), 0) FROM tblSystemSetting", null, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// Without object rights in use everybody may; asset management administrators always may.
        /// </summary>
        public bool HaveNodeRights(int nodeId, NodeRights right)
        {
            if (!UsingNodeRights() || IsAMAdmin())
                return true;
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>($"SELECT COUNT(*) FROM vPersonNodeRight_{right} WHERE liPersonId = @personId AND liNodeId = @nodeId",
                    new { personId = iPersonId, nodeId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        #endregion

        #region section and request roles

        /// <summary>
        /// Section rights rows that apply to the person: given to the person or to a group the person
        /// is in, in services not removed, limited to @sectionId when it is given and, when
        /// @requesterId is given, to rows for all requesters or for a group the requester is in.
        /// </summary>
        private const string PersonSectionRights = @"
            SELECT SR.liHdSectionRightsHdSectionId AS SectionId, SR.bHdSectionRightsSolver AS Solver, SR.bHdSectionRightsOperator AS Operator,
                SR.bHdSectionRightsManager AS Manager, SR.Reader, SR.ExceptionalSolver, SR.IrregularOperator
            FROM tHdSectionRights SR
            JOIN tHdSection S ON S.iHdSectionId = SR.liHdSectionRightsHdSectionId AND S.dHdSectionRemoved IS NULL
            WHERE (SR.liHdSectionRightsPersonId = @personId
                    OR SR.liHdSectionRightsRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId))
                AND (@sectionId IS NULL OR SR.liHdSectionRightsHdSectionId = @sectionId)
                AND (@requesterId IS NULL OR SR.RequesterRoleId IS NULL
                    OR SR.RequesterRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @requesterId))";

        /// <summary>
        /// SLA rights that make the person a requester of a service (of @sectionId when given).
        /// </summary>
        private const string PersonSlaRights = @"
            SELECT SLR.liHdSectionId AS SectionId, SLR.liSlaRightsSlaId AS SlaId
            FROM tSlaRights SLR
            JOIN tSla SLA ON SLA.iSlaId = SLR.liSlaRightsSlaId AND SLA.dSlaRemoved IS NULL
            JOIN tHdSection S ON S.iHdSectionId = SLR.liHdSectionId AND S.dHdSectionRemoved IS NULL
            WHERE (SLR.liSlaRightsPersonId = @personId
                    OR SLR.liSlaRightsRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId))
                AND (@sectionId IS NULL OR SLR.liHdSectionId = @sectionId)";

        private class RoleRow
        {
            public int SectionRequester { get; set; }
            public int SectionSolver { get; set; }
            public int SectionOperator { get; set; }
            public int SectionManager { get; set; }
            public int SectionReader { get; set; }
            public int SectionExceptionalSolver { get; set; }
            public int TicketSolver { get; set; }
            public int TicketRequester { get; set; }
            public int RequesterManager { get; set; }
            public int TicketRequestParticipant { get; set; }
            public int TicketRequestParticipantManager { get; set; }
            public int TicketFollower { get; set; }
            public int TicketApprovalAuthority { get; set; }
            public int TicketReaderDueToSectionSla { get; set; }
        }

        /// <summary>
        /// The roles the person holds in a request (the roles in its service count, for its
        /// requester), or in a service, or, with neither, in any service.
        /// </summary>
        public static TicketRoles GetTicketRoles(int personId, int? ticketId, int? sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                int? requesterId = null;
                int? slaId = null;
                if (ticketId.HasValue)
                {
                    var ticket = scope.Connection.Query(@"SELECT liHdTicketHdSectionId, liHdTicketUserPersonId, liHdTicketSlaId FROM tHdTicket WHERE iHdTicketId = @ticketId",
                        new { ticketId }, scope.Transaction).FirstOrDefault();
                    if (ticket == null)
                        return 0;
                    sectionId = sectionId ?? (int?)ticket.liHdTicketHdSectionId;
                    requesterId = ticket.liHdTicketUserPersonId;
                    slaId = ticket.liHdTicketSlaId;
                }
                var row = scope.Connection.Query<RoleRow>($@"
                    WITH Rights AS ({PersonSectionRights}), Slas AS ({PersonSlaRights})
                    SELECT
                        CASE WHEN EXISTS (SELECT 1 FROM Slas) THEN 1 ELSE 0 END AS SectionRequester,
                        CASE WHEN EXISTS (SELECT 1 FROM Rights WHERE Solver = 1) THEN 1 ELSE 0 END AS SectionSolver,
                        CASE WHEN EXISTS (SELECT 1 FROM Rights WHERE Operator = 1) THEN 1 ELSE 0 END AS SectionOperator,
                        CASE WHEN EXISTS (SELECT 1 FROM Rights WHERE Manager = 1) THEN 1 ELSE 0 END AS SectionManager,
                        CASE WHEN EXISTS (SELECT 1 FROM Rights WHERE Reader = 1) THEN 1 ELSE 0 END AS SectionReader,
                        CASE WHEN EXISTS (SELECT 1 FROM Rights WHERE ExceptionalSolver = 1) THEN 1 ELSE 0 END AS SectionExceptionalSolver,
                        CASE WHEN EXISTS (SELECT 1 FROM tHdTicket WHERE iHdTicketId = @ticketId AND liHdTicketSolverPersonId = @personId) THEN 1 ELSE 0 END AS TicketSolver,
                        CASE WHEN EXISTS (SELECT 1 FROM tHdTicket WHERE iHdTicketId = @ticketId
                            AND (liHdTicketUserPersonId = @personId OR RequestedForPersonId = @personId)) THEN 1 ELSE 0 END AS TicketRequester,
                        CASE WHEN EXISTS (SELECT 1 FROM tHdTicket T JOIN tPerson P ON P.iPersonId IN (T.liHdTicketUserPersonId, T.RequestedForPersonId)
                            WHERE T.iHdTicketId = @ticketId AND P.liPersonManagerPersonId = @personId) THEN 1 ELSE 0 END AS RequesterManager,
                        CASE WHEN EXISTS (SELECT 1 FROM TicketRequestParticipant WHERE TicketId = @ticketId AND PersonId = @personId) THEN 1 ELSE 0 END AS TicketRequestParticipant,
                        CASE WHEN EXISTS (SELECT 1 FROM TicketRequestParticipant TRP JOIN tPerson P ON P.iPersonId = TRP.PersonId
                            WHERE TRP.TicketId = @ticketId AND P.liPersonManagerPersonId = @personId) THEN 1 ELSE 0 END AS TicketRequestParticipantManager,
                        CASE WHEN EXISTS (SELECT 1 FROM Subscriber WHERE TicketId = @ticketId AND PersonId = @personId) THEN 1 ELSE 0 END AS TicketFollower,
                        CASE WHEN EXISTS (SELECT 1 FROM vApprovalAuthority WHERE liApprovalAuthorityHdTicketId = @ticketId AND liApprovalAuthorityPersonId = @personId) THEN 1 ELSE 0 END AS TicketApprovalAuthority,
                        CASE WHEN EXISTS (SELECT 1 FROM Slas WHERE @ticketId IS NOT NULL AND SlaId = @slaId) THEN 1 ELSE 0 END AS TicketReaderDueToSectionSla",
                    new { personId, ticketId, sectionId, requesterId, slaId }, scope.Transaction).First();

                TicketRoles roles = 0;
                if (row.SectionRequester == 1) roles |= TicketRoles.SectionRequester;
                if (row.SectionSolver == 1) roles |= TicketRoles.SectionSolver;
                if (row.SectionOperator == 1) roles |= TicketRoles.SectionOperator;
                if (row.SectionManager == 1) roles |= TicketRoles.SectionManager;
                if (row.SectionReader == 1) roles |= TicketRoles.SectionReader;
                if (row.SectionExceptionalSolver == 1) roles |= TicketRoles.SectionExceptionalSolver;
                if (row.TicketSolver == 1) roles |= TicketRoles.TicketSolver;
                if (row.TicketRequester == 1) roles |= TicketRoles.TicketRequester | TicketRoles.TicketRequesterOrRequesterManager;
                if (row.RequesterManager == 1) roles |= TicketRoles.TicketRequesterOrRequesterManager;
                if (row.TicketRequestParticipant == 1) roles |= TicketRoles.TicketRequestParticipant;
                if (row.TicketRequestParticipantManager == 1) roles |= TicketRoles.TicketRequestParticipantManager;
                if (row.TicketFollower == 1) roles |= TicketRoles.TicketFollower;
                if (row.TicketApprovalAuthority == 1) roles |= TicketRoles.TicketApprovalAuthority;
                if (row.TicketReaderDueToSectionSla == 1) roles |= TicketRoles.TicketReaderDueToSectionSla;
                return roles;
            }
        }

        /// <summary>
        /// The person holds one of the roles in the request (ticketId) or the service (sectionId),
        /// or in any service when neither is given. With requireAtLeastOne false an empty role set
        /// counts as held.
        /// </summary>
        public static bool HaveTicketRole(int personId, int? ticketId = null, int? sectionId = null, TicketRoles roles = 0, bool requireAtLeastOne = true)
        {
            if (roles == 0)
                return !requireAtLeastOne;
            return (GetTicketRolesCached(personId, ticketId, sectionId) & roles) != 0;
        }

        /// <summary>
        /// A person's roles in services (no request given) are kept per person for ten minutes,
        /// until ClearUserRightsCache; roles in a request are read each time.
        /// </summary>
        private static TicketRoles GetTicketRolesCached(int personId, int? ticketId, int? sectionId)
        {
            if (ticketId.HasValue)
                return GetTicketRoles(personId, ticketId, sectionId);
            var sectionRoles = CacheUtil.GetOrCreateCachedItem(RightsCacheId(personId),
                () => new System.Collections.Concurrent.ConcurrentDictionary<int, TicketRoles>(), 10);
            return sectionRoles.GetOrAdd(sectionId ?? 0, id => GetTicketRoles(personId, null, sectionId));
        }

        public static bool HaveTicketRole(int personId, int ticketId, TicketRoles role)
        {
            return HaveTicketRole(personId, ticketId, null, role);
        }

        public bool HaveTicketRole(int? ticketId = null, int? SectionId = null, TicketRoles roles = 0, bool requireAtLeastOne = true)
        {
            return HaveTicketRole(iPersonId, ticketId, SectionId, roles, requireAtLeastOne);
        }

        public bool HaveTicketRole(int? iHdTicketId, int? liHdSectionId, TicketRoles roles)
        {
            return HaveTicketRole(iPersonId, iHdTicketId, liHdSectionId, roles);
        }

        public bool HaveTicketRole(int sectionId, TicketRoles ticketRole)
        {
            return HaveTicketRole(iPersonId, null, sectionId, ticketRole);
        }

        /// <summary>
        /// With only, the person holds one of the roles in the request and no other role there.
        /// </summary>
        public bool HaveTicketRole(int ticketId, TicketRoles ticketRoles, bool only = false)
        {
            TicketRoles held = GetTicketRolesCached(iPersonId, ticketId, null);
            return (held & ticketRoles) != 0 && (!only || (held & ~ticketRoles) == 0);
        }

        public bool IsOnlyTicketRequesterOrRequestParticipant(int ticketId)
        {
            return HaveTicketRole(ticketId, TicketRoles.TicketRequesterOrRequesterManager | TicketRoles.TicketRequester | TicketRoles.TicketRequestParticipant, true);
        }

        /// <summary>
        /// The person is a requester and holds no other role in any service.
        /// </summary>
        public bool IsOnlyRequester()
        {
            return !HaveAnySectionRole(TicketRoles.SectionSolver | TicketRoles.SectionOperator | TicketRoles.SectionManager
                | TicketRoles.SectionReader | TicketRoles.SectionExceptionalSolver);
        }

        public bool HaveAnySectionRole(TicketRoles roles)
        {
            return HaveTicketRole(iPersonId, null, null, roles);
        }

        /// <summary>
        /// A solver, operator or manager of some service.
        /// </summary>
        public bool HaveAnySectionAnyRole()
        {
            return HaveAnySectionRole(TicketRoles.SectionSolver | TicketRoles.SectionOperator | TicketRoles.SectionManager);
        }

        public bool IsAnySectionExceptionalSolver()
        {
            return HaveAnySectionRole(TicketRoles.SectionExceptionalSolver);
        }

        /// <summary>
        /// A solver, operator or manager of the service.
        /// </summary>
        public bool HaveSectionAnyRole(int sectionId)
        {
            return HaveSectionAnyRole(TicketRoles.SectionSolver | TicketRoles.SectionOperator | TicketRoles.SectionManager, iPersonId, sectionId);
        }

        public static bool HaveSectionAnyRole(TicketRoles roles, int personId, int sectionId)
        {
            return HaveTicketRole(personId, null, sectionId, roles);
        }

        public bool IsSectionRequester(int sectionId)
        {
            return IsSectionRequester(iPersonId, sectionId);
        }

        public static bool IsSectionRequester(int personId, int sectionId)
        {
            return HaveTicketRole(personId, null, sectionId, TicketRoles.SectionRequester);
        }

        public static bool IsSectionSolver(int personId, int sectionId)
        {
            return HaveTicketRole(personId, null, sectionId, TicketRoles.SectionSolver);
        }

        public static bool IsSectionOperator(int personId, int sectionId)
        {
            return HaveTicketRole(personId, null, sectionId, TicketRoles.SectionOperator);
        }

        public static bool IsAnySectionRequester(int personId)
        {
            return HaveTicketRole(personId, null, null, TicketRoles.SectionRequester);
        }

        public static bool IsAnySectionSolver(int personId)
        {
            return HaveTicketRole(personId, null, null, TicketRoles.SectionSolver);
        }

        public static bool IsAnySectionOperator(int personId)
        {
            return HaveTicketRole(personId, null, null, TicketRoles.SectionOperator);
        }

        public static bool IsAnySectionManager(int personId)
        {
            return HaveTicketRole(personId, null, null, TicketRoles.SectionManager);
        }

        /// <summary>
        /// The person reports requests in the service for others (IrregularOperator right).
        /// </summary>
        public bool IsSectionRequestsReporter(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>($"SELECT COUNT(*) FROM ({PersonSectionRights}) R WHERE IrregularOperator = 1",
                    new { personId = iPersonId, sectionId = (int?)sectionId, requesterId = (int?)null }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        public static bool IsTicketSolver(int personId, int ticketId)
        {
            return HaveTicketRole(personId, ticketId, null, TicketRoles.TicketSolver);
        }

        public bool IsTicketSubscriber(int ticketId)
        {
            return HaveTicketRole(iPersonId, ticketId, null, TicketRoles.TicketFollower);
        }

        /// <summary>
        /// The request concerns the person: requester (or the requester's manager), participant,
        /// solver, follower or approver.
        /// </summary>
        public bool IsTicketRelevant(int ticketId)
        {
            return HaveTicketRole(iPersonId, ticketId, null, TicketRoles.TicketRequesterOrRequesterManager | TicketRoles.TicketRequestParticipant
                | TicketRoles.TicketSolver | TicketRoles.TicketFollower | TicketRoles.TicketApprovalAuthority);
        }

        /// <summary>
        /// The request is requested for somebody other than its requester.
        /// </summary>
        public bool IsTicketRequestedForDifferent(int ticketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"SELECT COUNT(*) FROM tHdTicket
                    WHERE iHdTicketId = @ticketId AND RequestedForPersonId IS NOT NULL AND RequestedForPersonId <> liHdTicketUserPersonId",
                    new { ticketId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        public bool CanReadTicket(int ticketId)
        {
            return PersonRights.CanReadTicket(iPersonId, ticketId);
        }

        /// <summary>
        /// Notes and messages can be added by whoever holds a role in the request or its service.
        /// </summary>
        public bool CanCreateAct(int ticketId)
        {
            return HaveTicketRole(iPersonId, ticketId, null, TicketRoles.AllSolverRoles | TicketRoles.SectionRequester | TicketRoles.SectionReader
                | TicketRoles.TicketRequesterOrRequesterManager | TicketRoles.TicketRequestParticipant | TicketRoles.TicketFollower
                | TicketRoles.TicketApprovalAuthority);
        }

        /// <summary>
        /// The person may create requests for others: a requests reporter of some service, or a
        /// solver, operator or manager of some service.
        /// </summary>
        public static bool IsPersonTicketRequesterAuthority(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>($@"SELECT COUNT(*) FROM ({PersonSectionRights}) R
                    WHERE IrregularOperator = 1 OR Solver = 1 OR Operator = 1 OR Manager = 1",
                    new { personId, sectionId = (int?)null, requesterId = (int?)null }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// A requester may get a template's solver group only when the requester may report requests
        /// in the service or is on its team.
        /// </summary>
        public static bool CanAssignSolverGroupFromTemplate(int requesterId, int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>($@"SELECT COUNT(*) FROM ({PersonSectionRights}) R
                    WHERE IrregularOperator = 1 OR Solver = 1 OR Operator = 1 OR Manager = 1",
                    new { personId = requesterId, sectionId = (int?)sectionId, requesterId = (int?)null }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// The person is the approver of the approval item, or in the item's approving group.
        /// </summary>
        public static bool IsApprovalItemApprovalAuthority(int personId, int approvalItemId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
                    SELECT COUNT(*) FROM tHdTicketApprovalItem I
                    LEFT JOIN tApprovalSchemaItem SI ON SI.iApprovalSchemaItemId = I.liHdTicketApprovalItemApprovalSchemaItemId
                    WHERE I.iHdTicketApprovalItemId = @approvalItemId
                        AND (I.liHdTicketApprovalItemPersonId = @personId
                            OR SI.liApprovalSchemaItemAuthorityRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId))",
                    new { personId, approvalItemId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// Whether some requester is the guest person.
        /// </summary>
        public static bool IsAnyoneGuest(IEnumerable<int> personIds)
        {
            var ids = personIds?.ToList() ?? new List<int>();
            if (ids.Count == 0)
                return false;
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>("SELECT COUNT(*) FROM tPerson WHERE bPersonGuest = 1 AND iPersonId IN @ids",
                    new { ids }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        #endregion

        #region people

        /// <summary>
        /// The person is the manager of somebody (of personId when it is given).
        /// </summary>
        public bool HaveSubordinate(int? personId = null)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"SELECT COUNT(*) FROM tPerson
                    WHERE liPersonManagerPersonId = @managerId AND dPersonRemoved IS NULL AND (@personId IS NULL OR iPersonId = @personId)",
                    new { managerId = iPersonId, personId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// Anybody may read himself; contact readers and managers read everybody; others read people
        /// of their organization and their subordinates.
        /// </summary>
        public bool CanReadPerson(int? personId)
        {
            if (!personId.HasValue)
                return false;
            if (personId == iPersonId || IsContactsReader() || IsContactManager())
                return true;
            var person = Get(personId.Value);
            return person != null && ((liAccountId.HasValue && person.liAccountId == liAccountId) || HaveSubordinate(personId));
        }

        #endregion

        #region knowledge base

        /// <summary>
        /// Articles outside any service are managed by the knowledge base's root administrators:
        /// administrators and settings managers.
        /// </summary>
        public bool IsKnowledgeBaseRootAdministrator()
        {
            return IsAdmin() || IsSettingsManager();
        }

        public bool CanManageKnowledges()
        {
            return HaveAnySectionAnyRole() || IsAnySectionExceptionalSolver() || IsKnowledgeBaseRootAdministrator();
        }

        /// <summary>
        /// The article is in a service the person manages, operates or solves (also as an
        /// exceptional solver), or in no service and the person is a root administrator.
        /// </summary>
        public bool CanManageTargetKnowledge(int articleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var sectionIds = scope.Connection.Query<int?>("SELECT SectionId FROM ArticleHdSection WHERE ArticleId = @articleId",
                    new { articleId }, scope.Transaction).ToList();
                if (sectionIds.Count == 0 || sectionIds.Any(id => id == null))
                    if (IsKnowledgeBaseRootAdministrator())
                        return true;
                return sectionIds.Where(id => id.HasValue).Any(id => HaveSectionAnyRole(TicketRoles.SectionSolver | TicketRoles.SectionOperator
                    | TicketRoles.SectionManager | TicketRoles.SectionExceptionalSolver, iPersonId, id.Value));
            }
        }

        public bool CanReadKnowledge(int articleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.Query<int>("SELECT COUNT(*) FROM vKnowledgeRead WHERE PersonId = @personId AND ArticleId = @articleId",
                    new { personId = iPersonId, articleId }, scope.Transaction).FirstOrDefault() > 0)
                    return true;
            }
            return CanManageTargetKnowledge(articleId);
        }

        #endregion

        /// <summary>
        /// Data queries the person may read (DataQueryPermission to the person or a group of the
        /// person), not counting hidden ones.
        /// </summary>
        public bool CanReadAnyNonHiddenDataQueries()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
                    SELECT COUNT(*) FROM DataQuery DQ
                    JOIN DataQueryPermission DQP ON DQP.DataQueryId = DQ.id
                    WHERE DQ.Hidden = 0 AND (DQP.PersonId = @personId
                        OR DQP.RoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId))",
                    new { personId = iPersonId }, scope.Transaction).FirstOrDefault() > 0;
            }
        }

        private static string RightsCacheId(int personId)
        {
            return $"UserRights_{personId}";
        }

        /// <summary>
        /// Drops the cached service roles of the person (see HaveTicketRole), so changed rights
        /// count at once.
        /// </summary>
        public static void ClearUserRightsCache(int personId)
        {
            CacheUtil.RemoveItem(RightsCacheId(personId));
        }
    }
}
