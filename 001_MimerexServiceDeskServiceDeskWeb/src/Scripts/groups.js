// The commands of the groups' list and of a group's pages (Administration > Groups; GroupsController, GroupController).

// Remove of a group (its id: the list's chosen group or the group's detail) or of the list's chosen groups (none
// given): Groups/Delete, asked first; a group that may not be removed answers its message, else the list again.
function deleteGroup(id) {
    if (!confirm('Do you want to remove the selected groups?')) return;
    ask(AppBase + 'Groups/Delete', 'POST', { ids: id ? String(id) : selectedKeys().join(',') }).then(showAnswer);
}

// Add (a group's members, Group/Members?id=): the form of the persons and groups to add (Group/AddMember) in the popup.
function addMember() {
    return openPopup(null, AppBase + 'Group/AddMember?id=' + routeValue('id'));
}

// Add (a group's membership, Group/Membership?id=): the form of the groups it is to belong to (Group/AddMembership).
function addMembershipForGroup() {
    return openPopup(null, AppBase + 'Group/AddMembership?roleId=' + routeValue('id'));
}

// Add (a person's membership, Group/Membership?userId=): the form of the groups the person is to belong to.
function addMembershipForPerson() {
    return openPopup(null, AppBase + 'Group/AddMembership?userId=' + routeValue('userId'));
}

// Delete of the chosen rows, asked first: on a membership page the memberships of its group or person
// (Group/DeleteMembership, the rows' keys), on a group's members page its persons and groups (Group/DeleteMember,
// the rows' membership ids); a link that may not be removed answers its message, else the page again.
function deleteMember() {
    if (!confirm('Do you want to remove the selected members?')) return;
    if (/\/Membership/i.test(location.pathname)) {
        ask(AppBase + 'Group/DeleteMembership', 'POST', { roleId: routeValue('id') || 0, userId: routeValue('userId') || 0,
            ids: selectedKeys().join(',') }).then(showAnswer);
    } else {
        ask(AppBase + 'Group/DeleteMember', 'POST', { id: routeValue('id'), rolePersonIds: checkedValues('iRolePersonId').join(','),
            roleRoleIds: checkedValues('iRoleRoleId').join(',') }).then(showAnswer);
    }
}
