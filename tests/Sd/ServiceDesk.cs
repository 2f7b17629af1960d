using System;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// What the service desk jobs start from, made once: a process (New, Worked, Resolved, Approval; each
    /// state may go to each), two sections of it where the administrator of data.sql is solver, main
    /// solver and manager and a second person (SolverLogin) is solver, and an SLA
    /// under which they may ask them (their default there).
    /// </summary>
    public static class ServiceDesk
    {
        public static readonly int ProcessId, NewStateId, WorkedStateId, ResolvedStateId, ApprovalStateId, SectionId, OtherSectionId, SlaId, SolverId;
        public static readonly string SolverLogin;
        public const int AdminId = 1;

        static ServiceDesk()
        {
            TestDb.UseContext();
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                ProcessId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES ('Incident'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                int processId = ProcessId;
                Func<string, int, int> state = (name, behavior) => c.ExecuteScalar<int>(
                    "INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES (@name, @processId, @behavior, 1, @behavior); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { name, processId, behavior });
                NewStateId = state("New", 1);
                WorkedStateId = state("Worked", 10);
                ResolvedStateId = state("Resolved", 3);
                ApprovalStateId = state("Approval", 5);
                int approvalStateId = ApprovalStateId, workedStateId = WorkedStateId, newStateId = NewStateId;
                c.Execute("UPDATE TicketState SET IsApprovalState = 1, OnApprovalStateId = @workedStateId, OnRejectedStateId = @newStateId WHERE id = @approvalStateId",
                    new { approvalStateId, workedStateId, newStateId });
                SolverLogin = "solver" + processId;
                SolverId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Solver', @SolverLogin); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { SolverLogin });
                int solverId = SolverId;
                SlaId = c.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours, nSlaReactionHours) VALUES ('Standard', 24, 4); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                int slaId = SlaId;
                Func<string, int> section = name =>
                {
                    int sectionId = c.ExecuteScalar<int>(
                        "INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix, TileColor) VALUES (@name, @processId, '[#', ']', 43775); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                        new { name, processId });
                    c.Execute(@"INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver, bHdSectionRightsOperator, bHdSectionRightsManager)
VALUES (@sectionId, @AdminId, 1, 1, 1), (@sectionId, @solverId, 1, 0, 0)", new { sectionId, AdminId, solverId });
                    c.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@slaId, @AdminId, @sectionId, 1), (@slaId, @solverId, @sectionId, 1)",
                        new { slaId, AdminId, solverId, sectionId });
                    return sectionId;
                };
                SectionId = section("Help desk");
                OtherSectionId = section("Hardware");
            }
            // The administrator's service roles may be cached from an earlier page: the new rights count at once.
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.ClearUserRightsCache(AdminId);
        }
    }
}
