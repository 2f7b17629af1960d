// Software profiles (SWProfiles, SWProfile/Index/{id}) and their products (SWProfile/Products/{id}), detection
// profiles (DetectProfiles, DetectProfile/Index/{id}).

// Remove (SelectedSWProfileGroup, MultiSelectedSWProfileGroup): the selected profiles, or the page's profile on its
// own page; SWProfile/Delete answers with the profiles' list.
function deleteSWProfile() {
    var ids = selectedKeys();
    ask(AppBase + 'SWProfile/Delete', 'POST', { ids: (ids.length ? ids : [routeValue('id')]).join(',') }).then(answerOrFailure);
}

// Add (AddProductOrProfileGroup): products added to the page's profile, in SWProfile's AddProduct form.
function addProduct() {
    openPopup(null, AppBase + 'SWProfile/AddProduct?id=' + routeValue('id'));
}

// Subprofiles: the page's profile's subprofiles, in SWProfile's Subprofiles form.
function manageSubprofiles() {
    openPopup(null, AppBase + 'SWProfile/Subprofiles?id=' + routeValue('id'));
}

// Delete (RemoveProductGroup): the selected products taken out of the page's profile; then the list is reloaded.
function removeProduct() {
    ask(AppBase + 'SWProfile/RemoveProduct', 'POST', { profileId: routeValue('id'), ids: selectedKeys().join(',') }).then(answerOrFailure);
}

// Remove (EditAndDeleteDetectProfileGroup): the selected detection profile, or the page's one; DetectProfile/Delete
// answers with the profiles' list.
function deleteDetectProfile() {
    ask(AppBase + 'DetectProfile/Delete', 'POST', { id: selectedKeys()[0] || routeValue('id') }).then(answerOrFailure);
}
