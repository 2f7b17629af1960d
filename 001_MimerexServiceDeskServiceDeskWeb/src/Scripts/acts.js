// The ticket of the page: an act's page names it (Act/{id}?ticketId=...), a ticket's page is it (Ticket/{id}).
function pageTicketId() {
    return routeValue('ticketId') || (/(^|\/)Ticket\//i.test(location.pathname) ? routeValue('id') : null);
}

// Remove act (ActFromDiary, EditActGroup: deleteAct(id, deleteSucceededCallback, true)): the act removed
// (Act/Delete answers 204, or an error status); then the callback is called with the act's id.
function deleteAct(actId, succeeded) {
    ask(AppBase + 'Act/Delete', 'POST', { actId: actId }).then(function (response) {
        if (!response.ok) { answerOrFailure(response); return; }
        if (typeof succeeded === 'function') succeeded(actId); else location.reload();
    });
}

// After an act was removed: its ticket is shown when the page was the act's own, else the page is reloaded.
function deleteSucceededCallback() {
    var ticketId = pageTicketId();
    if (/(^|\/)Act\//i.test(location.pathname) && ticketId) location.href = AppBase + 'Ticket/' + ticketId;
    else location.reload();
}

// Mark as unread (ActFromDiary): nothing marks one act unread, so the act's ticket is marked unread for the
// person (Tickets/MarkAsUnread); then the page is reloaded.
function markAsUnRead() {
    ask(AppBase + 'Tickets/MarkAsUnread', 'POST', { selectedTickets: pageTicketId() }).then(answerOrFailure);
}
