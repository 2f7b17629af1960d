// The commands of the objects and templates (Objects, ObjectTemplates: tree and table; an object's detail Object/5).
var objectCommands = window.objectCommands || {};

// The objects a command acts on: the detail's own (forDetail, or no selection), else the object chosen in the tree
// (Scripts/objectsTree.js) or the selected rows.
objectCommands.ids = function (forDetail) {
    var chosen = document.querySelector('.objects-tree li.selected[data-id]');
    var keys = forDetail ? [] : chosen ? [chosen.getAttribute('data-id')] : selectedKeys();
    return keys.length ? keys : [routeValue()];
};

// A product's licence on the assign licence form (Object/AssignLicense): the licence chosen in the product's row
// (its picker, data-product: SoftwareLicense/SuggestLicenseForProduct, an answer with ItemId naming an assignment of
// it) is the one that the form assigns (ProductsValue, the row of that product, Mode Assign); none taken out.
document.addEventListener('change', function (event) {
    var picker = event.target, item = picker.suggestItem;
    if (!picker.hasAttribute('data-product')) return;
    var field = picker.form.elements.ProductsValue, rows = JSON.parse(field.value);
    rows.forEach(function (row) {
        if (String(row.ProductId) !== picker.getAttribute('data-product')) return;
        row.Mode = 0;
        row.AssignLicenseId = item ? item.Id : null;
        row.AssignLicenseItemId = item && item.ItemId || null;
    });
    field.value = JSON.stringify(rows);
});

// One command of the objects by its name: move, moveTemplate, remove, deleteTemplate, emptyBin, print, addDocument,
// addProperty, assignLicense, addInstallation, editTemplate, showTreeOrGrid (forDetail: the commands are the detail's;
// for showTreeOrGrid, whether the tree is shown).
objectCommands.objectCommands = function (command, forDetail) {
    var ids = objectCommands.ids(forDetail);
    var templates = location.pathname.indexOf('/ObjectTemplates') >= 0 || new URLSearchParams(location.search).get('strategy') === 'Templates';
    switch (command) {
        case 'move':
        case 'moveTemplate':
            // Move: the dialog naming the destination (Object/Move), which moves them.
            return openPopup(null, AppBase + 'Object/Move?nodeIds=' + ids.join('&nodeIds=') + (command === 'moveTemplate' ? '&templates=true' : ''));
        case 'remove':
            // Remove: each into the recycle bin (Object/Remove), its error shown, then the page again.
            return Promise.all(ids.map(function (id) {
                return ask(AppBase + 'Object/Remove', 'POST', { nodeId: id }).then(function (response) { return response.json(); });
            })).then(function (answers) {
                answers.forEach(function (answer) { if (answer.Error) alert(answer.Message); });
                location.reload();
            });
        case 'deleteTemplate':
            // Remove of templates: ObjectTemplates/Delete, then the page again.
            return ask(AppBase + 'ObjectTemplates/Delete', 'POST', { ids: ids }).then(showAnswer);
        case 'emptyBin':
            // Empty bin: Object/EmptyRecycleBin, its error shown, then the page again.
            return ask(AppBase + 'Object/EmptyRecycleBin', 'POST').then(function (response) { return response.json(); }).then(function (answer) {
                if (answer.result) alert(answer.message);
                location.reload();
            });
        case 'print':
            // Print: the print's form (Print/Index) in the popup.
            return openPopup(null, AppBase + 'Print/Index?ids=' + ids.join(',') + '&isPopup=true');
        case 'addDocument':
            // Add document: the form of a new document of the objects (AMDocument/Edit).
            location.href = AppBase + 'AMDocument/Edit?ids=&objectIds=' + encodeURIComponent(JSON.stringify(ids.map(Number)));
            return false;
        case 'addProperty':
            // Add property of a template: the property's form (Object/EditProperty) in the popup.
            return ask(AppBase + 'Object/EditProperty', 'POST', { objectIds: ids }).then(function (response) { return response.text(); })
                .then(function (html) { showPopup(html); });
        case 'assignLicense':
            // Assign license: its form for the objects (Object/AssignLicense).
            return postAndGo(AppBase + 'Object/AssignLicense', { objectIds: ids.join(',') });
        case 'addInstallation':
            // Add installation: its form for the objects (Object/AddInstallation).
            return postAndGo(AppBase + 'Object/AddInstallation', { objectIds: ids.join(',') });
        case 'editTemplate':
            // Edit of a template: its form (ObjectTemplates/EditPost) in the popup.
            return ask(AppBase + 'ObjectTemplates/EditPost', 'POST', { ids: ids }).then(function (response) { return response.text(); })
                .then(function (html) { showPopup(html); });
        case 'showTreeOrGrid':
            // Tree or Table: the objects (or templates: ObjectTemplates/SearchTree, the tree of the templates, which
            // Index doesn't show once the table was chosen) as a tree or a table (Lists).
            location.href = AppBase + (templates ? 'ObjectTemplates/' : 'Objects/') + (forDetail ? (templates ? 'SearchTree' : 'Index') : 'Lists');
            return false;
    }
};

// The template form's Edit beside the object kind (Views/Admin/ObjectTemplates/_Edit): the kind's form (its name, icon
// and whether computers, ObjectTemplates/EditType of the chosen kind; posted to EditTypeDetail) in the popup.
function editObjectKind(form) {
    return openPopup(null, AppBase + 'ObjectTemplates/EditType?type=' + encodeURIComponent(JSON.stringify({ TypeId: Number(form.TypeId.value) || 0 }))
        + '&multiselect=' + (form.Multiselect.value === 'True'));
}

// The template forms' new kind (New object type ticked): a name that a kind already has (ObjectTemplates/
// ObjectTypeNameExists answers 1) is warned of beside it.
document.addEventListener('change', function (event) {
    var form = event.target.form, warning = form && form.querySelector('.type-name-exists');
    if (!warning || ['ObjectType.Name', 'CreateNewObjectType'].indexOf(event.target.name) < 0) return;
    var name = form.elements['ObjectType.Name'].value;
    if (!form.querySelector('input[type="checkbox"][name="CreateNewObjectType"]').checked || !name) { warning.textContent = ''; return; }
    ask(AppBase + 'ObjectTemplates/ObjectTypeNameExists?name=' + encodeURIComponent(name))
        .then(function (response) { return response.json(); })
        .then(function (exists) { warning.textContent = exists === 1 ? 'An object type with this name already exists.' : ''; });
});

// The assign licence form's licence of a product (Views/AM/Object/AssignLicense, a row's link): the product's licences
// for the form's objects (Object/AssignLicenseSelector) in a dialog over the form (printDialog); a licence's row
// clicked (its data: Id, ItemId, Name) is chosen in the row's licence picker, as a suggestion chosen there is
// (ProductsValue above).
function chooseProductLicense(link) {
    var row = link.closest('tr[data-product]'), form = link.closest('form');
    printDialog(AppBase + 'Object/AssignLicenseSelector?productId=' + row.getAttribute('data-product') + '&computerIds=' + encodeURIComponent(form.ObjectIds.value)
        + '&multipleSelection=false')
        .then(function (dialog) {
            dialog.addEventListener('click', function (event) {
                var chosen = event.target.closest('tr[data-row]');
                if (!chosen) return;
                var license = JSON.parse(chosen.getAttribute('data-row')), picker = row.querySelector('input[data-product]');
                picker.value = license.Id;
                picker.suggestItem = license;
                picker.dispatchEvent(new Event('change', { bubbles: true }));
                dialog.close();
            });
        });
    return false;
}
