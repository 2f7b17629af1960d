var softwareLicensesHelper = window.softwareLicensesHelper || {};
var tabDetailHelper = window.tabDetailHelper || {};

// Remove (licenses): the license of the detail shown (then the list of licenses), else the selected licenses,
// removed; those the person may not manage stay (SoftwareLicense/Delete answers NotDeleted).
softwareLicensesHelper.deleteSoftwareLicense = function () {
    var id = detailRecordId();
    ask(AppBase + 'SoftwareLicense/Delete', 'POST', { ids: id ? [id] : selectedKeys() })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.NotDeleted) alert('This item cannot be removed.');
            if (id && !answer.NotDeleted) location.href = AppBase + 'SoftwareLicenses'; else location.reload();
        });
};

// Add document (a license's attachments): the form of the document to link (AMDocument/LinkDocumentPost) in the popup.
tabDetailHelper.addDocument = function () {
    openPostedPopup(AppBase + 'AMDocument/LinkDocumentPost', { licenseId: detailRecordId() });
};

// Remove document (a license's attachments): the selected documents unlinked from the license.
tabDetailHelper.removeDocument = function () {
    ask(AppBase + 'SoftwareLicense/RemoveDocument', 'POST', { licenseId: detailRecordId(), documentIds: checkedValues('ElementId') }).then(showAnswer);
};

// Add (a license's products): the form of the products to add (SoftwareLicense/AddProducts) in the popup.
tabDetailHelper.addProduct = function () {
    openPopup(null, AppBase + 'SoftwareLicense/AddProducts?licenseId=' + detailRecordId());
};

// Edit product (a license's products): the selected product's form (SoftwareLicense/EditProduct) in the popup.
tabDetailHelper.editProduct = function () {
    openPopup(null, AppBase + 'SoftwareLicense/EditProduct?licenseId=' + detailRecordId() + '&productId=' + checkedValues('ProductId')[0]);
};

// Remove product (a license's products): the selected products removed from the license.
tabDetailHelper.removeProduct = function () {
    ask(AppBase + 'SoftwareLicense/RemoveProducts', 'POST', { licenseId: detailRecordId(), productIds: checkedValues('ProductId') }).then(showAnswer);
};

// New relation (a license's related licenses): the relation's form (SoftwareLicense/EditRelation) in the popup.
tabDetailHelper.newRelation = function () {
    openPopup(null, AppBase + 'SoftwareLicense/EditRelation?licenseId=' + detailRecordId());
};

// Edit license relation (a license's related licenses): the selected relation's form in the popup.
tabDetailHelper.editRelation = function () {
    openPopup(null, AppBase + 'SoftwareLicense/EditRelation?licenseId=' + detailRecordId() + '&relationId=' + selectedKeys()[0]);
};

// Delete relation (a license's related licenses): the selected relations removed.
tabDetailHelper.removeRelation = function () {
    ask(AppBase + 'SoftwareLicense/RemoveRelation', 'POST', { licenseId: detailRecordId(), relationIds: selectedKeys() }).then(showAnswer);
};

// Assign license (a license's assignment): a new assignment's form (SoftwareLicense/AssignLicense) in the popup.
tabDetailHelper.newAssignment = function () {
    openPostedPopup(AppBase + 'SoftwareLicense/AssignLicense', { licenseId: detailRecordId() });
};

// Edit (a license's assignment): the selected assignment's form, or that of several at once
// (SoftwareLicense/AssignLicenseMultiEdit), in the popup.
tabDetailHelper.editAssignment = function () {
    var ids = selectedKeys();
    if (ids.length === 1) openPostedPopup(AppBase + 'SoftwareLicense/AssignLicense', { licenseId: detailRecordId(), assignmentId: ids[0] });
    else openPostedPopup(AppBase + 'SoftwareLicense/AssignLicenseMultiEdit', { licenseId: detailRecordId(), assignmentIds: ids });
};

// Remove (a license's assignment): the selected assignments removed (the action names them assignemntIds).
tabDetailHelper.deleteAssignment = function () {
    ask(AppBase + 'SoftwareLicense/DeleteAssignment', 'POST', { licenseId: detailRecordId(), assignemntIds: selectedKeys() }).then(showAnswer);
};

// A licence's assignment form (SoftwareLicense/AssignLicense, posted to LicenseAssignment): an activation key that
// another assignment of the licence already has (SoftwareLicense/IsActivationKeyAlreadyUsed) is warned of beside the
// field; the assignment is not refused for it.
document.addEventListener('change', function (event) {
    var field = event.target, form = field.form;
    if (field.name !== 'ActivationKey' || !form || !form.elements.LicenseId || !form.elements.AssignmentId) return;
    var warning = fieldWarning(field);
    if (!field.value) return;
    ask(AppBase + 'SoftwareLicense/IsActivationKeyAlreadyUsed', 'POST', { licenseId: form.elements.LicenseId.value, assignmentId: form.elements.AssignmentId.value, activationKey: field.value })
        .then(function (response) { return response.json(); })
        .then(function (used) { if (used) warning.textContent = 'This activation key is already used by another assignment of the license.'; });
});
