// An object's detail (Object/{id}): the commands of its properties, related tickets and diary tabs.
var tabDetailHelper = window.tabDetailHelper || {};

// The data of the selected row of the tab's grid, as a cell of the row holds it (data-row), or null.
function selectedRowData() {
    var row = selectedRows()[0];
    var cell = row && row.querySelector('[data-row]');
    return cell ? JSON.parse(cell.getAttribute('data-row')) : null;
}

// Edit value (EditPropertyValueGroup): the selected property's value, in Object's EditPropertyValue form, which
// takes the property's row (propertyString: its id, kind and data type).
tabDetailHelper.editPropertyValue = function () {
    var row = selectedRowData();
    if (row) openPopup(null, AppBase + 'Object/EditPropertyValue?propertyString=' + encodeURIComponent(JSON.stringify(row)));
};

// Add ticket (AddObjectTicketRelationGroup): a ticket related to the object, in Object's AddTicketRelation form.
tabDetailHelper.addTicketRelation = function () {
    openPopup(null, AppBase + 'Object/AddTicketRelation?objectId=' + routeValue('id'));
};

// Remove request (RemoveObjectTicketRelationGroup): the selected tickets' relations to the object; then the page is
// reloaded.
tabDetailHelper.removeTicketRelation = function () {
    ask(AppBase + 'Object/RemoveTicketRelation', 'POST', { objectId: routeValue('id'), ticketIds: selectedKeys().join(',') }).then(answerOrFailure);
};

// Related templates (RelatedTemplatesToObjectGroup): the ticket templates of the object (TicketTemplates?objectId).
tabDetailHelper.relatedTemplates = function () {
    location.href = AppBase + 'TicketTemplates?objectId=' + routeValue('id');
};

// New ticket (NewTicketObjectRelationGroup): a new ticket about the object (Ticket/New's objects).
tabDetailHelper.newTicket = function () {
    location.href = AppBase + 'Ticket/New?objects=' + routeValue('id');
};

// Open attachment (OpenObjectDiaryAttachmentsGroup): the attachments of the selected diary record (a document's or a
// notice's, Object/OpenDiaryAttachments of the row's data columns documentId and intNoticeId): one file is downloaded, a
// link followed, several listed in a dialog.
tabDetailHelper.openAttachment = function () {
    var row = checkedRows()[0];
    if (!row) return;
    var url = AppBase + 'Object/OpenDiaryAttachments?amDocumentId=' + (row.documentId || 0) + '&noticeId=' + (row.intNoticeId || 0);
    ask(url).then(function (response) {
        var type = response.headers.get('Content-Type') || '';
        if (type.indexOf('json') >= 0) response.json().then(function (answer) { if (answer.urlValue) window.open(answer.urlValue); });
        else if (type.indexOf('html') >= 0) openPopup(null, url);
        else location.href = url;
    });
};
