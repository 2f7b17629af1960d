// The commands of the rules for received messages (ReceivedMessageRules, ReceivedMessageRule/Index?ruleId=5).

// The processing order of the selected rules: the list shows them in that order (its rows' places), a rule's detail
// in its second field.
function rulePositions() {
    var rows = Array.prototype.slice.call(document.querySelectorAll('table.grid tr[data-key]'));
    if (!rows.length) return [document.querySelectorAll('dl.detail-fields dd')[1].textContent.trim()];
    return selectedRows().map(function (row) { return rows.indexOf(row) + 1; }).filter(function (position) { return position; });
}

// Remove of the selected rules (or the detail's): ReceivedMessageRules/RemoveRules with their positions, then the list.
function removeRules() {
    ask(AppBase + 'ReceivedMessageRules/RemoveRules', 'POST', { ids: selectedKeys().join(',') || routeValue('ruleId'), orders: rulePositions().join(',') })
        .then(function () { location.href = AppBase + 'ReceivedMessageRules'; });
}

// Up (up true) or Down of the selected rule: ReceivedMessageRule/MoveUp or MoveDown of its position, then the list again.
function moveRule(up) {
    ask(AppBase + 'ReceivedMessageRule/' + (up ? 'MoveUp' : 'MoveDown'), 'POST', { position: rulePositions()[0] }).then(showAnswer);
}
