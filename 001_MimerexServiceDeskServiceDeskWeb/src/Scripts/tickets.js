// The commands of a ticket's detail (Ticket/5: its commands, header and tabs) and of the new ticket's form (Ticket/New).

// Move to state, Resolve or Reopen while the ticket's approval has approved items: the approval is cancelled first
// (Ticket/CancelApprovalPopup), then the page again, or the ticket's form or deadline that the cancel still needs.
function ApprovalChangeStateControl() {
    var id = routeValue();
    ask(AppBase + 'Ticket/CancelApprovalPopup?id=' + id).then(function (response) { return response.json(); }).then(function (answer) {
        if (answer.action === 'canceled') { location.reload(); return; }
        location.href = AppBase + 'Ticket/' + (answer.action === 'deadline' ? 'CancelApprovalDeadline' : 'CancelApprovalEdit')
            + '?id=' + id + '&errorMessage=' + encodeURIComponent(answer.message);
    });
}

// Move to state (Ticket/ChangeTicketStateWarning of the command's address): without the warning (showWindow false)
// the state changes and the page is shown again, else the warning's form (the answer's msg) in the popup.
function ChangeStateControl(url, showWindow) {
    ask(url, 'POST', { dontShowWarning: !showWindow }).then(function (response) { return response.json(); }).then(function (answer) {
        if (answer && answer.msg) showPopup(answer.msg); else location.reload();
    });
}

// Take this (Ticket/TakeThis of the command's address): a ticket that has a solver or a solver group gives the
// warning's form, shown in the popup; else the page goes where the answer says (the ticket, or what the taking needs).
function TakeThisControl(url) {
    ask(url).then(function (response) { return response.json(); }).then(function (answer) {
        if (answer.formHtml) showPopup(answer.formHtml); else location.href = answer.redirectUrl;
    });
}

// Remove (remove true) or Restore of the ticket: the command's Tickets/Remove or Tickets/RestoreRemoved, then the page again.
function RemoveTicket(url, remove) {
    ask(url, 'POST').then(showAnswer);
}

// Mark as read of the ticket: the command's Ticket/ReadAllEvents, then the page again.
function markAsRead(url) {
    ask(url, 'POST').then(showAnswer);
}

// Mark as unread of the ticket: the command's Tickets/MarkAsUnread, then the page again.
function markAsUnread(url) {
    ask(url, 'POST').then(showAnswer);
}

// A new event or a reply of the ticket (insider preview): the act's form (the command's address) in the popup.
function openInDetail(url) {
    return openPopup(null, url);
}

// Add relation of the ticket's relations tab: the form of a relation ending at the ticket (Ticket/AddRelation) in the popup.
function addRelation() {
    return openPopup(null, AppBase + 'Ticket/AddRelation?EndTicketId=' + routeValue() + '&EndTicketDisplayName=' + encodeURIComponent(document.title));
}

// Edit relation (EditCommandsForRelations, a row chosen in the ticket's relations tab): the form of the row's relation
// (its data column TrId; the row's key is the related ticket) seen from the ticket (Ticket/EditRelation's relationId,
// endTicketId) in the popup.
function editRelation() {
    var row = checkedRows()[0];
    if (row) openPopup(null, AppBase + 'Ticket/EditRelation?relationId=' + row.TrId + '&endTicketId=' + routeValue());
    return false;
}

// Remove relation (the same row): Ticket/RemoveRelation of the row's relation (TrId), then the page again.
function removeRelation() {
    var row = checkedRows()[0];
    if (row) ask(AppBase + 'Ticket/RemoveRelation?relationId=' + row.TrId).then(answerOrFailure);
    return false;
}

// Expand all of the communication tab: the texts of the log's entries shown, or hidden again when all are shown.
function expandCollapseAll() {
    var texts = document.querySelectorAll('.ticket-log .text');
    var expand = Array.prototype.some.call(texts, function (text) { return text.style.display === 'none'; });
    texts.forEach(function (text) { text.style.display = expand ? '' : 'none'; });
    return false;
}

// The act preview (Act/GetActHtml in the iframe whose id is its identity) calls this on its parent when its content
// changes (an image zoomed, the quoted message shown or hidden): the iframe takes its content's height.
function ResizeIFrameByIdentity(id) {
    var frame = document.getElementById(id);
    if (!frame || !frame.contentDocument || !frame.contentDocument.body) return;
    var content = frame.contentDocument.body.firstElementChild || frame.contentDocument.body;
    frame.style.height = content.scrollHeight + 'px';
}

// A field of the new ticket's form, if the page has it.
function newTicketField(name) {
    var field = document.querySelector('form [name="' + name + '"]');
    return field && field.value ? field.value : null;
}

// Copy values of a new linked ticket: the form again (Ticket/New) with the values of the ticket it is linked to.
function copyValues() {
    var query = new URLSearchParams(location.search);
    if (newTicketField('LinkedTicketId')) query.set('linkedTicketId', newTicketField('LinkedTicketId'));
    query.set('copyValues', 'true');
    location.href = AppBase + 'Ticket/New?' + query.toString();
}

// Use template of the new ticket's form: the templates of its requester (Ticket/UseTicketTemplate) in the popup.
function selectTemplate() {
    return selectTicketTemplate(newTicketField('liHdTicketUserPersonId'), newTicketField('LinkedTicketId'), false);
}

// Use template of the service catalog: the templates (Ticket/UseTicketTemplate) of the requester, if given, in the popup.
function selectTicketTemplate(requesterId, linkedTicketId, serviceCatalogueUsed) {
    var query = new URLSearchParams();
    if (requesterId) query.set('requesterId', requesterId);
    if (linkedTicketId) query.set('linkedTicketId', linkedTicketId);
    query.set('serviceCatalogueUsed', serviceCatalogueUsed !== false);
    return openPopup(null, AppBase + 'Ticket/UseTicketTemplate?' + query.toString());
}
