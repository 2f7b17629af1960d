/*
 * Loads one act, decides whether the current person may remove it, and marks it removed by
 * stamping a UTC time inside a transaction. Both constructors load the act and throw
 * ActNotFoundException when it is missing; they differ only in how the starting-act flag is found.
 * Execute must pass HasRightToDelete before DeleteAct writes anything, otherwise it throws
 * UnauthorizedActOperationException. DeleteAct re-reads the row, sets its removal time, updates
 * it, registers a callback that calls custom apps for the remove and change services, then
 * commits.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Dapper.Contrib.Extensions;
using System;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class DeleteActModel
    {
        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct Act;
        bool isStartingAct = false;

        /// <summary>
        /// Finds the starting-act flag through the act's ticket; if no ticket is found, the flag
        /// stays false.
        /// </summary>
        public DeleteActModel(int actId)
        {
            Act = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct.Get(actId);

            if (Act == null)
            {
                throw new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ActNotFoundException(actId);
            }
            Act.Ticket = Database.tHdTicket.Get(Act.liActHdTicketId);

            if(Act.Ticket != null)
            {
                this.isStartingAct = (Act.iActId == Act.Ticket.liHdTicketStartingActId);
            }
        }

        /// <summary>
        /// Uses the starting act id from the caller, so no ticket is loaded and Act.Ticket is left
        /// unset.
        /// </summary>
        public DeleteActModel(int actId, int startingActId)
        {
            Act = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct.Get(actId);

            if (Act == null)
            {
                throw new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ActNotFoundException(actId);
            }

            this.isStartingAct = (Act.iActId == startingActId);
        }

        public void Execute()
        {
            if (!this.HasRightToDelete())
            {
                throw new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.UnauthorizedActOperationException(Act.iActId);
            }

            this.DeleteAct();
        }

        public bool HasRightToDelete()
        {
            // ma pravo na operatorske akty vo workflowe
            bool isManager = PersonPrincipal.CurrentPerson.HaveTicketRole(
                ticketId: Act.liActHdTicketId,
                ticketRoles: (TicketRoles.SectionSolver | TicketRoles.SectionOperator | TicketRoles.SectionManager | TicketRoles.TicketSolver | TicketRoles.TicketApprovalAuthority)
            );

            // With only set, this is true just when the person has nothing beyond reader or
            // follower roles on the ticket, and managers are excluded first.
            bool isReadOnly = (!isManager && PersonPrincipal.CurrentPerson.HaveTicketRole(
                ticketId: Act.liActHdTicketId,
                ticketRoles: (TicketRoles.SectionReader | TicketRoles.TicketFollower),
                only: true
            ));

            // A manager or read-only person is never counted as a request recipient, so those
            // roles cannot block removal through this flag.
            bool isRequestRecipient = !isReadOnly && !isManager && PersonPrincipal.CurrentPerson.HaveTicketRole(
                ticketId: Act.liActHdTicketId,
                ticketRoles: (TicketRoles.TicketRequesterOrRequesterManager | TicketRoles.TicketRequestParticipant),
                only: true
            );

            bool isProcessInitiator = false;                //nebudeme kazdy akt kontrolovat workflow jestli nahodou nema roli iniciator procesu, at si nebuzeruje tlacitko vymazat akt, kdyz chce napsat komentar...

            // For example, the author of a removable act whose only role is requester gets false,
            // while an author with a solver role gets true.
            return ( // ma pravo editovat akt len ak je autor aktu a zaroven ak ma povoleny vymaz v edit view
                Act.IsAuthor(PersonPrincipal.CurrentPersonId) &&
                Act.IsRemovable &&
                !isProcessInitiator &&
                !isRequestRecipient
            );
        }

        private void DeleteAct()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // The row is read again within the transaction, so the update starts from the
                // stored row rather than the copy loaded by the constructor.
                tAct actInDb = Dapper.Contrib.Extensions.SqlMapperExtensions.Get<tAct>(scope.Connection, Act.iActId, scope.Transaction);

                actInDb.dActRemoved = DateTime.UtcNow;

                //oznacenie aktu ako vymazaneho
                scope.Connection.Update<tAct>(actInDb, scope.Transaction);

                // The callback is handed to the scope instead of run here, so custom apps are not
                // called directly inside this method.
                scope.AddNotification((() =>
                {
                    // Two separate actions share the same act and person; one is sent to the
                    // remove service, the other to the change service.
                    CustomAutoAction actRemoveCustomAutoAction = new CustomAutoAction(entityId: this.Act.iActId, personId: PersonPrincipal.CurrentPersonId);
                    CustomAutoAction actChangeCustomAutoAction = new CustomAutoAction(entityId: this.Act.iActId, personId: PersonPrincipal.CurrentPersonId);

                    actRemoveCustomAutoAction.CallCustomApps(CustomAutoAction.Service.OnActRemove);
                    actChangeCustomAutoAction.CallCustomApps(CustomAutoAction.Service.OnActChange);
                }));

                scope.CommitTransaction();
            }
        }
    }
}
