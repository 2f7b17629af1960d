// Remove / Restore removed (a service's commands, Selected section): Section/RemoveOrRecover of the service; a
// refusal's message shown, the page reloaded.
function removeOrRecoverSection(sectionId, removeSection) {
    ask(AppBase + 'Section/RemoveOrRecover', 'POST', { sectionId: sectionId, removeSection: removeSection }).then(showAnswer);
}

var sectionHelper = window.sectionHelper || {};

// Edit (several services selected): the form Sections/EditSections of the selected services, in a popup.
sectionHelper.editMultiple = function () {
    openPopup(null, AppBase + 'Sections/EditSections?sectionsIds=' + selectedKeys().join(','));
};

// Form for new ticket (several services selected): the form editor of the selected services
// (Section/EditFieldsForNewTicketFormInit, no process and no single service).
sectionHelper.editFieldsForNewTicketForm = function () {
    location.href = AppBase + 'Section/EditFieldsForNewTicketFormInit?processId=0&sectionId=0&sectionsIds=' + selectedKeys().join(',');
};

// Rewrite rights (several services selected, the command's helper names them): the form
// Rights/ReplaceAllSectionRights of those services, in a popup.
function replaceMultipleSectionsRights(helper) {
    openPopup(null, AppBase + 'Rights/ReplaceAllSectionRights?sectionId=0&multiSelectedSectionsIds=' + helper.SelectedIds.join(','));
}

// Delete rights (several services selected): Rights/MultipleSectionsRightsDelete of the services; its redirect (the
// services' list) followed.
function removeMultipleSectionsRightsForSection(helper) {
    ask(AppBase + 'Rights/MultipleSectionsRightsDelete', 'POST', { sectionsIds: helper.SelectedIds.join(',') }).then(showAnswer);
}

// Rewrite requesters (several services selected): the form Slas/ReplaceSlasRights of those services, in a popup.
function replaceSlasRightsForSection(helper) {
    openPopup(null, AppBase + 'Slas/ReplaceSlasRights?Id=0&multiSelectedSectionsIds=' + helper.SelectedIds.join(','));
}

// Remove requesters (several services selected): Sections/RemoveSlasRights of the services; the page reloaded.
function removeSlasRightsForSection(helper) {
    ask(AppBase + 'Sections/RemoveSlasRights?sectionsId=' + helper.SelectedIds.join(',')).then(showAnswer);
}

// Tree / Table (the services' display): where the page shows the other one, Sections/ShowSectionAsTreeOrGrid
// switches the person's stored choice, and the page is shown again in it.
function showAsTreeOrGrid(element, asGrid) {
    if (!!document.querySelector('table.grid') === (String(asGrid).toLowerCase() === 'true')) return;
    ask(AppBase + 'Sections/ShowSectionAsTreeOrGrid').then(function () { location.reload(); });
}

// The services' tree (Views/Sections/_SectionsTree): a service's node as the view writes it, from a service of the tree's
// answers (SectionInTree; a "show more" node, showMore, asks for the rest of its parent's services).
function sectionTreeNode(section) {
    var node = document.createElement('li');
    node.setAttribute('data-id', section.id);
    if (section.sectionRemoved) node.className = 'removed';
    if (section.drop) node.setAttribute('data-drop', '');
    node.innerHTML = section.showMore ? '<button type="button" class="tree-more"></button>'
        : (section.isParent ? '<button type="button" class="tree-toggle">+</button> ' : '') + '<a></a>';
    node.lastChild.textContent = section.name;
    if (section.id > 0) { node.lastChild.href = AppBase + 'Section/SectionDetail/' + section.id; node.draggable = true; }
    return node;
}

