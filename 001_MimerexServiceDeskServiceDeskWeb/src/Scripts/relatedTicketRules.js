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
