// The client half of the performance meter (appSetting PerformanceMeasurement): the answer of an operation that the
// browser measures (solving a ticket, a ticket from an e-mail: Global.asax sends its Mimerex-Performance-* headers,
// ServerDuration only for these) to a request of the site's scripts (ask, from started: the time of the click) is
// kept until the page it leads to is shown; then the time the person waited is posted with the server's values to
// Performance/SaveMeasurement.
function measurePerformance(response, started) {
    var serverDuration = response.headers.get('Mimerex-Performance-ServerDuration');
    if (!serverDuration) return;
    sessionStorage.setItem('performance', JSON.stringify({
        started: started,
        OperationType: response.headers.get('Mimerex-Performance-OperationId'),
        Started: response.headers.get('Mimerex-Performance-OperationStart'),
        ServerDuration: serverDuration,
        Data: JSON.parse(response.headers.get('Mimerex-Performance-OperationData') || '[]')
    }));
}
document.addEventListener('DOMContentLoaded', function () {
    var kept = JSON.parse(sessionStorage.getItem('performance') || 'null');
    if (!kept) return;
    sessionStorage.removeItem('performance');
    // The seconds as the server writes its own (its culture's decimal separator), which the model binder reads.
    var seconds = String((Date.now() - kept.started) / 1000).replace('.', /,/.test(kept.ServerDuration) ? ',' : '.');
    var fields = { OperationType: kept.OperationType, Started: kept.Started, ServerDuration: kept.ServerDuration,
        ClientDuration: seconds, Domain: location.hostname.toLowerCase() };
    kept.Data.forEach(function (data, index) {
        ['DataName', 'IntDataValue', 'TextDataValue'].forEach(function (name) {
            if (data[name] != null) fields['Data[' + index + '].' + name] = data[name];
        });
    });
    ask(AppBase + 'Performance/SaveMeasurement', 'POST', fields);
});
