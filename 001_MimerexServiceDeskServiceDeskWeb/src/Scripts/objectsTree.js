// The objects tree (Views/ObjectsTree/_NodesTree, which ObjectsTreeController renders: .treeContainer, an object
// li[data-id], the chosen one li.selected) and its commands, $('.treeContainer').assetObjectsTree(command), each on
// the chosen object.
(function ($) {
    // A form of the code's popups (openPopup) whose ParentId is the chosen object, set once the form is in the dialog.
    function openWithParent(url, parentId) {
        openPopup(window.event, url);
        var dialog = document.getElementById('popup');
        var loaded = new MutationObserver(function () {
            loaded.disconnect();
            var parent = dialog.querySelector('[name="ParentId"]');
            if (parent && parentId) parent.value = parentId;
        });
        loaded.observe(dialog, { childList: true });
    }

    var commands = {
        // New object: the new object's form (Object/NewObject, posted to Object/CreateNewObject) under the chosen one.
        NewObject: function (objectId) {
            openWithParent(AppBase + 'Object/NewObject', objectId);
        },
        // Load CSV: the CSV import (ImportCSV/SelectFile) into the chosen object.
        ImportCSV: function (objectId) {
            location.href = AppBase + 'ImportCSV/SelectFile?parentObjectId=' + (objectId || 0);
        },
        // New template: the new template's form (ObjectTemplates/Create) under the chosen one.
        NewTemplate: function (objectId) {
            openWithParent(AppBase + 'ObjectTemplates/Create', objectId);
        },
        // Copy: the chosen object is kept for Paste.
        CopyObject: function (objectId) {
            sessionStorage.setItem('copiedObjectId', objectId);
        },
        // Paste: the copied object copied into the chosen one (Object/Paste); its answer (an error's text) shown.
        PasteObject: function (objectId) {
            ask(AppBase + 'Object/Paste', 'POST', { nodeId: sessionStorage.getItem('copiedObjectId'), destinationId: objectId }).then(showAnswer);
        }
    };

    $.fn.assetObjectsTree = function (command) {
        commands[command](this.find('li.selected[data-id]').first().attr('data-id'));
        return this;
    };

    // A click on an object of the tree chooses it.
    $(document).on('click', '.treeContainer li[data-id]', function (event) {
        event.stopPropagation();
        $(this).closest('.treeContainer').find('li.selected').removeClass('selected');
        $(this).addClass('selected');
    });
})(jQuery);
