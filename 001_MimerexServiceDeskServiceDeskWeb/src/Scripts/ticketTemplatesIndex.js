// Remove (ticket templates selected): TicketTemplates/Delete of the selected templates (a template in use as a
// service's default stays); where rules of automatic ticket creation use them (TicketTemplates/AreUsedByAnyRelatedTicketRule),
// asked first; the list reloaded.
function removeTemplates() {
    var ids = selectedKeys().join(',');
    ask(AppBase + 'TicketTemplates/AreUsedByAnyRelatedTicketRule', 'POST', { ids: ids })
        .then(function (response) { return response.json(); })
        .then(function (used) {
            if (used && !confirm('Rules of automatic ticket creation use these templates. Do you want to remove them?')) return;
            ask(AppBase + 'TicketTemplates/Delete', 'POST', { ids: ids }).then(showAnswer);
        });
}

// Restore removed (ticket templates selected): TicketTemplates/Restore of the selected templates; the list reloaded.
function restoreTemplates() {
    ask(AppBase + 'TicketTemplates/Restore', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
}
