// New state (a process's workflow as a list, Process/Workflow): the state form Process/EditState of a new state of
// the page's process.
function createState() {
    location.href = AppBase + 'Process/EditState?processId=' + routeValue('id') + '&stateId=0';
}

// Up / Down (a state of the workflow's list, Process/Workflow): the state changes places with the one before or after it
// in its band, and the bands' order is posted (Process/MoveStates: each band's states' ids in their places, as
// NormalStates[i].Id, AfterResolvedStates[i].Id and UnusualStates[i].Id); the page reloaded.
function moveState(button, down) {
    var state = button.closest('li[data-band]'), other = down ? state.nextElementSibling : state.previousElementSibling;
    if (!other || other.getAttribute('data-band') !== state.getAttribute('data-band')) return;
    state.parentNode.insertBefore(down ? other : state, down ? state : other);
    var fields = {}, places = {};
    state.parentNode.querySelectorAll('li[data-band]').forEach(function (item) {
        var band = item.getAttribute('data-band'), place = places[band] = (places[band] || 0) + 1;
        fields[band + '[' + (place - 1) + '].Id'] = item.getAttribute('data-id');
    });
    ask(AppBase + 'Process/MoveStates', 'POST', fields).then(showAnswer);
}

// Remove (a state of the list): asked of Process/CanDeleteState first (a state that approval states go to stays: they are
// named), then confirmed and removed (Process/DeleteState); the page reloaded.
function deleteState(button) {
    var id = button.closest('li[data-id]').getAttribute('data-id');
    ask(AppBase + 'Process/CanDeleteState?id=' + id)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (!answer.ok) alert('Approval states go to this state: ' + answer.message);
            else if (confirm('Do you want to remove the state?')) ask(AppBase + 'Process/DeleteState?id=' + id).then(showAnswer);
        });
}
