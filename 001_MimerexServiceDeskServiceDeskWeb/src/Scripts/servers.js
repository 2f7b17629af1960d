// The servers' list (Servers/Index, AllowForbidDeleteServersGroup): its commands act on the selected servers
// (ServersController's actions take their ids as one comma-separated list); then the page is reloaded.
function allowServers() {
    ask(AppBase + 'Servers/AllowServers', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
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
