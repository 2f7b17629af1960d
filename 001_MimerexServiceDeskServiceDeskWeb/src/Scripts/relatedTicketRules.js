var gridHelper = window.gridHelper || {};

// New rule (a state's automatic creation of related tickets): the rule's form (Process/EditRelatedTicketRule) for
// the page's state, which goes back to the rules when saved.
gridHelper.newRule = function () {
    location.href = AppBase + 'Process/EditRelatedTicketRule?stateId=' + routeValue('stateId');
};

// Edit (related ticket rules): the selected rule's form.
gridHelper.editRule = function () {
    location.href = AppBase + 'Process/EditRelatedTicketRule?stateId=' + routeValue('stateId') + '&ruleId=' + selectedKeys()[0];
};

// Remove (related ticket rules): the selected rules removed (Process/DeleteRelatedTicketRules takes their ids as one text).
gridHelper.deleteRules = function () {
    ask(AppBase + 'Process/DeleteRelatedTicketRules', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
};

// The rule's form (Process/EditRelatedTicketRule).
function ruleForm() {
    return document.querySelector('form[action*="Process/EditRelatedTicketRule"]');
}

// Edit by Copy values: the chosen template's fields (Process/EditRuleCopyColumns of CopyColumnsJson, the state and the
// template), ticked where the new ticket takes the value of the ticket's; OK writes them back into CopyColumnsJson and the
// ticked ones' titles beside it.
function editRuleCopyColumns() {
    var form = ruleForm();
    askDialog(AppBase + 'Process/EditRuleCopyColumns?columns=' + encodeURIComponent(form.CopyColumnsJson.value) +
        '&ticketStateId=' + form.TicketStateId.value + '&ticketTemplateId=' + form.TicketTemplateId.value, function (dialog) {
        var columns = Array.prototype.map.call(dialog.querySelectorAll('input[name="ToCopy"]'), function (box) {
            return { ColumnId: +box.value, Title: box.parentNode.textContent.trim(), ToCopy: box.checked };
        });
        form.CopyColumnsJson.value = JSON.stringify(columns);
        form.querySelector('.copy-columns').textContent = columns.filter(function (column) { return column.ToCopy; })
            .map(function (column) { return column.Title; }).join(', ');
    });
}

// A template chosen on the rule's form: its Edit link shown where the person manages the template's service
// (Process/GetSectionIdAndUserRights), and the values to copy chosen again for its fields.
document.addEventListener('change', function (event) {
    var form = ruleForm();
    if (!form || event.target !== form.TicketTemplateId || !form.TicketTemplateId.value) return;
    ask(AppBase + 'Process/GetSectionIdAndUserRights?ticketTemplateId=' + form.TicketTemplateId.value)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            var link = form.querySelector('.edit-template');
            link.href = AppBase + 'TicketTemplate/Edit/' + form.TicketTemplateId.value;
            link.hidden = !answer.rights;
            editRuleCopyColumns();
        });
});
