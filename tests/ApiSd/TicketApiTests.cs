using System;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Xunit;

namespace Mimerex.Tests.ApiSd
{
    /// <summary>
    /// Ticket API rules against the database: a new ticket starts in its section's initial state
    /// with its first act; a state change the process doesn't allow is refused.
    /// </summary>
    public class TicketApiTests
    {
        private readonly int sectionId, newStateId, workedStateId, resolvedStateId;

        public TicketApiTests()
        {
            TestDb.UseContext();
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int processId = new Random().Next(100000, 1000000);
                Func<string, int, int> state = (name, behavior) => c.ExecuteScalar<int>(
                    "INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES (@name, @processId, @behavior, 0, @behavior); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { name, processId, behavior });
                newStateId = state("New", 1);
                workedStateId = state("Worked", 2);
                resolvedStateId = state("Resolved", 3);
                c.Execute("INSERT INTO TicketStateRelation (BeginTicketStateId, EndTicketStateId) VALUES (@newStateId, @workedStateId)",
                    new { newStateId, workedStateId });
                // The process itself, as the site keeps it (the form of a new ticket of an admin's last service reads it).
                c.Execute("INSERT INTO TicketType (id, TicketType) VALUES (@processId, 'Test process')", new { processId });
                sectionId = c.ExecuteScalar<int>(
                    "INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix) VALUES ('Test service', @processId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { processId });
            }
        }

        private int CreateTicket()
        {
            var model = new NewTicketModel
            {
                Ticket = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket { sHdTicket = "Printer broken", liHdTicketHdSectionId = sectionId, liHdTicketUserPersonId = 1 },
                Description = new Mimerex.API.Common.Model.HtmlTextModel("<p>It prints nothing.</p>", null),
                AssignSolver = false,
                IgnoreRequiredColumns = true
            };
            return Ticket.Create(model).iHdTicketId;
        }

        [Fact]
        public void CreatedTicketGetsFirstActAndInitialState()
        {
            int ticketId = CreateTicket();

            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int stateId = c.ExecuteScalar<int>("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId });
                int startingActId = c.ExecuteScalar<int>("SELECT liHdTicketStartingActId FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId });
                int firstActId = c.ExecuteScalar<int>("SELECT MIN(iActId) FROM tAct WHERE liActHdTicketId = @ticketId", new { ticketId });
                Assert.Equal(newStateId, stateId);
                Assert.Equal(firstActId, startingActId);
            }
        }

        [Fact]
        public void StateChangeTheProcessDoesNotAllowIsRefused()
        {
            int ticketId = CreateTicket();

            Assert.Throws<ValidationException>(() => Ticket.ChangeState(ticketId, resolvedStateId, 1, new ChangeTicketStateSettingsModel()));
            Assert.True(Ticket.ChangeState(ticketId, workedStateId, 1, new ChangeTicketStateSettingsModel()));

            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(workedStateId, c.ExecuteScalar<int>("SELECT TicketStateId FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }));
        }
    }
}
