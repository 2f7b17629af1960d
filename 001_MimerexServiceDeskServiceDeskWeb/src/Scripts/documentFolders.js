// The document folders (DocumentFolders) and a folder's rights (DocumentFolder/FolderRights/{id}), in the forms
// that DocumentFolder renders (their posts answer 1 when saved, else the form with its errors).
var gridHelper = window.gridHelper || {};

// New folder.
gridHelper.addDocumentFolder = function () {
    openPopup(null, AppBase + 'DocumentFolder/Edit');
};

// Properties: the selected folder.
gridHelper.editDocumentFolder = function () {
    openPopup(null, AppBase + 'DocumentFolder/Edit?id=' + selectedKeys()[0]);
};

// Security: the rights of the selected folder.
gridHelper.documentFolderRights = function () {
    location.href = AppBase + 'DocumentFolder/FolderRights/' + selectedKeys()[0];
};

// Remove: the selected folders (the answer says when they can't be removed); then the list is reloaded.
gridHelper.deleteDocumentFolder = function () {
    ask(AppBase + 'DocumentFolder/Delete', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
};

// New right: a right to the page's folder.
gridHelper.createFolderRight = function () {
    openPopup(null, AppBase + 'DocumentFolder/EditFolderRight?documentFolderId=' + routeValue('id'));
};

// Edit: the selected right to the page's folder.
gridHelper.editFolderRight = function () {
    openPopup(null, AppBase + 'DocumentFolder/EditFolderRight?documentFolderId=' + routeValue('id') + '&folderRightId=' + selectedKeys()[0]);
};

// Remove: the selected rights; then the list is reloaded.
gridHelper.deleteFolderRight = function () {
    ask(AppBase + 'DocumentFolder/DeleteFolderRight', 'POST', { ids: selectedKeys().join(',') }).then(answerOrFailure);
};