// A service's toggle in the tree: the services under it (Sections/ExpandSectionsTree) shown, or hidden again; "show more"
// asks for the rest of them (loadNextChildren).
document.addEventListener('click', function (event) {
    var button = event.target.closest('.sections-tree .tree-toggle, .sections-tree .tree-more');
    if (!button) return;
    var node = button.closest('li'), more = button.classList.contains('tree-more');
    var parent = more ? node.parentNode.closest('li') : node, list = parent.querySelector(':scope > ul');
    if (!more && list) { list.remove(); return; }
    ask(AppBase + 'Sections/ExpandSectionsTree?showRemoved=false&sectionId=' + parent.getAttribute('data-id') + (more ? '&loadNextChildren=true' : ''))
        .then(function (response) { return response.json(); })
        .then(function (sections) {
            if (more) node.remove();
            list = parent.querySelector(':scope > ul') || parent.appendChild(document.createElement('ul'));
            sections.forEach(function (section) { list.appendChild(sectionTreeNode(section)); });
        });
});

// The tree's search box: the services found and the services above them (Sections/SearchSectionsInTree), the tree drawn
// again from them (an empty box gives its first level again).
document.addEventListener('change', function (event) {
    if (!event.target.matches('.sections-tree-search')) return;
    ask(AppBase + 'Sections/SearchSectionsInTree?text=' + encodeURIComponent(event.target.value))
        .then(function (response) { return response.json(); })
        .then(function (sections) {
            var root = document.createElement('ul'), nodes = {};
            sections.forEach(function (section) { nodes[section.id] = sectionTreeNode(section); });
            sections.forEach(function (section) {
                var parent = section.pId && nodes[section.pId];
                (parent ? parent.querySelector(':scope > ul') || parent.appendChild(document.createElement('ul')) : root).appendChild(nodes[section.id]);
            });
            root.className = 'tree';
            document.querySelector('.sections-tree').replaceChildren(root);
        });
});

// A service dragged in the tree onto another service (one that takes services, data-drop) or onto the tree's top is moved
// there (Sections/MoveSections); a refusal's message shown, the page reloaded.
document.addEventListener('dragstart', function (event) {
    var node = event.target.closest && event.target.closest('.sections-tree li[data-id]');
    if (node) event.dataTransfer.setData('text/plain', node.getAttribute('data-id'));
});
document.addEventListener('dragover', function (event) {
    if (event.target.closest && event.target.closest('.sections-tree')) event.preventDefault();
});
document.addEventListener('drop', function (event) {
    if (!event.target.closest || !event.target.closest('.sections-tree')) return;
    event.preventDefault();
    var sectionId = event.dataTransfer.getData('text/plain'), target = event.target.closest('li[data-id]');
    if (!sectionId || target && (!target.hasAttribute('data-drop') || target.getAttribute('data-id') === sectionId)) return;
    ask(AppBase + 'Sections/MoveSections', 'POST', { sectionId: sectionId, parentId: target ? target.getAttribute('data-id') : '' }).then(showAnswer);
});

// Change (the icon on the service's form, Section/Edit, and on the services' form, Sections/Edit): the icon library
// (Section/ChangeIcon) in a dialog; an icon chosen goes into LibraryIconId (the services' form then changes their icons)
// with its image; Upload adds icons (Section/UploadIcon answers the library again); an icon's Delete removes it
// (Section/DeleteIcon: an icon that a service uses stays, and the person is told).
function changeSectionIcon() {
    var field = document.querySelector('input[name="LibraryIconId"]');
    ask(AppBase + 'Section/ChangeIcon').then(function (response) { return response.text(); }).then(function (html) {
        var dialog = formEditorDialog(html);
        dialog.addEventListener('change', function (event) {
            if (event.target.name !== 'SelectedLibraryIconId') return;
            field.value = event.target.value;
            var image = field.form.querySelector('img.section-icon'), enabled = field.form.querySelector('input[type="checkbox"][name="ChangeIconEnabled"]');
            if (image) image.src = AppBase + 'Section/Icon/' + field.value;
            if (enabled) enabled.checked = true;
            dialog.close();
        });
        dialog.addEventListener('click', function (event) {
            var button = event.target.closest('.delete-icon');
            if (!button) return;
            ask(AppBase + 'Section/DeleteIcon', 'POST', { iconId: button.getAttribute('data-id') })
                .then(function (response) { return response.json(); })
                .then(function (answer) {
                    if (answer.response === 'ok') button.closest('.icon').remove(); else alert('A service uses this icon.');
                });
        });
    });
}

