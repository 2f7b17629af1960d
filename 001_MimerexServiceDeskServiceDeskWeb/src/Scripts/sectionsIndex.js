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
    ask(AppBase + 'Rights/MultipleSectionsRightsDelete?sectionsIds=' + helper.SelectedIds.join(',')).then(showAnswer);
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
// all services (Sections/DownloadSection), downloaded.
function downloadSection() {
    var sectionId = selectedKeys()[0];
    location.href = AppBase + 'Sections/DownloadSection?sectionId=' + (sectionId || '') + '&includeSubTree=' +
        (!sectionId || confirm('Export the service with the services under it?'));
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
