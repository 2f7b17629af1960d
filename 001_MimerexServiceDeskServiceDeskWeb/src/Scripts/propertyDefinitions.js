var gridHelper = window.gridHelper || {};
var propertyDefinitionSecurityHelper = window.propertyDefinitionSecurityHelper || {};

// Remove (property definitions): the selected definitions removed (PropertyDefinition/Delete answers success false
// when one of them could not be removed).
gridHelper.deleteProperty = function () {
    ask(AppBase + 'PropertyDefinition/Delete', 'POST', { idsToDelete: selectedKeys() })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (!answer.success) alert('This item cannot be removed.');
            location.reload();
        });
};

// Add (a property definition's security): a new right's form (PropertyDefinition/EditSecurityRight) in the popup.
propertyDefinitionSecurityHelper.addRight = function () {
    openPopup(null, AppBase + 'PropertyDefinition/EditSecurityRight?kindId=' + routeValue('id') + '&kindRightId=0');
};

// Edit (a property definition's security): the selected right's form in the popup.
propertyDefinitionSecurityHelper.editRight = function () {
    openPopup(null, AppBase + 'PropertyDefinition/EditSecurityRight?kindId=' + routeValue('id') + '&kindRightId=' + selectedKeys()[0]);
};

// Remove (a property definition's security): the selected rights removed.
propertyDefinitionSecurityHelper.deleteRight = function () {
    ask(AppBase + 'PropertyDefinition/DeleteSecurityRights', 'POST', { ids: selectedKeys() }).then(showAnswer);
};

// Object kinds (a property's value check, the RequiredClasses picker): the kinds whose templates carry the property
// (PropertyDefinition/PropertyDefinitionClasses) in a dialog, those of the field checked; the checked kinds' ids go
// into the field, which fires change (the picker shows their names).
function chooseRequiredClasses(field, kindId) {
    ask(AppBase + 'PropertyDefinition/PropertyDefinitionClasses?kindId=' + kindId)
        .then(function (response) { return response.text(); })
        .then(function (html) {
            var dialog = document.createElement('dialog'), ids = field.value.split(',');
            dialog.innerHTML = html + '<form method="dialog"><button class="btn-primary">OK</button></form>';
            document.body.appendChild(dialog);
            var boxes = dialog.querySelectorAll('tr[data-key] input.grid-select');
            boxes.forEach(function (box) { box.checked = ids.indexOf(box.closest('tr').getAttribute('data-key')) >= 0; });
            dialog.addEventListener('close', function () {
                field.value = Array.prototype.filter.call(boxes, function (box) { return box.checked; })
                    .map(function (box) { return box.closest('tr').getAttribute('data-key'); }).join(',');
                field.dispatchEvent(new Event('change', { bubbles: true }));
                dialog.remove();
            });
            dialog.showModal();
        });
}

// Data type (an existing property definition's form, data-backup-question): a change to a number (3) or a date (2)
// converts the property's values and keeps the old ones in a new property, which PropertyDefinition/GetBackUpName
// names; the person is asked first, and the type goes back when he says no.
document.addEventListener('change', function (event) {
    var select = event.target, form = select.form;
    if (!select.matches('select[data-backup-question]') || !/^[23]$/.test(select.value) || select.value === form.OldDataTypeId.value) return;
    ask(AppBase + 'PropertyDefinition/GetBackUpName?kindId=' + form.Id.value)
        .then(function (response) { return response.json(); })
        .then(function (name) {
            if (!confirm(select.getAttribute('data-backup-question').replace('{0}', name))) select.value = form.OldDataTypeId.value;
        });
});
