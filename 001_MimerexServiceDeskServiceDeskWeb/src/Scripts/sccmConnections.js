// The MS SCCM connections (SettingsAM/SccmConnections), in SccmConnection's form as a popup (isPopup).
var gridHelper = window.gridHelper || {};

// New connection.
gridHelper.newSccmConnection = function () {
    openPopup(null, AppBase + 'SccmConnection/Edit?isPopup=true');
};

// Edit: the selected connection.
gridHelper.editSccmConnection = function () {
    openPopup(null, AppBase + 'SccmConnection/Edit?isPopup=true&id=' + selectedKeys()[0]);
};

// Remove: the selected connections (SccmConnection/Delete answers a failure by its status); then the list is
// reloaded.
gridHelper.deleteSccmConnections = function () {
    ask(AppBase + 'SccmConnection/Delete', 'POST', { itemsId: selectedKeys().join(',') }).then(answerOrFailure);
};
