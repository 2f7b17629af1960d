var softwareHelper = window.softwareHelper || {};
var tabDetailHelper = window.tabDetailHelper || {};

// The products a product command acts on: those of the detail shown, else the selected rows of the software list.
function commandProducts() {
    var ids = detailRecordId();
    return ids ? ids.split(',') : selectedKeys();
}

// Replace with certified product (software): the product's replacement form (Product/ReplaceProduct) in the popup.
softwareHelper.replaceProduct = function () {
    openPopup(null, AppBase + 'Product/ReplaceProduct?productId=' + commandProducts()[0]);
};

// State (software): the form of the products' state (Product/ChangeStatus) in the popup.
softwareHelper.statusProduct = function () {
    openPostedPopup(AppBase + 'Product/ChangeStatus', { productIds: commandProducts() });
};

// Remove (software): the products removed; certified ones stay (Product/Delete answers hasCertified).
softwareHelper.deleteProduct = function () {
    ask(AppBase + 'Product/Delete', 'POST', { ids: commandProducts() })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.hasCertified) alert('A certified product cannot be removed.');
            location.reload();
        });
};

// Add component (a product's components): the form of the components to add (Product/AddComponent) in the popup.
tabDetailHelper.addComponent = function () {
    openPopup(null, AppBase + 'Product/AddComponent?productId=' + detailRecordId());
};

// Remove component (a product's components): the selected components removed from the product.
tabDetailHelper.removeComponent = function () {
    ask(AppBase + 'Product/RemoveComponent', 'POST', { productId: detailRecordId(), componentIds: selectedKeys() }).then(showAnswer);
};

// The software list's detail pane (Views/AM/Software/Index: [data-products-detail]): as the list's rows are chosen, the
// chosen products' detail (Product/IndexPost of their ids, comma-joined: one product's tabs, several products' objects),
// then its parts (data-load); emptied when none is chosen.
document.addEventListener('change', function (event) {
    var pane = document.querySelector('[data-products-detail]');
    if (!pane || !event.target.matches('table.grid input.grid-select')) return;
    var ids = selectedRows(event.target.closest('table')).map(function (row) { return row.getAttribute('data-key'); });
    if (!ids.length) { pane.innerHTML = ''; return; }
    ask(pane.getAttribute('data-products-detail'), 'POST', { id: ids.join(',') })
        .then(function (response) { return response.text(); })
        .then(function (html) {
            pane.innerHTML = html;
            pane.querySelectorAll('[data-load]').forEach(function (part) {
                ask(part.getAttribute('data-load'), part.getAttribute('data-method'))
                    .then(function (response) { return response.text(); })
                    .then(function (content) { part.innerHTML = content; });
            });
        });
});
