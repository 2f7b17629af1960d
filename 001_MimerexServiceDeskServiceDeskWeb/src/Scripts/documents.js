var documentsHelper = window.documentsHelper || {};

// The documents a document command acts on: the document of the detail shown, else the selected rows of the list.
function commandDocuments() {
    var id = detailRecordId();
    return id ? [id] : checkedValues('id');
}

// A documents action that answers error true and its errorMessage when it failed: the message shown, the page reloaded.
function documentsAnswer(response) {
    response.json().then(function (answer) {
        if (answer.error) alert(answer.errorMessage);
        location.reload();
    });
}

// Edit (documents): the document's form (AMDocument/Edit, several documents at once) in the popup.
documentsHelper.edit = function () {
    openPopup(null, AppBase + 'AMDocument/Edit?ids=' + commandDocuments().join(','));
};

// Remove (documents): the documents moved to the removed ones.
documentsHelper.delete = function () {
    ask(AppBase + 'AMDocuments/Delete', 'POST', { ids: commandDocuments() }).then(documentsAnswer);
};

// Restore removed (documents): the removed documents restored.
documentsHelper.restoreDeleted = function () {
    ask(AppBase + 'AMDocuments/RestoreDeleted', 'POST', { ids: commandDocuments() }).then(documentsAnswer);
};

// Add link (a document's attachments): the link's form (AMDocument/AddLinkDetail) in the popup.
documentsHelper.addLink = function () {
    openPopup(null, AppBase + 'AMDocument/AddLinkDetail?id=' + detailRecordId());
};

// Add object (a document's objects): the form of the objects to link (AMDocument/AddObject) in the popup.
documentsHelper.addObject = function () {
    openPopup(null, AppBase + 'AMDocument/AddObject?id=' + detailRecordId());
};

// Remove object (a document's objects): the selected objects unlinked from the document.
documentsHelper.deleteObject = function () {
    ask(AppBase + 'AMDocument/DeleteObject', 'POST', { id: detailRecordId(), objectIds: checkedValues('NodeId') }).then(showAnswer);
};

// Add license (a document's licenses): the form of the licenses to link (AMDocument/AddLicense) in the popup.
documentsHelper.addLicense = function () {
    openPopup(null, AppBase + 'AMDocument/AddLicense?id=' + detailRecordId());
};

// Remove license (a document's licenses): the selected licenses unlinked from the document.
documentsHelper.deleteLicense = function () {
    ask(AppBase + 'AMDocument/DeleteLicense', 'POST', { id: detailRecordId(), licenseIds: selectedKeys() }).then(showAnswer);
};

// Add file (a document's attachments, the tab's #upload-documentAttachment): the chosen files uploaded and added to
// the document (AMDocument/AddFileDetail).
document.addEventListener('change', function (event) {
    if (event.target.id !== 'upload-documentAttachment') return;
    uploadFiles(event.target, function (uniqueId) {
        ask(AppBase + 'AMDocument/AddFileDetail', 'POST', { id: detailRecordId(), uniqueId: uniqueId }).then(showAnswer);
    });
});
