using System;
using Dapper;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.Context;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class PersonRightsTests
    {
        public PersonRightsTests()
        {
            TestDb.UseContext();
        }

        private static int Insert(string sql, object args)
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                return scope.Connection.ExecuteScalar<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int);", args, scope.Transaction);
            }
        }

        private static int Person(string name) => Insert("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES (@name, @name)", new { name = name + Guid.NewGuid() });

        private static int Role(int behavior) => Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@name, @behavior)", new { name = "role" + Guid.NewGuid(), behavior });

        private static void Member(int roleId, int personId) => Insert("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@roleId, @personId)", new { roleId, personId });

        [Fact]
        public void GlobalRolesComeFromTheSystemRolesAPersonBelongsTo()
        {
            int admin = Person("admin"), worker = Person("worker"), nobody = Person("nobody");
            Member(Role((int)RoleBehavior.BehaviorId.Administrator), admin);
            Member(Role((int)RoleBehavior.BehaviorId.Work), worker);

            Assert.True(PersonRights.IsAdmin(admin));
            Assert.False(PersonRights.IsAdmin(worker));
            Assert.True(PersonRights.HaveGlobalRole(worker, RoleBehavior.BehaviorId.Work, false));
            Assert.False(PersonRights.HaveGlobalRole(nobody, RoleBehavior.BehaviorId.Work, true));
            Assert.True(PersonRights.HaveGlobalRole(admin, RoleBehavior.BehaviorId.Work, true));
            Assert.False(PersonRights.HaveGlobalRole(admin, RoleBehavior.BehaviorId.Work, false));
        }

        [Fact]
        public void SectionRightsGiveRolesAndTheRightToReadTickets()
        {
            int manager = Person("manager"), requester = Person("requester"), stranger = Person("stranger");
            int managers = Role(1), requesters = Role(1);
            Member(managers, manager);
            Member(requesters, requester);
            int section = Insert("INSERT INTO tHdSection (sHdSection) VALUES ('rights test')", null);
            Insert(@"INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsRoleId, bHdSectionRightsManager, RequesterRoleId)
VALUES (@section, @managers, 1, @requesters)", new { section, managers, requesters });
            int ticket = Insert(@"INSERT INTO tHdTicket (liHdTicketHdSectionId, liHdTicketUserPersonId, RequestedForPersonId, TicketStateId)
VALUES (@section, @requester, @requester, 1)", new { section, requester });

            Assert.True(PersonRights.IsAnySectionRoleMember(manager, PersonRights.SectionRoles.SectionManager));
            Assert.False(PersonRights.IsAnySectionRoleMember(requester, PersonRights.SectionRoles.SectionManager));
            Assert.True(PersonRights.IsAnySectionRoleMember(requester, PersonRights.SectionRoles.TicketsRequester));
            Assert.False(PersonRights.IsAnySectionSolverTeamMember(manager));

            Assert.True(PersonRights.CanReadTicket(requester, ticket));
            Assert.True(PersonRights.CanReadTicket(manager, ticket));
            Assert.False(PersonRights.CanReadTicket(stranger, ticket));
        }
    }
}
