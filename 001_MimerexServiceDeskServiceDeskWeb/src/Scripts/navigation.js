// The layout's header (Views/Shared/_Layout.cshtml and its menus, Shared/_Menu.cshtml).

// The search box: while one types, the suggestions of RequesterSearch/SuggestSearchItems listed under it, each as a
// link (a group's name as a heading, the last row of a group its More results); Enter opens RequesterSearch/Index.
document.addEventListener('input', function (event) {
    if (!event.target.matches('form.search input[name="searchedText"]')) return;
    var input = event.target, query = input.value, list = input.form.querySelector('.suggestions');
    if (!query.trim()) { list.innerHTML = ''; return; }
    ask(AppBase + 'RequesterSearch/SuggestSearchItems', 'POST', { Type: 'suggestion', Query: query })
        .then(function (response) { return response.json(); })
        .then(function (items) {
            if (input.value !== query) return;
            list.innerHTML = '';
            items.filter(function (item) { return item.Name; }).forEach(function (item) {
                var row = document.createElement('li'), text = item.Url ? document.createElement('a') : document.createElement('strong');
                if (item.Url) text.href = item.Url;
                text.textContent = item.ShortName;
                row.appendChild(text);
                list.appendChild(row);
            });
        })
        .catch(function () { list.innerHTML = ''; });
});

// Start work and Stop work (the personal menu's attendance: Attendance/StartWork, StopWork), then the break command
// that the person's attendance allows now.
function attendanceWork(action) {
    ask(AppBase + 'Attendance/' + action, 'POST').then(showBreakCommand);
    return false;
}

// Start break (with the reason chosen) and Stop break (no reason) of the personal menu's attendance:
// Attendance/FinishCurrentIntervalAndStartNew, then the break command that shows now.
function attendanceBreak(reason) {
    ask(AppBase + 'Attendance/FinishCurrentIntervalAndStartNew', 'POST', { reason: reason }).then(showBreakCommand);
    return false;
}

// Start break or Stop break, as Attendance/ShowStartStopBreak answers for the person's attendance now.
function showBreakCommand() {
    ask(AppBase + 'Attendance/ShowStartStopBreak')
        .then(function (response) { return response.json(); })
        .then(function (state) {
            var start = document.querySelector('.attendance .start-break'), stop = document.querySelector('.attendance .stop-break');
            if (start) start.hidden = !state.showStartBreak;
            if (stop) stop.hidden = !state.isBreakOn;
        });
}

// The welcome notice closed: Person/SetWelcomePageVersion stores the version seen, so it shows no more.
function closeWelcome(button) {
    ask(AppBase + 'Person/SetWelcomePageVersion', 'POST').then(function () { button.parentNode.remove(); });
}

// The session of a signed-in person's page: kept alive (Home/KeepSessionAlive) while one types or clicks, at most
// every five minutes; after the minutes of Home/AutoLogoutMinutes (where above 0) without either, Account/Logout.
document.addEventListener('DOMContentLoaded', function () {
    if (document.body.getAttribute('data-signed-in') !== 'true') return;
    var active = Date.now(), kept = Date.now();
    ['keydown', 'click'].forEach(function (name) {
        document.addEventListener(name, function () {
            active = Date.now();
            if (active - kept < 5 * 60000) return;
            kept = active;
            ask(AppBase + 'Home/KeepSessionAlive', 'POST');
        });
    });
    ask(AppBase + 'Home/AutoLogoutMinutes', 'POST')
        .then(function (response) { return response.json(); })
        .then(function (minutes) {
            if (minutes > 0) setInterval(function () {
                if (Date.now() - active >= minutes * 60000) location.href = AppBase + 'Account/Logout';
            }, 30000);
        })
        .catch(function () { });
});
