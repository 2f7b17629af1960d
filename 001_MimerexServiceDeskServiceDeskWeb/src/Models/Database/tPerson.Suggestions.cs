using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Suggestions of people for the pickers. A suggestion row carries PersonId (and Id), the name
    /// as DisplayLine1, the organization as DisplayLine2, PersonPortraitHash, PersonEmail,
    /// PersonEmail2 and Person = 1 (a person, not a group). At most 50 rows, ordered by name.
    /// </summary>
    public partial class tPerson
    {
        private const string SuggestColumns = @"P.iPersonId AS PersonId, P.iPersonId AS Id, P.sPerson AS DisplayLine1, A.sAccount AS DisplayLine2,
            P.PersonPortraitHash, P.sPersonEmail AS PersonEmail, P.Email2 AS PersonEmail2, 1 AS Person";

        private const string SuggestFrom = "tPerson P LEFT JOIN tAccount A ON A.iAccountId = P.liAccountId";

        /// <summary>
        /// People who can be picked: not removed, not disabled, not hidden, not the system person,
        /// real people (not profiles).
        /// </summary>
        private const string ActivePerson = "P.dPersonRemoved IS NULL AND P.bPersonAccountDisabled = 0 AND P.bHidden = 0 AND P.bPersonSystem = 0 AND P.PersonBehaviorId = 1";

        /// <summary>
        /// The query text in the name, the e-mail addresses or the login; an empty query matches all.
        /// </summary>
        private const string QueryMatch = @"(@query = '' OR P.sPerson LIKE '%' + @query + '%' OR P.sPersonEmail LIKE '%' + @query + '%'
            OR P.Email2 LIKE '%' + @query + '%' OR P.sPersonLogin LIKE '%' + @query + '%')";

        /// <summary>
        /// Who @viewerId may look up: contact readers and managers and service teams see everybody;
        /// a requester sees people of the own organization, own subordinates and himself.
        /// </summary>
        private static string RightLimitation(int viewerId)
        {
            var viewer = Get(viewerId);
            if (viewer == null)
                return " AND 1 = 0";
            if (viewer.IsContactsReader() || viewer.IsContactManager() || viewer.IsAdmin() || !viewer.IsOnlyRequester())
                return string.Empty;
            return @" AND (P.iPersonId = @viewerId OR P.liPersonManagerPersonId = @viewerId
                OR P.liAccountId = (SELECT liAccountId FROM tPerson WHERE iPersonId = @viewerId))";
        }

        private static IEnumerable<dynamic> Suggest(string where, object parameters)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query($"SELECT TOP 50 {SuggestColumns} FROM {SuggestFrom} WHERE {where} ORDER BY P.sPerson",
                    parameters, scope.Transaction).ToList();
            }
        }

        private static async Task<IEnumerable<dynamic>> QuerySuggestionsAsync(string where, object parameters, CancellationToken cancellationToken, string orderBy = "P.sPerson")
        {
            using (var scope = ConnectionScope.Get())
            {
                return (await scope.Connection.QueryAsync(new CommandDefinition(
                    $"SELECT TOP 50 {SuggestColumns} FROM {SuggestFrom} WHERE {where} ORDER BY {orderBy}",
                    parameters, scope.Transaction, cancellationToken: cancellationToken))).ToList();
            }
        }

        /// <summary>
        /// The suggestion row of one person (also a removed one); null for an unknown id.
        /// </summary>
        public static dynamic SuggestOne(int id)
        {
            return Suggest("P.iPersonId = @id", new { id }).FirstOrDefault();
        }

        public static async Task<dynamic> SuggestOneAsync(int id, CancellationToken cancellationToken)
        {
            return (await QuerySuggestionsAsync("P.iPersonId = @id", new { id }, cancellationToken)).FirstOrDefault();
        }

        /// <summary>
        /// One person's own columns (iPersonId and PersonId, sPerson, sPersonEmail, Email2,
        /// PersonPortraitHash) with the organization as sAccount, without custom columns.
        /// </summary>
        public static async Task<dynamic> SuggestOneWithoutCustomAsync(int id, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                return (await scope.Connection.QueryAsync(new CommandDefinition(@"
                    SELECT P.iPersonId, P.iPersonId AS PersonId, P.sPerson, P.sPersonEmail, P.Email2, P.PersonPortraitHash, A.sAccount
                    FROM tPerson P LEFT JOIN tAccount A ON A.iAccountId = P.liAccountId
                    WHERE P.iPersonId = @id",
                    new { id }, scope.Transaction, cancellationToken: cancellationToken))).FirstOrDefault();
            }
        }

        /// <summary>
        /// People matching the query; of the organization accountId (or, without it, of the person
        /// personId) when one is given; removed people too with includeRemoved; only the people the
        /// signed-in person may look up with rightLimitation.
        /// </summary>
        public static Task<IEnumerable<dynamic>> SuggestAsync(string query, int? accountId, bool includeRemoved, int? personId, CancellationToken cancellationToken, bool rightLimitation = true)
        {
            string where = (includeRemoved ? "P.bPersonSystem = 0 AND P.PersonBehaviorId = 1" : ActivePerson) + " AND P.bPersonGuest = 0 AND " + QueryMatch;
            if (accountId.HasValue)
                where += " AND P.liAccountId = @accountId";
            else if (personId > 0)
                where += " AND P.liAccountId = (SELECT liAccountId FROM tPerson WHERE iPersonId = @personId)";
            int viewerId = Infrastructure.PersonPrincipal.CurrentPersonId;
            if (rightLimitation)
                where += RightLimitation(viewerId);
            return QuerySuggestionsAsync(where, new { query = query ?? string.Empty, accountId, personId, viewerId }, cancellationToken);
        }

        /// <summary>
        /// People with an e-mail address whom personId may look up, matching the query; rows carry
        /// iPersonId, sPerson, sAccount, PersonPortraitHash and sPersonEmail (the second address
        /// when the first is empty).
        /// </summary>
        public static async Task<IEnumerable<dynamic>> SuggestEmailsAsync(string query, int personId, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                return (await scope.Connection.QueryAsync(new CommandDefinition($@"
                    SELECT TOP 50 P.iPersonId, P.sPerson, A.sAccount, P.PersonPortraitHash, ISNULL(NULLIF(P.sPersonEmail, ''), P.Email2) AS sPersonEmail
                    FROM {SuggestFrom}
                    WHERE {ActivePerson} AND P.bPersonGuest = 0 AND {QueryMatch}
                        AND (ISNULL(P.sPersonEmail, '') <> '' OR ISNULL(P.Email2, '') <> ''){RightLimitation(personId)}
                    ORDER BY P.sPerson",
                    new { query = query ?? string.Empty, viewerId = personId }, scope.Transaction, cancellationToken: cancellationToken))).ToList();
            }
        }

        /// <summary>
        /// Requesters (people with an SLA in some service) the signed-in person may look up; the
        /// applicant chosen so far (personId) comes first.
        /// </summary>
        public static Task<IEnumerable<dynamic>> SuggestApplicantAsync(string query, int personId, CancellationToken cancellationToken)
        {
            int viewerId = Infrastructure.PersonPrincipal.CurrentPersonId;
            string where = $@"{ActivePerson} AND {QueryMatch} AND EXISTS (SELECT 1 FROM tSlaRights SLR
                WHERE SLR.liSlaRightsPersonId = P.iPersonId
                    OR SLR.liSlaRightsRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = P.iPersonId)){RightLimitation(viewerId)}";
            return QuerySuggestionsAsync(where, new { query, personId, viewerId }, cancellationToken,
                "CASE WHEN P.iPersonId = @personId THEN 0 ELSE 1 END, P.sPerson");
        }

        /// <summary>
        /// Whom the requester personId may request for in the service: requesters of the service of
        /// the organization accountId (or the requester's own), other than the requester.
        /// </summary>
        public static Task<IEnumerable<dynamic>> SuggestRequestedForAsync(string query, int sectionId, int personId, int? accountId, CancellationToken cancellationToken)
        {
            string where = $@"{ActivePerson} AND P.bPersonGuest = 0 AND {QueryMatch} AND P.iPersonId <> @personId
                AND P.liAccountId = ISNULL(@accountId, (SELECT liAccountId FROM tPerson WHERE iPersonId = @personId))
                AND EXISTS (SELECT 1 FROM tSlaRights SLR
                    WHERE SLR.liHdSectionId = @sectionId AND (SLR.liSlaRightsPersonId = P.iPersonId
                        OR SLR.liSlaRightsRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = P.iPersonId)))";
            return QuerySuggestionsAsync(where, new { query, sectionId, personId, accountId }, cancellationToken);
        }

        /// <summary>
        /// Approvers can be any active person.
        /// </summary>
        public static Task<IEnumerable<dynamic>> SuggestPersonForApprovalAsync(string query, CancellationToken cancellationToken)
        {
            return QuerySuggestionsAsync($"{ActivePerson} AND P.bPersonGuest = 0 AND {QueryMatch}", new { query = query ?? string.Empty }, cancellationToken);
        }

        /// <summary>
        /// Active members of a group matching the query, ordered by name.
        /// </summary>
        public static IEnumerable<dynamic> SuggestRoleMembers(int roleId, string query = "", bool orderByName = true)
        {
            return Suggest($@"{ActivePerson} AND {QueryMatch}
                AND P.iPersonId IN (SELECT liRolePersonPersonId FROM tRolePerson WHERE liRolePersonRoleId = @roleId)",
                new { roleId, query = query ?? string.Empty });
        }

        /// <summary>
        /// Each section rights row for each person it reaches: given to the person, or to a group
        /// (for each member).
        /// </summary>
        private const string SectionTeam = @"
            SELECT SR.liHdSectionRightsPersonId AS PersonId, SR.liHdSectionRightsHdSectionId AS SectionId, SR.RequesterRoleId,
                SR.bHdSectionRightsSolver AS Solver, SR.bHdSectionRightsOperator AS Operator, SR.ExceptionalSolver
            FROM tHdSectionRights SR WHERE SR.liHdSectionRightsPersonId IS NOT NULL
            UNION ALL
            SELECT RP.liRolePersonPersonId, SR.liHdSectionRightsHdSectionId, SR.RequesterRoleId,
                SR.bHdSectionRightsSolver, SR.bHdSectionRightsOperator, SR.ExceptionalSolver
            FROM tHdSectionRights SR JOIN tRolePerson RP ON RP.liRolePersonRoleId = SR.liHdSectionRightsRoleId";

        /// <summary>
        /// Solvers (solver or operator right) or exceptional solvers of a service, for the requester
        /// when one is given; with tickets, people who qualify for every one of the requests (in the
        /// given service, else each request's own, for each request's requester).
        /// </summary>
        private static IEnumerable<dynamic> SuggestSolvers(bool exceptional, int? sectionId, int? requesterId, List<int> ticketIds, string query)
        {
            string role = exceptional ? "X.ExceptionalSolver = 1" : "(X.Solver = 1 OR X.Operator = 1)";
            string team;
            if (ticketIds == null)
                team = $@"EXISTS (SELECT 1 FROM ({SectionTeam}) X WHERE X.PersonId = P.iPersonId AND {role} AND X.SectionId = @sectionId
                    AND (@requesterId IS NULL OR X.RequesterRoleId IS NULL
                        OR X.RequesterRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @requesterId)))";
            else
                team = $@"EXISTS (SELECT 1 FROM tHdTicket WHERE iHdTicketId IN @ticketIds)
                    AND NOT EXISTS (SELECT 1 FROM tHdTicket T WHERE T.iHdTicketId IN @ticketIds
                    AND NOT EXISTS (SELECT 1 FROM ({SectionTeam}) X WHERE X.PersonId = P.iPersonId AND {role}
                        AND X.SectionId = ISNULL(@sectionId, T.liHdTicketHdSectionId)
                        AND (X.RequesterRoleId IS NULL
                            OR X.RequesterRoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = T.liHdTicketUserPersonId))))";
            return Suggest($"{ActivePerson} AND {QueryMatch} AND {team}",
                new { sectionId, requesterId, ticketIds = ticketIds ?? new List<int>(), query = query ?? string.Empty });
        }

        public static IEnumerable<dynamic> SuggestSectionSolvers(int sectionId, int requesterId, string query)
        {
            return SuggestSolvers(false, sectionId, requesterId, null, query);
        }

        public static IEnumerable<dynamic> SuggestSectionExceptionalSolvers(int sectionId, int requesterId, string query)
        {
            return SuggestSolvers(true, sectionId, requesterId, null, query);
        }

        public static IEnumerable<dynamic> SuggestAllSectionSolvers(int sectionId, string query)
        {
            return SuggestSolvers(false, sectionId, null, null, query);
        }

        public static IEnumerable<dynamic> SuggestAllExceptionalSectionSolvers(int sectionId, string query)
        {
            return SuggestSolvers(true, sectionId, null, null, query);
        }

        public static IEnumerable<dynamic> SuggestSectionSolversForTickets(string ticketIds, int sectionId, string query)
        {
            return SuggestSolvers(false, sectionId, null, ticketIds.ToIntList(), query);
        }

        public static IEnumerable<dynamic> SuggestSectionExceptionalSolversForTickets(string ticketIds, int sectionId, string query)
        {
            return SuggestSolvers(true, sectionId, null, ticketIds.ToIntList(), query);
        }

        public static Task<IEnumerable<dynamic>> SuggestSolversForTicketsAsync(string ticketIds, string query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(SuggestSolvers(false, null, null, ticketIds.ToIntList(), query));
        }

        public static IEnumerable<dynamic> SuggestExceptionalSolversForTickets(string ticketIds, string query)
        {
            return SuggestSolvers(true, null, null, ticketIds.ToIntList(), query);
        }

        public static IEnumerable<dynamic> SuggestExceptionalSolversForTickets(IEnumerable<int> ticketIds, string query)
        {
            return SuggestSolvers(true, null, null, ticketIds.ToList(), query);
        }
    }
}
