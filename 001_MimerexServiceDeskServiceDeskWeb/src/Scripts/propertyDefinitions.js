var gridHelper = window.gridHelper || {};
var propertyDefinitionSecurityHelper = window.propertyDefinitionSecurityHelper || {};

// Remove (property definitions): the selected definitions removed (PropertyDefinition/Delete answers success true
// when one of them could not be removed).
gridHelper.deleteProperty = function () {
    ask(AppBase + 'PropertyDefinition/Delete', 'POST', { idsToDelete: selectedKeys() })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.success) alert('This item cannot be removed.');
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
