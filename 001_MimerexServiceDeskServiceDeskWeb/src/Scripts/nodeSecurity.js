// The rights to objects of a person or a role (Node/NodeSecurity?personId=...&roleId=...), in the form that
// Node/EditNodeSecurityRight renders (its post answers 1 when saved, else the form with its errors).
var nodeSecurityHelper = window.nodeSecurityHelper || {};

// Add: a new right of the page's person or role.
nodeSecurityHelper.addRight = function () {
    openPopup(null, AppBase + 'Node/EditNodeSecurityRight?id=0&personId=' + routeValue('personId') + '&roleId=' + routeValue('roleId'));
};

// Edit: the selected right.
nodeSecurityHelper.editRight = function () {
    openPopup(null, AppBase + 'Node/EditNodeSecurityRight?id=' + selectedKeys()[0] + '&personId=' + routeValue('personId') + '&roleId=' + routeValue('roleId'));
};

// Delete: the selected rights; then the page is reloaded.
nodeSecurityHelper.deleteRight = function () {
    ask(AppBase + 'Node/DeleteNodeSecurityRight', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
};
