// The ticket of the page: an act's page links to it (Act/Index), a ticket's page is it (Ticket/{id}).
function pageTicketId() {
    var ticket = document.querySelector('.act a[href*="Ticket"]');
    return ticket ? ticket.getAttribute('href').split('/').pop() : routeValue('id');
}

// Remove act (ActFromDiary, EditActGroup: deleteAct(id, deleteSucceededCallback, true)): the act removed
// (Act/Delete answers 204, or an error status); then the callback is called with the act's id.
function deleteAct(actId, succeeded) {
    ask(AppBase + 'Act/Delete', 'POST', { actId: actId }).then(function (response) {
        if (!response.ok) { answerOrFailure(response); return; }
        if (typeof succeeded === 'function') succeeded(actId); else location.reload();
    });
}

// After an act was removed: on the act's own page (Act/Index) its ticket is shown (the page's link to it), else the
// page is reloaded.
function deleteSucceededCallback() {
    var ticket = document.querySelector('.act a[href*="Ticket"]');
    if (ticket) location.href = ticket.href; else location.reload();
}

// Mark as unread (ActFromDiary): nothing marks one act unread, so the act's ticket is marked unread for the
// person (Tickets/MarkAsUnread); then the page is reloaded.
function markAsUnRead() {
    ask(AppBase + 'Tickets/MarkAsUnread', 'POST', { selectedTickets: pageTicketId() }).then(answerOrFailure);
}
