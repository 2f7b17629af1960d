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
