// The servers' list (Servers/Index, AllowForbidDeleteServersGroup): its commands act on the selected servers
// (ServersController's actions take their ids as one comma-separated list); then the page is reloaded. Allow asks
// first, where more than one server would then evaluate detections (Servers/GetActiveDetectionCount).
function allowServers() {
    var ids = selectedKeys().join(',');
    ask(AppBase + 'Servers/GetActiveDetectionCount?ids=' + encodeURIComponent(ids))
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.count > 1 && !confirm(answer.count + ' servers will evaluate detections. Do you want to continue?')) return;
            ask(AppBase + 'Servers/AllowServers', 'POST', { ids: ids }).then(answerOrFailure);
        });
}

function forbidServers() {
    ask(AppBase + 'Servers/ForbidServers', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
}

function removeServers() {
    ask(AppBase + 'Servers/RemoveServers', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
}

// A server's network scan (Server/NetScan/{id}): its settings and IP ranges, in the forms that the server's
// actions render (their posts answer 1 when saved, else the form with its errors).
var netScanHelper = window.netScanHelper || {};

// Settings: the scan's settings of the page's server.
netScanHelper.settings = function () {
    openPopup(null, AppBase + 'Server/NetScanSettings?id=' + routeValue('id'));
};

// New range: a new IP range of the page's server.
netScanHelper.addRange = function () {
    openPopup(null, AppBase + 'Server/EditNetScanRange?serverId=' + routeValue('id'));
};

// Edit: the selected range.
netScanHelper.editRange = function () {
    openPopup(null, AppBase + 'Server/EditNetScanRange?serverId=' + routeValue('id') + '&rangeId=' + selectedKeys()[0]);
};

// Remove: the selected ranges; then the page is reloaded.
netScanHelper.deleteRange = function () {
    ask(AppBase + 'Server/DeleteNetScanRange', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
};

// A server's form (Server/Edit): Evaluations at once set above 0 while another approved server already evaluates
// detections (Server/IsDetectionEvalActive) is warned of beside the field.
document.addEventListener('change', function (event) {
    var field = event.target;
    if (field.name !== 'DetEvalCntAtOnce' || !field.form.elements.id) return;
    var warning = fieldWarning(field);
    if (!(Number(field.value) > 0)) return;
    ask(AppBase + 'Server/IsDetectionEvalActive?id=' + field.form.elements.id.value)
        .then(function (response) { return response.json(); })
        .then(function (answer) { if (answer.success) warning.textContent = 'Another server already evaluates detections.'; });
});
