// The commands for the tickets chosen in a list (Command.cs, CommandsForActions: links to "CommandsForAction" whose
// class names the job). A click does the job of its class through the Tickets action that does it, for the chosen
// tickets (selectedTickets: their keys joined by commas), in the command's window (its target) where it opens a page.

// A job whose action answers JSON (Tickets/Remove, RestoreRemoved, MarkAsRead, MarkAsUnread): posted, then the page
// again, or only the tickets' rows again where rowsOnly and the list can show one row again (grid.js).
function ticketsJob(action, tickets, rowsOnly) {
    ask(AppBase + 'Tickets/' + action, 'POST', { selectedTickets: tickets }).then(function (response) {
        if (!rowsOnly || !response.ok || !gridRefreshRows(tickets.split(','))) showAnswer(response);
    });
}

// A job whose action answers its form (Mode tickets: Resolve, Reopen, Edit, Deadline, MoveToService, Assign, Act; one
// ticket goes to the ticket's own form): the browser goes there with the job's own fields.
function ticketsForm(action, tickets, target, fields) {
    var posted = { selectedTickets: tickets, Mode: 'tickets' };
    Object.keys(fields || {}).forEach(function (name) { posted[name] = fields[name]; });
    postAndGo(AppBase + 'Tickets/' + action, posted, target);
}

// Take this (Tickets/TakeThis, a GET): the confirmation for several tickets (content) in the popup, whose post takes
// them; one ticket is taken by the ticket's own Take this, whose address the answer names (takeThisUrl, TakeThisControl).
function ticketsTakeThis(tickets) {
    ask(AppBase + 'Tickets/TakeThis?selectedTickets=' + encodeURIComponent(tickets))
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.takeThisUrl) TakeThisControl(answer.takeThisUrl); else showPopup(answer.content);
        });
}

// Each command's class and its job (tickets: the chosen tickets' ids; target: the command's window).
var ticketsMultiselect = {
    MarkAsReadMultiselect: function (tickets) { ticketsJob('MarkAsRead', tickets, true); },
    MarkAsUnreadMultiselect: function (tickets) { ticketsJob('MarkAsUnread', tickets, true); },
    MergeMultiselect: function (tickets, target) {
        window.open(AppBase + 'Tickets/Merge?selectedTickets=' + encodeURIComponent(tickets), target || '_self');
    },
    RestoreRemovedMultiselect: function (tickets) { ticketsJob('RestoreRemoved', tickets); },
    RestoreRemovedInNavbarMultiselect: function (tickets) { ticketsJob('RestoreRemoved', tickets); },
    RemoveMultiselect: function (tickets) { if (confirm('Remove the chosen tickets?')) ticketsJob('Remove', tickets); },
    AssignToSolverMultiselect: function (tickets, target) { ticketsForm('Assign', tickets, target); },
    ReturnToOperatorMultiselect: function (tickets, target) { ticketsForm('Assign', tickets, target, { returnToMainSolver: true }); },
    ResolveMultiselect: function (tickets, target) { ticketsForm('Resolve', tickets, target); },
    ReopenMultiselect: function (tickets, target) { ticketsForm('Reopen', tickets, target); },
    EditMultiselect: function (tickets, target) { ticketsForm('Edit', tickets, target); },
    DeadlineMultiselect: function (tickets, target) { ticketsForm('Deadline', tickets, target); },
    MoveToServiceMultiselect: function (tickets, target) { ticketsForm('MoveToService', tickets, target); },
    SendMessageMultiselect: function (tickets, target) { ticketsForm('Act', tickets, target, { type: 'Email' }); },
    NewActMultiselect: function (tickets, target) { ticketsForm('Act', tickets, target, { type: 'Note' }); },
    TakeThisMultiselect: function (tickets) { ticketsTakeThis(tickets); }
};

// A click on one of these commands: its link is not followed; its job is done for the chosen tickets, if any.
document.addEventListener('click', function (event) {
    var command = event.target.closest('a.command');
    var job = command && Object.keys(ticketsMultiselect).filter(function (name) { return command.classList.contains(name); })[0];
    if (!job) return;
    event.preventDefault();
    var tickets = selectedKeys();
    if (tickets.length) ticketsMultiselect[job](tickets.join(','), command.getAttribute('target'));
});

// Tag of the chosen tickets (the tag form of the list's commands, Tickets/SetTag, rendered without a ticket): the form
// posts the chosen tickets (selectedTickets) with its tag, then the page again.
document.addEventListener('submit', function (event) {
    var form = event.target;
    if (!/\/Tickets\/SetTag$/.test(form.getAttribute('action')) || form.elements.selectedTickets.value) return;
    event.preventDefault();
    form.elements.selectedTickets.value = selectedKeys().join(',');
    ask(form.action, 'POST', new FormData(form)).then(showAnswer);
});
