// The periodic alerts (EditDeleteAndAllowOrForbidPeriodicAlertGroup): on the list the commands act on the selected
// alerts, on an alert's page (PeriodicAlert/Index/{id}) on that alert; PeriodicAlert's Delete and SetEnabled take
// the ids as one comma-separated itemsId and answer a failure by its status.

// Remove (list): the selected alerts; then the list is reloaded.
function deletePeriodicAlerts() {
    ask(AppBase + 'PeriodicAlert/Delete', 'POST', { itemsId: selectedKeys().join(',') }).then(answerOrFailure);
}

// Remove (an alert's page): the alert; then the list of the alerts is shown.
function deletePeriodicAlert(id) {
    ask(AppBase + 'PeriodicAlert/Delete', 'POST', { itemsId: id }).then(function (response) {
        if (response.ok) location.href = AppBase + 'PeriodicAlerts'; else answerOrFailure(response);
    });
}

// Allow / Forbid (list): the selected alerts enabled or disabled.
function allowPeriodicAlerts() {
    ask(AppBase + 'PeriodicAlert/SetEnabled', 'POST', { itemsId: selectedKeys().join(','), allow: true }).then(answerOrFailure);
}

function forbidPeriodicAlerts() {
    ask(AppBase + 'PeriodicAlert/SetEnabled', 'POST', { itemsId: selectedKeys().join(','), allow: false }).then(answerOrFailure);
}

// Allow / Forbid (an alert's page): the alert enabled or disabled.
function allowPeriodicAlert(id) {
    ask(AppBase + 'PeriodicAlert/SetEnabled', 'POST', { itemsId: id, allow: true }).then(answerOrFailure);
}

function forbidPeriodicAlert(id) {
    ask(AppBase + 'PeriodicAlert/SetEnabled', 'POST', { itemsId: id, allow: false }).then(answerOrFailure);
}
