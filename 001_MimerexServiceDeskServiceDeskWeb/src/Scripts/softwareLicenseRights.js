// The rights to software licences (SoftwareLicenseSecurity), in the form that SoftwareLicenseRight renders (its
// post answers 1 when saved, else the form with its errors).

// Add: a new right.
function addSoftwareLicenseRight() {
    openPopup(null, AppBase + 'SoftwareLicenseRight/Create');
}

// Edit: the selected right.
function editSoftwareLicenseRight() {
    openPopup(null, AppBase + 'SoftwareLicenseRight/Edit?id=' + selectedKeys()[0]);
}

// Delete: the selected rights; then the list is reloaded.
function removeSoftwareLicenseRights() {
    ask(AppBase + 'SoftwareLicenseRight/Remove', 'POST', { itemsId: selectedKeys().join(',') }).then(answerOrFailure);
}
