// Add (a person's or a group's service rights, Rights/UserRights or RoleRights): the form Rights/CreateRight of the
// page's person (type 2) or group (type 3), in a popup.
function createUserOrRoleRight() {
    var person = location.pathname.indexOf('UserRights') >= 0;
    var id = routeValue(person ? 'userId' : 'roleId') || routeValue('id');
    openPopup(null, AppBase + 'Rights/CreateRight?id=' + id + '&type=' + (person ? 2 : 3));
}

// Delete (a right selected): Rights/DeleteRight of the right; the page reloaded.
function removeUserOrRoleRight(rightId) {
    ask(AppBase + 'Rights/DeleteRight', 'POST', { rightId: rightId }).then(showAnswer);
}

// Delete (several rights selected): Rights/DeleteMultipleRights of the selected rights; the page reloaded.
function removeMultipleRights() {
    ask(AppBase + 'Rights/DeleteMultipleRights', 'POST', { rightsIds: selectedKeys().join(',') }).then(showAnswer);
}
