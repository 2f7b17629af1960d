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

// A property's value edited in its cell (the properties tab's Value cells, td.cell-editable, whose span holds the
// property's row): a double-click, where the person may edit the object (Object/CanCurrentUserEditObjectProp), puts
// the value into an input; Enter or leaving it posts the text with the row (Object/EditPropertyValueGrid), whose
// errors show under the cell; an empty answer (stored) shows the tab again, and the object in the objects tree.
document.addEventListener('dblclick', function (event) {
    var cell = event.target.closest('td.cell-editable');
    var span = cell && cell.querySelector('span[data-row]');
    if (!span || cell.querySelector('input')) return;
    var id = routeValue('id');
    ask(AppBase + 'Object/CanCurrentUserEditObjectProp?nodeId=' + id)
        .then(function (response) { return response.json(); })
        .then(function (canEdit) {
            if (!canEdit) return;
            var input = document.createElement('input'), error = document.createElement('p'), posted = false;
            input.value = span.textContent.trim();
            error.className = 'error';
            span.hidden = true;
            span.parentNode.insertBefore(input, span);
            span.parentNode.appendChild(error);
            input.focus();
            var post = function () {
                if (posted) return;
                posted = true;
                ask(AppBase + 'Object/EditPropertyValueGrid', 'POST', { rowData: span.getAttribute('data-row'), value: input.value })
                    .then(function (response) { return response.text(); })
                    .then(function (answer) {
                        var errors = answer ? JSON.parse(answer) : [];
                        if (errors.length) { error.textContent = errors.join(' '); posted = false; input.focus(); return; }
                        refreshTreeObject(id);
                        var part = cell.closest('[data-load]');
                        if (!part) { location.reload(); return; }
                        ask(part.getAttribute('data-load'), part.getAttribute('data-method'))
                            .then(function (response) { return response.text(); })
                            .then(function (html) { part.innerHTML = html; });
                    });
            };
            input.addEventListener('keydown', function (key) { if (key.key === 'Enter') post(); });
            input.addEventListener('blur', post);
        });
});
