// The ticket of the page: an act's page links to it (Act/Index), a ticket's page is it (Ticket/{id}).
function pageTicketId() {
    var ticket = document.querySelector('.act a[href*="Ticket"]');
    return ticket ? ticket.getAttribute('href').split('/').pop() : routeValue('id');
}

// Remove act (ActFromDiary, EditActGroup: deleteAct(id, deleteSucceededCallback, true)): the act removed
// (Act/Delete answers 204, or an error status); then the callback is called with the act's id.
function deleteAct(actId, succeeded) {
    ask(AppBase + 'Act/Delete', 'POST', { actId: actId }).then(function (response) {
        if (!response.ok) { answerOrFailure(response); return; }
        if (typeof succeeded === 'function') succeeded(actId); else location.reload();
    });
}

// After an act was removed: on the act's own page (Act/Index) its ticket is shown (the page's link to it), else the
// page is reloaded.
function deleteSucceededCallback() {
    var ticket = document.querySelector('.act a[href*="Ticket"]');
    if (ticket) location.href = ticket.href; else location.reload();
}

// Mark as unread (ActFromDiary): nothing marks one act unread, so the act's ticket is marked unread for the
// person (Tickets/MarkAsUnread); then the page is reloaded.
function markAsUnRead() {
    ask(AppBase + 'Tickets/MarkAsUnread', 'POST', { selectedTickets: pageTicketId() }).then(answerOrFailure);
}

// The work time part of an act's form (Act/New and Edit, Tickets/Act: .cost): shown where the act's author (From)
// has the work time role (Act/CostVisible, asked when the author changes), and the author's work time not reported
// yet on the act's day offered (Person/NonReportedTime, as the form opens and when the author or the day changes: the
// browser's offset to UTC, the act being edited left out), a click putting it into the work time.
function actAuthor(form) {
    return form.querySelector('[name="liActFromPersonId"], [name="Act.liActFromPersonId"]');
}
function nonReportedTime(form) {
    var author = actAuthor(form), hint = form.querySelector('.non-reported-time');
    var day = form.querySelector('[name="DatetimeOfCreate.RfcLocalDate"], [name="dateAct.RfcLocalDate"]'), act = form.querySelector('[name="actId"]');
    if (!author || !author.value || !hint) return;
    ask(AppBase + 'Person/NonReportedTime', 'POST', { id: author.value, date: day ? day.value : '', utcOffset: new Date().getTimezoneOffset(), ignoreAct: act ? act.value : '' })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            hint.textContent = answer.nonReportedTime;
            hint.hidden = !answer.nonReportedTime;
        });
}
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('form .cost').forEach(function (cost) { nonReportedTime(cost.form || cost.closest('form')); });
});
document.addEventListener('change', function (event) {
    var form = event.target.form;
    if (!form || !form.querySelector('.cost')) return;
    if (event.target === actAuthor(form) && event.target.value) {
        var cost = form.querySelector('.cost');
        ask(AppBase + 'Act/CostVisible?personId=' + event.target.value)
            .then(function (response) { return response.json(); })
            .then(function (answer) { cost.hidden = cost.disabled = !answer.visible; });
    }
    if (event.target === actAuthor(form) || /^(DatetimeOfCreate|dateAct)\.RfcLocalDate$/.test(event.target.name)) nonReportedTime(form);
});
document.addEventListener('click', function (event) {
    if (!event.target.matches('.non-reported-time')) return;
    event.target.form.querySelector('[name="Cost.WorkTimeText"]').value = event.target.textContent;
});
