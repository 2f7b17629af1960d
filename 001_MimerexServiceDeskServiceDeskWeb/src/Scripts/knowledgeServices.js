// Assign to services (the knowledge article's form; the news post's forms name News/ShowNewsSections and News): the
// services (Knowledge/ShowArticleSections of the form's AttachedToServicesIds, those come checked) in a dialog
// (askDialog); the checked services go into that field and their names beside it (Sections/GetSectionsNames: none gives
// -1, which the form's post refuses with its message).
function GetKnowledgeSections(address, gridType) {
    var field = document.querySelector('[name="AttachedToServicesIds"]');
    askDialog(AppBase + (address || 'Knowledge/ShowArticleSections'), function (dialog) {
        ask(AppBase + 'Sections/GetSectionsNames', 'POST', { GridType: gridType || 'Knowledge',
            'SectionsGrid.SelectedKeyValues': selectedRows(dialog).map(function (row) { return row.getAttribute('data-key'); }).join(',') })
            .then(function (response) { return response.json(); })
            .then(function (answer) {
                field.value = answer.sectionIdList.join(',');
                field.parentNode.querySelector('.services-names').textContent = answer.sectionName;
            });
    }, { sectionIds: field.value });
}
