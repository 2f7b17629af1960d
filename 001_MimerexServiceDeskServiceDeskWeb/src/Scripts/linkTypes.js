var gridHelper = window.gridHelper || {};

// New link type (link types): the link type's form (LinkType/Edit) in the popup.
gridHelper.createNewLinkType = function () {
    openPopup(null, AppBase + 'LinkType/Edit?isPopup=true');
};

// Edit (link types): the selected link type's form in the popup.
gridHelper.editLinkType = function () {
    openPopup(null, AppBase + 'LinkType/Edit?isPopup=true&id=' + selectedKeys()[0]);
};

// Remove (link types): the selected link type removed (LinkType/Delete answers its Data false when it could not be).
gridHelper.deleteLinkType = function () {
    ask(AppBase + 'LinkType/Delete', 'POST', { id: selectedKeys()[0] })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (!answer.Data) alert('This item cannot be removed.');
            location.reload();
        });
};
