// Insert work (the attendance month report): the form Attendance/InsertWork of the report's person, month and year
// (day 0: today's day), in a popup.
function insertWork() {
    var form = document.querySelector('input[name="personId"]').form;
    openPopup(null, AppBase + 'Attendance/InsertWork?personId=' + form.personId.value + '&day=0&month=' + form.month.value + '&year=' + form.year.value);
}

// Insert time off (the attendance month report): the form Attendance/InsertTimeOff of the report's person, month and
// year (day 0: today's day), in a popup.
function insertDayOff() {
    var form = document.querySelector('input[name="personId"]').form;
    openPopup(null, AppBase + 'Attendance/InsertTimeOff?personId=' + form.personId.value + '&day=0&month=' + form.month.value + '&year=' + form.year.value);
}

// Add (the overtime corrections of a person, Attendance/OvertimeDisposal): the form Attendance/AddOvertimeDisposal
// of the page's person, in a popup.
function addOvertime() {
    openPopup(null, AppBase + 'Attendance/AddOvertimeDisposal?personId=' + routeValue('personId'));
}

// Edit (an overtime correction selected): the form Attendance/EditOvertimeDisposal of the correction, in a popup.
function editOvertime() {
    openPopup(null, AppBase + 'Attendance/EditOvertimeDisposal?overtimeDisposalId=' + selectedKeys()[0]);
}

// Remove (an overtime correction selected): Attendance/RemoveOvertimeDisposal of the correction; the page reloaded.
function removeOvertime() {
    ask(AppBase + 'Attendance/RemoveOvertimeDisposal', 'POST', { overtimeDisposalId: selectedKeys()[0] }).then(showAnswer);
}

// The month report's overview (data-overview: its Attendance/Overview?personId=&month=&year=) asked again in place when
// a popup closes (Insert work, Insert time off), so that its sums follow the change.
function refreshAttendanceOverview() {
    var overview = document.querySelector('[data-overview]');
    if (!overview) return;
    ask(overview.getAttribute('data-overview'))
        .then(function (response) { return response.text(); })
        .then(function (html) { overview.innerHTML = html; });
}
document.addEventListener('close', function (event) {
    if (event.target.id === 'popup') refreshAttendanceOverview();
}, true);
