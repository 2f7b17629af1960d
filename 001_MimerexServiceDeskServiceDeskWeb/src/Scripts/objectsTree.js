// The objects tree (Views/AM/Objects/Index and Views/ObjectsTree/_NodesTree: .treeContainer, an object li[data-id],
// the chosen one li.selected) and its commands, $('.treeContainer').assetObjectsTree(command), each on the chosen
// object.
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
        // Copy: the chosen object is kept for Paste, which its commands then offer.
        CopyObject: function (objectId) {
            sessionStorage.setItem('copiedObjectId', objectId);
            chooseTreeObject(document.querySelector('.treeContainer li.selected[data-id]'));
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

    // An object of Objects/ExpandTree's answer as the page shows one: its expander where it has children, icon, name
    // (its detail's link), kind and the required property alert's mark.
    function treeNode(item, alertTitle) {
        var li = $('<li>').attr({ 'data-id': item.id, 'data-parent': item.pId });
        if (item.isParent) li.append($('<button type="button" class="expander">').text('+'));
        return li.append($('<img alt="">').attr('src', item.icon), ' ', $('<a>').attr('href', AppBase + 'Object/Index/' + item.id).text(item.name),
            ' ', $('<span class="class">').text(item.className), ' ',
            $('<span class="required-property-alert">').attr('title', alertTitle).prop('hidden', !item.requiredPropertyAlert || item.hideRequiredPropertyAlert).text('!'));
    }

    // The children of an object put under it (Objects/ExpandTree of the tree's data-expand with nodeId).
    function expand(li) {
        var tree = li.closest('.treeContainer');
        return ask(tree.attr('data-expand') + '&nodeId=' + li.attr('data-id'))
            .then(function (response) { return response.json(); })
            .then(function (items) {
                var title = tree.find('.required-property-alert').attr('title');
                li.children('ul').remove();
                li.append($('<ul>').append(items.map(function (item) { return treeNode(item, title); })));
                li.children('.expander').text('-');
            });
    }

    // An expander: the object's children shown (asked for the first time) or hidden.
    $(document).on('click', '.treeContainer .expander', function (event) {
        event.stopPropagation();
        var li = $(this).closest('li'), children = li.children('ul');
        if (!children.length) { expand(li); return; }
        children.prop('hidden', !children.prop('hidden'));
        $(this).text(children.prop('hidden') ? '+' : '-');
    });

    // An object's tooltip (Object/GetObjectTreeTooltip: HTML-encoded, lines as <br />), asked on the first hover.
    $(document).on('mouseover', '.treeContainer li[data-id]', function (event) {
        event.stopPropagation();
        var li = this;
        if (li.hasAttribute('title')) return;
        li.setAttribute('title', '');
        ask(AppBase + 'Object/GetObjectTreeTooltip?nodeId=' + li.getAttribute('data-id'))
            .then(function (response) { return response.json(); })
            .then(function (tooltip) {
                var text = document.createElement('textarea');
                text.innerHTML = (tooltip || '').replace(/<br \/>/g, '\n');
                li.setAttribute('title', text.value);
            });
    });

    // A click on an object of the tree (not its link, which opens its detail) chooses it; in the objects tree page's
    // tree (.objects-tree) its commands show.
    $(document).on('click', '.treeContainer li[data-id]', function (event) {
        event.stopPropagation();
        if ($(event.target).closest('a, button').length) return;
        if ($(this).closest('.objects-tree').length) { chooseTreeObject(this); return; }
        $(this).closest('.treeContainer').find('li.selected').removeClass('selected');
        $(this).addClass('selected');
    });

    // The page's object (Objects/Index/5) chosen once the page is shown, its ancestors opened first where the tree
    // doesn't hold it yet (Object/GetParentName: from the root down).
    $(function () {
        var tree = $('.treeContainer[data-selected]');
        var id = tree.attr('data-selected');
        if (!id) return;
        if (tree.find('li[data-id="' + id + '"]').length) { chooseTreeObject(tree.find('li[data-id="' + id + '"]')[0]); return; }
        ask(AppBase + 'Object/GetParentName?nodeId=' + id)
            .then(function (response) { return response.json(); })
            .then(function (parents) {
                return parents.reduce(function (opened, parent) {
                    return opened.then(function () {
                        var li = tree.find('li[data-id="' + parent.Id + '"]');
                        if (li.length && !li.children('ul').length) return expand(li);
                    });
                }, Promise.resolve());
            })
            .then(function () {
                var li = tree.find('li[data-id="' + id + '"]')[0];
                if (li) chooseTreeObject(li);
            });
    });
})(jQuery);

// An object of the tree chosen: marked, and the tree's commands asked for it (Object/GetObjectInfo, a JSON string of
// the object; Ticket/GetCommands of ObjectsTreeIndex with its helper: the object, its kind, whether a template, its
// parent, the object copied for Paste, and its own commands in the context menu) in the commands' place.
function chooseTreeObject(li) {
    $(li).closest('.treeContainer').find('li.selected').removeClass('selected');
    $(li).addClass('selected');
    return ask(AppBase + 'Object/GetObjectInfo?objectId=' + li.getAttribute('data-id'))
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            var info = JSON.parse(answer);
            return ask(AppBase + 'Ticket/GetCommands', 'POST', {
                type: 'ObjectsTreeIndex',
                param1: JSON.stringify({ ObjectIds: [info.ObjectId], ClassIds: [info.ClassId], IsTemplate: info.IsTemplate, ParentObjectId: info.ParentObjectId,
                    CopiedObjectId: sessionStorage.getItem('copiedObjectId'), ShowCommandsInContextMenu: true })
            });
        })
        .then(function (response) { return response.text(); })
        .then(function (html) {
            var nav = document.querySelector('nav.commands');
            if (nav) nav.outerHTML = html;
        });
}

// An object of the tree shown again after its properties changed (the name, Object/GetObjectName; the required
// property alert's mark, Object/IsRequiredPropertyAlertActive), where the page's tree holds it.
function refreshTreeObject(id) {
    var li = $('.treeContainer li[data-id="' + id + '"]');
    if (!li.length) return;
    ask(AppBase + 'Object/GetObjectName?nodeId=' + id).then(function (response) { return response.json(); })
        .then(function (name) { li.children('a').text(name); });
    ask(AppBase + 'Object/IsRequiredPropertyAlertActive?nodeId=' + id).then(function (response) { return response.json(); })
        .then(function (alert) { li.children('.required-property-alert').prop('hidden', !alert); });
}
