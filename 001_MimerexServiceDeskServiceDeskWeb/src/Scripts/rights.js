// The commands of a service's authorizations (Rights/SectionRights?sectionId=5) and of the SLA assignments of a
// service, a user or a group (Slas/SectionSlas?sectionId=, Slas/UserSlas?userId=, Slas/RoleSlas?roleId=).

// Add of the service's authorizations: the form of a new right of the service (Rights/CreateRight, type 1) in the popup.
function createRight() {
    return openPopup(null, AppBase + 'Rights/CreateRight?id=' + routeValue('sectionId') + '&type=1');
}

// Rewrite of the service's authorizations: the form copying another service's rights (Rights/ReplaceAllSectionRights).
function replaceAllRights() {
    return openPopup(null, AppBase + 'Rights/ReplaceAllSectionRights?sectionId=' + routeValue('sectionId') + '&multiSelectedSectionsIds=');
}

// Edit of the selected authorization: its form (Rights/EditRight) in the popup.
function editRight() {
    return openPopup(null, AppBase + 'Rights/EditRight?id=' + selectedKeys()[0] + '&type=1');
}

// Delete of the selected authorization: Rights/DeleteRight, then the list again.
function removeRight() {
    ask(AppBase + 'Rights/DeleteRight', 'POST', { rightId: selectedKeys()[0] }).then(showAnswer);
}

// Delete of the selected authorizations: Rights/DeleteMultipleRights, then the list again.
function removeMultipleSectionRights() {
    ask(AppBase + 'Rights/DeleteMultipleRights', 'POST', { rightsIds: selectedKeys().join(',') }).then(showAnswer);
}

// Add of the SLA assignments: the form of a new one (Slas/CreateSlasRight) of the page's service (type 1), user (2)
// or group (3) in the popup.
function createSlasRight() {
    var query = new URLSearchParams(location.search);
    var type = query.get('userId') ? 2 : query.get('roleId') ? 3 : 1;
    var id = query.get('userId') || query.get('roleId') || routeValue('sectionId');
    return openPopup(null, AppBase + 'Slas/CreateSlasRight?Id=' + id + '&type=' + type);
}

// Delete of the selected SLA assignments of a user or a group: Slas/RemoveSlasRights, then the list again.
function removeSlasRights(ids) {
    ask(AppBase + 'Slas/RemoveSlasRights', 'POST', { rulesIds: ids || selectedKeys().join(',') }).then(showAnswer);
}

// Rewrite of the service's SLA assignments: its form (Slas/ReplaceSlasRights) in the popup.
function replaceSlasRights() {
    return openPopup(null, AppBase + 'Slas/ReplaceSlasRights?Id=' + routeValue('sectionId'));
}

// Edit of the service's selected SLA assignment: its form (Slas/EditSlaRight) in the popup.
function editSectionSlasRights(id) {
    return openPopup(null, AppBase + 'Slas/EditSlaRight?Id=' + (id || selectedKeys()[0]));
}

// Delete of the service's selected SLA assignments: Slas/RemoveSlasRights, then the list again.
function removeSectionSlasRights(ids) {
    ask(AppBase + 'Slas/RemoveSlasRights', 'POST', { rulesIds: ids || selectedKeys().join(',') }).then(showAnswer);
}
