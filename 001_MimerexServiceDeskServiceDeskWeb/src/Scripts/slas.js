// The commands of the SLAs (Slas/Index, Sla/Index?slaId=5) and of an SLA's rules for sending warnings
// (SlaAlertRules/Index?slaId=5).

// Remove of the SLA or the selected SLAs: the form that names the SLA replacing them (Sla/RemoveAndReplace) in the popup.
function removeSla(slaIds) {
    var isDetail = !document.querySelector('table.grid');
    return openPopup(null, AppBase + 'Sla/RemoveAndReplace?slaIds=' + encodeURIComponent(slaIds || selectedKeys().join(','))
        + '&isDetail=' + isDetail + '&multiSelect=' + !isDetail);
}

// Restore of the removed SLA or the selected SLAs: Sla/Recover, then the page again.
function recoverSla(slaIds) {
    ask(AppBase + 'Sla/Recover', 'POST', { slaIds: slaIds || selectedKeys().join(',') }).then(showAnswer);
}

// New rule of the SLA's warnings: its form (SlaAlertRules/CreateRule) in the popup.
function createRule() {
    return openPopup(null, AppBase + 'SlaAlertRules/CreateRule?slaId=' + routeValue('slaId'));
}

// Edit of the selected warning rule: its form (SlaAlertRules/EditRule) in the popup.
function editRule(ruleId) {
    return openPopup(null, AppBase + 'SlaAlertRules/EditRule?ruleId=' + (ruleId || selectedKeys()[0]));
}

// Remove of the selected warning rules: SlaAlertRules/RemoveRules, which goes back to the SLA's rules.
function removeRule(rulesIds) {
    ask(AppBase + 'SlaAlertRules/RemoveRules', 'POST', { rulesIds: rulesIds || selectedKeys().join(','), ruleSlaId: routeValue('slaId') })
        .then(showAnswer);
}
