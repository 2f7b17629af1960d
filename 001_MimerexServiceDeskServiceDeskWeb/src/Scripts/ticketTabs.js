// A ticket's objects and approvals tabs (Ticket/{id}); their commands act on the page's ticket.

// Add object (AddObjectGroup): an object related to the ticket, in Ticket's AddObject form (its post answers 1
// when saved, else the form with its errors).
function addObject() {
    openPopup(null, AppBase + 'Ticket/AddObject?ticketId=' + routeValue('id'));
}

// Remove object (ManageTicketObjects): the selected objects taken from the ticket; then the page is reloaded.
function removeObjects() {
    ask(AppBase + 'Ticket/RemoveObjects', 'POST', { ticketId: routeValue('id'), ids: selectedKeys().join(',') }).then(answerOrFailure);
}

// Cancel approval (EditApprovalItemGroup): the selected approval items of the ticket cancelled (the action answers
// 204, or the error's status); then the page is reloaded.
function cancelApprovalItems() {
    ask(AppBase + 'Ticket/CancelApprovalItems', 'POST', { id: routeValue('id'), items: selectedKeys() }).then(answerOrFailure);
}
