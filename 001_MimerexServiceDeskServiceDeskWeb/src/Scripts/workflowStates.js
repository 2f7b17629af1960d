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
            else if (confirm('Do you want to remove the state?')) ask(AppBase + 'Process/DeleteState', 'POST', { id: id }).then(showAnswer);
        });
}

// The state's form (Process/EditState).
function stateForm() {
    return document.querySelector('form[action*="Process/EditState"]');
}

// Edit by Allowed: the process's other states (Process/EditAllowedStates, those of AllowedStatesIds checked); OK writes the
// checked ones' ids into AllowedStatesIds and their names beside Allowed.
function editAllowedStates() {
    var form = stateForm();
    askDialog(AppBase + 'Process/EditAllowedStates?statesIds=' + encodeURIComponent(form.AllowedStatesIds.value) +
        '&processId=' + form.TicketTypeId.value + '&stateId=' + form.StateId.value, function (dialog) {
        var rows = selectedRows(dialog);
        form.AllowedStatesIds.value = rows.map(function (row) { return row.getAttribute('data-key'); }).join(',');
        form.querySelector('.allowed-states').textContent = rows.map(function (row) { return row.textContent.trim(); }).join(', ');
    });
}

// Edit by Mandatory column: the state's columns (Process/EditMandatoryColumns of MandatoryColumnsJson, the required ones
// ticked); OK writes each column's Mandatory back into MandatoryColumnsJson and the ticked ones' titles beside it.
function editMandatoryColumns() {
    var form = stateForm();
    askDialog(AppBase + 'Process/EditMandatoryColumns?columns=' + encodeURIComponent(form.MandatoryColumnsJson.value), function (dialog) {
        var columns = JSON.parse(form.MandatoryColumnsJson.value);
        columns.forEach(function (column) {
            column.Mandatory = !!dialog.querySelector('input[name="Mandatory"][value="' + column.ColumnId + '"]:checked');
        });
        form.MandatoryColumnsJson.value = JSON.stringify(columns);
        form.querySelector('.mandatory-columns').textContent = columns.filter(function (column) { return column.Mandatory; })
            .map(function (column) { return column.Title; }).join(', ');
    });
}

// Edit by a message (to the requester, or to the approver: isApproval): the message with its default text and the variables
// it may hold (Process/EditMessageTemplate; a variable chosen goes in at the caret, Default puts the default text); OK writes
// the text and the Default flag back into the form's fields.
function editMessageTemplate(isApproval) {
    var form = stateForm(), flag = form.querySelector('input[type="checkbox"][name="' +
        (isApproval ? 'UseDefaultMessageTemplate' : 'UseDefaultNotificationForRequesterTemplate') + '"]');
    var text = form[isApproval ? 'CustomMessageForApproverTemplate' : 'CustomNotificationForRequesterTemplate'];
    askDialog(AppBase + 'Process/EditMessageTemplate?messageTemplate=' + encodeURIComponent(text.value) + '&stateId=' +
        form.StateId.value + '&isDefault=' + flag.checked + '&isApproval=' + isApproval, function (dialog) {
        text.value = dialog.querySelector('[name="Message"]').value;
        flag.checked = dialog.querySelector('input[type="checkbox"][name="UseDefaultMessage"]').checked;
    });
}
document.addEventListener('change', function (event) {
    var template = event.target.closest('.message-template');
    if (!template) return;
    var message = template.querySelector('[name="Message"]');
    if (event.target.matches('select.variables')) {
        message.setRangeText(event.target.value, message.selectionStart, message.selectionEnd, 'end');
    } else if (event.target.name === 'UseDefaultMessage' && event.target.checked) {
        message.value = template.querySelector('[name="DefaultMessage"]').value;
    }
});

// Automatic assignment ticked on the state's form: the process's state of automatic assignment stops being one
// (Process/GetUsedAssignedState), and where New has no transition to this state one is added
// (Process/ValidateStateCanFollowNew); Automatic closing ticked (the Resolved state): the states between Resolved and
// Closed go before Resolved (Process/IsThereStateBetweenResolvedAndClosed). Each is said first, and the box unticked when
// the person does not agree.
document.addEventListener('change', function (event) {
    var box = event.target, form = stateForm();
    if (!form || box.form !== form || !box.checked || (box.name !== 'FirstAssing' && box.name !== 'CloseAfterSolution')) return;
    var json = function (response) { return response.json(); };
    var query = '?processId=' + form.TicketTypeId.value + '&stateId=' + form.StateId.value;
    var asked = box.name === 'FirstAssing'
        ? Promise.all([ask(AppBase + 'Process/GetUsedAssignedState' + query).then(json), ask(AppBase + 'Process/ValidateStateCanFollowNew' + query).then(json)])
            .then(function (answers) {
                return [answers[0].result && '"' + answers[0].result + '" stops being the state of automatic assignment.',
                    answers[1].result && 'A transition from "' + answers[1].result + '" to this state will be added.'];
            })
        : ask(AppBase + 'Process/IsThereStateBetweenResolvedAndClosed?typeId=' + form.TicketTypeId.value).then(json)
            .then(function (between) { return [between && 'The states between Resolved and Closed will be moved before Resolved.']; });
    asked.then(function (said) {
        said = said.filter(Boolean);
        if (said.length && !confirm(said.join('\n'))) box.checked = false;
    });
});

// The state's count of rules of automatic ticket creation, asked again (Process/GetDisplayRelatedRules) when the person comes
// back from the rules' page.
window.addEventListener('focus', function () {
    var line = document.querySelector('[data-related-rules]');
    if (!line) return;
    ask(line.getAttribute('data-related-rules')).then(function (response) { return response.json(); }).then(function (rules) {
        line.querySelector('a').textContent = rules.count;
        line.querySelector('span').textContent = rules.state;
    });
});
