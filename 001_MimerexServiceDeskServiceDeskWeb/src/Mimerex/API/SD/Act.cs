using System;
using Dapper;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using ActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind;
using HtmlTextModel = Mimerex.API.Common.Model.HtmlTextModel;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Acts: the entries of a ticket's log (messages, notes, system events).
    /// </summary>
    public static class Act
    {
        /// <summary>
        /// Which part of a ticket's log a view shows.
        /// </summary>
        public enum TicketLogMode
        {
            None,
            All,
            Communication,
            Important,
            Detailed,
            DetailedLog,
            ContentAndChangelog,
            Attachments,
            Client,
            Requester,
            Portal,
            ModeSwitch,
            SearchingAgent,
            SearchingRequester
        }

        /// <summary>
        /// Writes an act into the ticket's log and adds its cost to the ticket's totals; returns
        /// the new act's id. The ticket must exist and must not be removed.
        /// </summary>
        public static int Create(int ticketId, string subject, HtmlTextModel message, int fromPersonId, int? toPersonId, ActKind actKind, ActCreateSettings settings = null)
        {
            settings = settings ?? new ActCreateSettings();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var removed = scope.Connection.QueryFirstOrDefault<DateTime?>(
                    "SELECT dHdTicketRemoved FROM tHdTicket WHERE iHdTicketId = @ticketId",
                    new { ticketId }, scope.Transaction);
                bool exists = scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @ticketId", new { ticketId }, scope.Transaction) > 0;
                if (!exists || (removed.HasValue && !settings.IgnoreRights))
                    throw new TicketNotFoundException(ticketId);

                int actId = Insert(scope, ticketId, subject, message?.Html, fromPersonId, toPersonId, (int)actKind, settings);
                // The message's files (its attachments and in-text images) are the act's documents.
                foreach (var attachment in message?.Attachments ?? new System.Collections.Generic.List<Common.Model.AttachmentModel>())
                {
                    attachment.DocumentId = new Common.Repository.DocumentRepository().Insert(attachment, fromPersonId);
                    scope.Connection.Execute("UPDATE tDocument SET liDocumentActId = @actId WHERE iDocumentId = @documentId",
                        new { actId, documentId = attachment.DocumentId }, scope.Transaction);
                }
                return actId;
            }
        }

        /// <summary>
        /// Inserts the act row and updates the ticket's last action and its work, travel and
        /// waiting-for-requester values.
        /// </summary>
        internal static int Insert(ScopeInfo scope, int ticketId, string subject, string html, int fromPersonId, int? toPersonId, int actKindId, ActCreateSettings settings)
        {
            var cost = settings.Cost;
            double? workHours = cost?.WorkTime?.TotalHours;
            double? travelHours = cost?.TravelTime?.TotalHours;
            double? travelKm = cost?.TravelDistance;

            int actId = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tAct (liActHdTicketId, sAct, mActNotice, ActHtml, dAct, liActKindId, liActFromPersonId, liActToPersonId,
    sActTo, sActCc, sActMessageId, nActWorkHours, nActTravelHours, nActTravelKm, bNoCharge,
    UserRead, bWaitingForUser, ActMarkId, ActOperationId, CreatedByPersonId)
VALUES (@ticketId, @subject, @text, @html, @created, @actKindId, @fromPersonId, @toPersonId,
    @actTo, @actCc, @messageId, @workHours, @travelHours, @travelKm, @noCharge,
    @userRead, @waiting, @actMarkId, @actOperationId, @fromPersonId);
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new
                {
                    ticketId,
                    subject,
                    // The log shows ActHtml; mActNotice keeps its plain text.
                    text = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct.GetPlaintextWithImages(html, Guid.Empty),
                    html,
                    created = settings.ActCreated ?? DateTime.UtcNow,
                    actKindId,
                    fromPersonId,
                    toPersonId,
                    actTo = settings.ActTo,
                    actCc = settings.ActCc,
                    messageId = settings.MessageId,
                    workHours,
                    travelHours,
                    travelKm,
                    noCharge = cost != null && cost.DontCharge,
                    userRead = settings.ShowToRequester,
                    waiting = settings.WaitingForUser ?? false,
                    actMarkId = (int?)settings.ActMark,
                    actOperationId = (int?)settings.ActOperation
                }, scope.Transaction);

            // Waiting for the requester remembers the act that started the wait; any other act
            // from the ticket's side leaves the mark as it is.
            scope.Connection.Execute(@"
UPDATE tHdTicket SET
    LastActionDate = GETUTCDATE(),
    WorkHours = ISNULL(WorkHours, 0) + ISNULL(@workHours, 0),
    TravelHours = ISNULL(TravelHours, 0) + ISNULL(@travelHours, 0),
    TravelKm = ISNULL(TravelKm, 0) + ISNULL(@travelKm, 0),
    WaitingActId = CASE WHEN @waiting = 1 THEN @actId ELSE WaitingActId END
WHERE iHdTicketId = @ticketId",
                new { ticketId, actId, workHours, travelHours, travelKm, waiting = settings.WaitingForUser == true ? 1 : 0 },
                scope.Transaction);

            return actId;
        }
    }
}