// Sign out (the service's form, its mailbox signed in): the service's tokens removed (Section/LogoutFromMailbox); the page
// reloaded, which offers the sign-in again.
function logoutFromMailbox(sectionId) {
    ask(AppBase + 'Section/LogoutFromMailbox', 'POST', { sectionId: sectionId }).then(showAnswer);
}

// A shortcut's target chosen on the service's form: the target's default template (Section/GetTargetSectionDefaultTicketTemplate)
// goes into the shortcut's DefaultTicketTemplateId.
document.addEventListener('change', function (event) {
    var form = event.target.form;
    if (event.target.name !== 'TargetHdSectionId' || !event.target.value || !form || !form.DefaultTicketTemplateId) return;
    ask(AppBase + 'Section/GetTargetSectionDefaultTicketTemplate?sectionId=' + event.target.value)
        .then(function (response) { return response.json(); })
        .then(function (answer) { form.DefaultTicketTemplateId.value = answer.defaultForwardingTicketTemplateId || ''; });
});

// Copy (one service selected): the service is kept (in the session's storage) for Paste.
function copySection() {
    sessionStorage.setItem('copiedSectionId', selectedKeys()[0]);
}

// Paste: the copied service, with its subtree if the person wants, under the selected service or at the top
// (Sections/CopySections); a refusal's message shown, the page reloaded.
function pasteSection() {
    ask(AppBase + 'Sections/CopySections', 'POST', {
        selectedSectionId: selectedKeys()[0] || '',
        copiedSectionId: sessionStorage.getItem('copiedSectionId'),
        copyWithSubtree: confirm('Copy the service with the services under it?'),
        showRemoved: false
    }).then(showAnswer);
}

// Export (no service or one selected): the XML of the selected service (with its subtree if the person wants), or of
// all services (Sections/DownloadSection), downloaded; where rules of automatic ticket creation of the exported services'
// processes make tickets in services outside the export (Sections/ExistsRelatedTicketRulesOutOfSubtree), asked first.
function downloadSection() {
    var sectionId = selectedKeys()[0], includeSubTree = !sectionId || confirm('Export the service with the services under it?');
    var download = function () {
        location.href = AppBase + 'Sections/DownloadSection?sectionId=' + (sectionId || '') + '&includeSubTree=' + includeSubTree;
    };
    if (!sectionId) { download(); return; }
    ask(AppBase + 'Sections/ExistsRelatedTicketRulesOutOfSubtree?sectionId=' + sectionId + '&includeSubTree=' + includeSubTree)
        .then(function (response) { return response.json(); })
        .then(function (outside) {
            if (!outside || confirm('Rules of automatic ticket creation in the exported services\' processes make tickets in services outside the export. Export anyway?')) download();
        });
}

// Upload (no service or one selected): an XML file of services, checked under the selected service or at the top
// (Sections/CheckImport, whose page lists what the file holds and imports it).
function uploadSection() {
    var form = document.createElement('form');
    form.method = 'post';
    form.enctype = 'multipart/form-data';
    form.action = AppBase + 'Sections/CheckImport';
    form.hidden = true;
    form.innerHTML = '<input type="file" name="file" accept=".xml" /><input type="hidden" name="parentSectionId" />';
    form.parentSectionId.value = selectedKeys()[0] || '';
    form.file.addEventListener('change', function () { form.submit(); });
    document.body.appendChild(form);
    form.file.click();
}

// Show removed (ControlHiddenSectionGroup, the services shown as a grid): the grid's rows with the removed services
// (grid.js: its select with removed 1, which its pages keep); clicked again, the page is shown again without them.
function showRemoved() {
    var grid = document.querySelector('table.grid[data-type]');
    if (grid.hasAttribute('data-removed')) { location.reload(); return; }
    grid.setAttribute('data-removed', '');
    gridReselect(grid);
}
