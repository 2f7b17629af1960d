var gridHelper = window.gridHelper || {};

// New ... example (data queries): the example data query saved (DataQuery/Create), the list shown with it.
function createExample(example) {
    ask(AppBase + 'DataQuery/Create', 'POST', { example: example }).then(showAnswer);
}

// Turn on / Forbid (data queries): the selected queries enabled or disabled; a rule that forbids it answers its message.
gridHelper.enableDataQuery = function (enable) {
    ask(AppBase + 'DataQueries/EnableOrDisable', 'POST', { ids: selectedKeys(), enable: enable }).then(showAnswer);
};

// Remove (data queries): the selected queries removed.
gridHelper.deleteQuery = function () {
    ask(AppBase + 'DataQueries/Delete', 'POST', { ids: selectedKeys() }).then(showAnswer);
};

// Add (a data query's permissions): the form of the people and groups to add (DataQuery/AddPermission) in the popup.
gridHelper.addPermission = function () {
    openPopup(null, AppBase + 'DataQuery/AddPermission?id=' + routeValue('id'));
};

// Remove (a data query's permissions): the selected people and groups removed from the query's permissions.
gridHelper.deletePermission = function () {
    ask(AppBase + 'DataQuery/DeletePermission', 'POST', { id: routeValue('id'), roleIds: checkedValues('RoleId'),
        personIds: checkedValues('PersonId') }).then(showAnswer);
};

// Execute (a data query's SQL): the SQL in the editor run without saving it (DataQuery/Execute shows its result).
function executeScript() {
    var form = document.querySelector('textarea[name="code"]').form;
    location.href = AppBase + 'DataQuery/Execute?id=' + form.getAttribute('action').split('/').pop() + '&code=' + encodeURIComponent(form.code.value);
}
