// The commands of the processes (Processes/Index, Process/Index/5).

// New process: its form (Process/New) in the popup.
function newProcess() {
    return openPopup(null, AppBase + 'Process/New');
}

// Properties of the process: its form (the command's Process/Edit address) in the popup.
function ShowModalWindow(url) {
    return openPopup(null, url);
}

// Remove of the process (the page's or the selected one): Process/Delete, then the processes' list.
function deleteProcess() {
    ask(AppBase + 'Process/Delete', 'POST', { id: selectedKeys()[0] || routeValue() })
        .then(function () { location.href = AppBase + 'Processes'; });
}
