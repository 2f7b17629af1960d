// Remove (ticket templates selected): TicketTemplates/Delete of the selected templates (a template in use as a
// service's default stays); the list reloaded.
function removeTemplates() {
    ask(AppBase + 'TicketTemplates/Delete', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
}

// Restore removed (ticket templates selected): TicketTemplates/Restore of the selected templates; the list reloaded.
function restoreTemplates() {
    ask(AppBase + 'TicketTemplates/Restore', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
}
