var tabDetailHelper = window.tabDetailHelper || {};

// Edit property (a template's properties): the selected property's form (Object/EditProperty, from the row's data)
// in the popup.
tabDetailHelper.editProperty = function () {
    openPostedPopup(AppBase + 'Object/EditProperty', { objectIds: detailRecordId(), propertyId: selectedKeys()[0],
        propertyString: JSON.stringify(checkedRows()[0]) });
};

// Remove property (a template's properties): the selected property removed; one that objects have filled in
// (Object/RemoveProperty answers true) only when asked again.
tabDetailHelper.removeProperty = function () {
    var url = AppBase + 'Object/RemoveProperty?propertyId=' + selectedKeys()[0] + '&forceRemove=';
    ask(url + 'false').then(function (response) { return response.json(); }).then(function (filled) {
        if (!filled) location.reload();
        else if (confirm('Some objects have this property filled in. Do you want to remove it?')) ask(url + 'true').then(showAnswer);
    });
};

// Add link (an object's attachments): the link's form (Object/AddLink) in the popup.
tabDetailHelper.addLink = function () {
    openPopup(null, AppBase + 'Object/AddLink?id=' + detailRecordId());
};

// Remove attachment (an object's attachments): the selected attachments removed from the object.
tabDetailHelper.removeAttachment = function () {
    ask(AppBase + 'Object/RemoveAttachment', 'POST', { objectId: detailRecordId(), attachmentIds: checkedValues('DocumentId') }).then(showAnswer);
};

// Add file (an object's attachments, the tab's #upload-objectAttachment): the chosen files uploaded and added to the
// object (Object/AddFile).
document.addEventListener('change', function (event) {
    if (event.target.id !== 'upload-objectAttachment') return;
    uploadFiles(event.target, function (uniqueId) {
        ask(AppBase + 'Object/AddFile', 'POST', { id: detailRecordId(), uniqueId: uniqueId }).then(showAnswer);
    });
});

// Assign license (an object's software, a product's objects): the form (Object/AssignLicense) for the object and
// its selected products, or for the product and its selected objects.
tabDetailHelper.assignLicense = function () {
    var product = detailOf('Product');
    openPostedPopup(AppBase + 'Object/AssignLicense', {
        objectIds: product ? checkedValues('ObjectId').join(',') : detailRecordId(),
        productIds: product ? detailRecordId() : checkedValues('ProductId').join(',')
    });
};

// Move license (an object's software): the form (Object/MoveLicenses) moving the selected licenses, all per machine
// or all per user.
tabDetailHelper.moveLicense = function () {
    openPopup(null, AppBase + 'Object/MoveLicenses?objectId=' + detailRecordId() + '&licenseIds=' + checkedValues('intLicHistId').join(',') +
        '&perMachine=' + (checkedRows()[0].LicKindId !== 2));
};

// Unassign license (an object's software, a product's objects): the selected rows' licenses released from their
// computer (Object/UnassignLicense, one computer a time).
tabDetailHelper.unassignLicense = function () {
    var product = detailOf('Product');
    Promise.all(checkedRows().map(function (row) {
        return ask(AppBase + 'Object/UnassignLicense', 'POST', { productIds: row.ProductId, licItemIds: row.intLicHistItemId || [],
            computerId: product ? row.ObjectId : detailRecordId() });
    })).then(function () { location.reload(); });
};

// Add installation (an object's software): the installation's form (Object/AddInstallation) for the object and its
// selected products.
tabDetailHelper.addInstallation = function () {
    openPostedPopup(AppBase + 'Object/AddInstallation', { objectIds: detailRecordId(), productIds: checkedValues('ProductId').join(',') });
};

// Remove installation (an object's software): the selected installations removed.
tabDetailHelper.removeInstallation = function () {
    ask(AppBase + 'Object/RemoveInstallation', 'POST', { installationIds: checkedValues('intInstHistId') }).then(showAnswer);
};
