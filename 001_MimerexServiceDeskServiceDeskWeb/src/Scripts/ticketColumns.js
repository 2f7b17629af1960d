// Add (a process's ticket columns, Process/TicketColumns): the form Process/NewTicketColumn of the page's process, in
// a popup.
function addTicketColumn() {
    openPopup(null, AppBase + 'Process/NewTicketColumn?processId=' + routeValue('id'));
}

// Delete (ticket columns selected): Process/DeleteTicketColumns of the page's process and the selected columns; the
// page reloaded.
function deleteTicketColumn() {
    ask(AppBase + 'Process/DeleteTicketColumns', 'POST', { processId: routeValue('id'), ids: selectedKeys().join(',') }).then(showAnswer);
}
