var approvalSchemeHelper = window.approvalSchemeHelper || {};

// Create copy (an approval scheme selected): ApprovalScheme/CopySchemes of the selected schemes; the list reloaded.
approvalSchemeHelper.createCopyApprovalScheme = function () {
    ask(AppBase + 'ApprovalScheme/CopySchemes', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
};

// Replace (an approval scheme selected): ApprovalScheme/ReplaceScheme of the scheme (a copy takes its place in the
// processes); the list reloaded.
approvalSchemeHelper.replaceApprovalScheme = function () {
    ask(AppBase + 'ApprovalScheme/ReplaceScheme', 'POST', { id: selectedKeys()[0] }).then(showAnswer);
};

// Remove (an approval scheme selected): ApprovalScheme/DeleteApprovalSchemes of the selected schemes; the list
// reloaded.
approvalSchemeHelper.deleteApprovalScheme = function () {
    ask(AppBase + 'ApprovalScheme/DeleteApprovalSchemes', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
};

// Remove (the approval scheme's detail): ApprovalScheme/DeleteApprovalSchemes of the scheme; the schemes' list shown.
function deleteApprovalScheme() {
    ask(AppBase + 'ApprovalScheme/DeleteApprovalSchemes', 'POST', { ids: routeValue('id') })
        .then(function () { location.href = AppBase + 'ApprovalSchemes'; });
}

var approvalItemHelper = window.approvalItemHelper || {};

// New approval item (a scheme's items, ApprovalScheme/ApprovalItems): the form ApprovalScheme/EditApprovalItem of a
// new item of the page's scheme, in a popup.
approvalItemHelper.addApprovalItem = function () {
    openPopup(null, AppBase + 'ApprovalScheme/EditApprovalItem?selectedApprovalItemId=0&schemeId=' + routeValue('id'));
};

// Edit (an approval item selected): the form ApprovalScheme/EditApprovalItem of the item, in a popup.
approvalItemHelper.editApprovalItem = function () {
    openPopup(null, AppBase + 'ApprovalScheme/EditApprovalItem?selectedApprovalItemId=' + selectedKeys()[0] + '&schemeId=' + routeValue('id'));
};

// Remove (approval items selected): ApprovalScheme/DeleteApprovalSchemeItems of the selected items with their orders
// (their places in the list, which lists the items in their order); where tickets' approvals used the items
// (ApprovalScheme/ApprovalItemsHaveHistory), whose history goes with them, asked first; the page reloaded.
approvalItemHelper.deleteApprovalItems = function () {
    var rows = Array.prototype.slice.call(document.querySelectorAll('table.grid tr[data-key]'));
    var orders = selectedRows().filter(function (row) { return row.hasAttribute('data-key'); })
        .map(function (row) { return rows.indexOf(row) + 1; });
    var ids = selectedKeys().join(',');
    ask(AppBase + 'ApprovalScheme/ApprovalItemsHaveHistory', 'POST', { ids: ids })
        .then(function (response) { return response.json(); })
        .then(function (history) {
            if (history && !confirm('Tickets were approved by these items, and their approval history is removed with them. Do you want to remove the items?')) return;
            ask(AppBase + 'ApprovalScheme/DeleteApprovalSchemeItems', 'POST', { ids: ids, orders: orders.join(',') }).then(showAnswer);
        });
};

// Up / Down (approval items selected): ApprovalScheme/MoveItems of the selected items (down: true moves them down);
// the page reloaded.
approvalItemHelper.moveItems = function (down) {
    ask(AppBase + 'ApprovalScheme/MoveItems', 'POST', { down: down, ids: selectedKeys().join(',') }).then(showAnswer);
};
