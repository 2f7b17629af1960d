// The commands of the processes (Processes/Index, Process/Index/5).

// New process: its form (Process/New) in the popup.
function newProcess() {
    return openPopup(null, AppBase + 'Process/New');
}

// Properties of the process: its form (the command's Process/Edit address) in the popup.
function ShowModalWindow(url) {
    return openPopup(null, url);
}

// Remove of the process (the page's or the selected one): its kind asked first (Process/GetProcessType): a system process
// is refused; one that services use is removed with its services moved to the default process (useDefaultProcess) when
// the person agrees, an unused one when confirmed (Process/Delete); then the processes' list.
function deleteProcess() {
    var id = selectedKeys()[0] || routeValue();
    ask(AppBase + 'Process/GetProcessType?id=' + id)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.processType === 'SystemTicketType') { alert('A system process cannot be removed.'); return; }
            var used = answer.processType === 'CustomTicketTypeUsed';
            if (!confirm(used ? 'Services use this process. Do you want to remove it and move its services to the default process?'
                : 'Do you want to remove the process?')) return;
            ask(AppBase + 'Process/Delete', 'POST', { id: id, useDefaultProcess: used })
                .then(function () { location.href = AppBase + 'Processes'; });
        });
}
