// A person's work loads (WorkLoads/Index?personId=...), in the form that WorkLoads renders (its post answers 1
// when saved, else the form with its errors).
var workLoadsHelper = window.workLoadsHelper || {};

// Add work load: a new work load of the page's person.
workLoadsHelper.addWorkLoad = function () {
    openPopup(null, AppBase + 'WorkLoads/Create?id=0&personId=' + routeValue('personId'));
};

// Edit: the selected work load.
workLoadsHelper.editWorkLoad = function () {
    openPopup(null, AppBase + 'WorkLoads/Edit?id=' + selectedKeys()[0]);
};

// Remove: each selected work load (WorkLoads/Delete takes one id); then the page is reloaded.
workLoadsHelper.deleteWorkLoad = function () {
    Promise.all(selectedKeys().map(function (id) {
        return ask(AppBase + 'WorkLoads/Delete', 'POST', { id: id });
    })).then(function (responses) {
        var failed = responses.filter(function (response) { return !response.ok; })[0];
        if (failed) answerOrFailure(failed); else location.reload();
    });
};
