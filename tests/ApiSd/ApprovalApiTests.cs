using System;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Xunit;

namespace Mimerex.Tests.ApiSd
{
    /// <summary>
    /// Approval rules: an approval by schema goes through its steps and, approved at the last
    /// one, moves the ticket to the state its approval state names for approval; a rejection
    /// ends it at once in the state named for rejection.
    /// </summary>
    public class ApprovalApiTests
    {
        private readonly int sectionId, approvalStateId, approvedStateId, rejectedStateId, schemaId, firstApproverId, secondApproverId;

        public ApprovalApiTests()
        {
            TestDb.UseContext();
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int processId = new Random().Next(100000, 1000000);
                Func<string, int, int> state = (name, behavior) => c.ExecuteScalar<int>(
                    "INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES (@name, @processId, @behavior, 1, @behavior); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { name, processId, behavior });
                state("New", 1);
                approvalStateId = state("Approval", 10);
                approvedStateId = state("Approved", 10);
                rejectedStateId = state("Rejected", 10);
                c.Execute("UPDATE TicketState SET IsApprovalState = 1, OnApprovalStateId = @approvedStateId, OnRejectedStateId = @rejectedStateId WHERE id = @approvalStateId",
                    new { approvalStateId, approvedStateId, rejectedStateId });
                // The process itself, as the site keeps it (the form of a new ticket of an admin's last service reads it).
                c.Execute("INSERT INTO TicketType (id, TicketType) VALUES (@processId, 'Approval process')", new { processId });
                sectionId = c.ExecuteScalar<int>(
                    "INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix) VALUES ('Approvals', @processId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { processId });
                Func<string, int> person = name => c.ExecuteScalar<int>(
                    "INSERT INTO tPerson (sPerson) VALUES (@name); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });
                firstApproverId = person("First approver");
                secondApproverId = person("Second approver");
                int firstGroupId = c.ExecuteScalar<int>("INSERT INTO tRole (sRole) VALUES ('First step'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                int secondGroupId = c.ExecuteScalar<int>("INSERT INTO tRole (sRole) VALUES ('Second step'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@firstGroupId, @firstApproverId), (@secondGroupId, @secondApproverId)",
                    new { firstGroupId, firstApproverId, secondGroupId, secondApproverId });
                schemaId = c.ExecuteScalar<int>("INSERT INTO tApprovalSchema (sApprovalSchema) VALUES ('Two steps'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Execute(@"INSERT INTO tApprovalSchemaItem (liApprovalSchemaItemApprovalSchemaId, iApprovalSchemaItemOrder, liApprovalSchemaItemAuthorityRoleId)
VALUES (@schemaId, 1, @firstGroupId), (@schemaId, 2, @secondGroupId)", new { schemaId, firstGroupId, secondGroupId });
            }
        }

        private int TicketInApprovalState()
        {
            var model = new NewTicketModel
            {
                Ticket = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket { sHdTicket = "New laptop", liHdTicketHdSectionId = sectionId, liHdTicketUserPersonId = 1 },
                AssignSolver = false,
                IgnoreRequiredColumns = true
            };
            int ticketId = Ticket.Create(model).iHdTicketId;
            Assert.True(Ticket.ChangeState(ticketId, approvalStateId, 1, new ChangeTicketStateSettingsModel()));
            return ticketId;
        }

        private static int TicketStateId(int ticketId)
        {
            using (var c = new SqlConnection(TestDb.ConnectionString))
                return c.ExecuteScalar<int>("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId });
        }

        [Fact]
        public void ApprovalBySchemaGoesThroughItsStepsToTheApprovedState()
        {
            int ticketId = TicketInApprovalState();
            Approval.EnterBySchema(ticketId, schemaId, 1, null);

            Assert.Contains(Approval.GetCurrentApprovalItems(ticketId), i => i.liHdTicketApprovalItemPersonId == firstApproverId && i.liHdTicketApprovalItemHdTicketApprovalItemResultId == 1);
            Approval.Approve(ticketId, null, firstApproverId, null, false);
            Assert.Equal(approvalStateId, TicketStateId(ticketId));
            Assert.Contains(Approval.GetCurrentApprovalItems(ticketId), i => i.liHdTicketApprovalItemPersonId == secondApproverId && i.liHdTicketApprovalItemHdTicketApprovalItemResultId == 1);

            Approval.Approve(ticketId, null, secondApproverId, null, false);
            Assert.Empty(Approval.GetCurrentApprovalItems(ticketId));
            Assert.Equal(approvedStateId, TicketStateId(ticketId));
        }

        [Fact]
        public void RejectionEndsTheApprovalInTheRejectedState()
        {
            int ticketId = TicketInApprovalState();
            Approval.EnterBySchema(ticketId, schemaId, 1, null);
            Approval.Reject(ticketId, null, firstApproverId);

            Assert.Empty(Approval.GetCurrentApprovalItems(ticketId));
            Assert.Equal(rejectedStateId, TicketStateId(ticketId));
        }
    }
}
