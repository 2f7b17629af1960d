// Remove (custom items selected, or the item's detail: the command names them): CustomItem/Delete of them; a
// refusal's reason shown, else the list reloaded (or shown, the detail's item being gone).
function deleteCustomItem(itemsId) {
    ask(AppBase + 'CustomItem/Delete', 'POST', { itemsId: itemsId }).then(function (response) {
        if (!response.ok) { alert(response.statusText); return; }
        if (document.querySelector('table.grid')) location.reload(); else location.href = AppBase + 'CustomItems';
    });
}

// The value selected in an item's list of values (CustomItem/ColumnValues: the tree's radio buttons), its li.
function selectedColumnValue() {
    var box = document.querySelector('li[data-id] > input[name="selectedValue"]:checked');
    return box && box.parentElement;
}

// New value (an item's list of values): the form CustomItem/AddColumnValue of a new value of the page's item, in a
// popup.
function addColumnValue() {
    openPopup(null, AppBase + 'CustomItem/AddColumnValue?itemId=' + routeValue('id'));
}

// Edit (a value selected): the form CustomItem/EditColumnValue of the value, in a popup.
function editColumnValue() {
    openPopup(null, AppBase + 'CustomItem/EditColumnValue?selectedValueId=' + selectedColumnValue().getAttribute('data-id'));
}

// Remove (a value selected): CustomItem/DeleteColumnValue of the page's item and the value; the page reloaded.
function deleteColumnValue() {
    ask(AppBase + 'CustomItem/DeleteColumnValue', 'POST', { columnId: routeValue('id'), columnValueId: selectedColumnValue().getAttribute('data-id') })
        .then(showAnswer);
}

// Move up / Move down / Increase level / Decrease level (a value selected): the value moves before its previous
// sibling (prevNode), after its next one (nextNode), out after its parent (nextParent) or into its previous sibling
// as the last child (inner); the tree's values in their new order, each with its parent, go to
// CustomItem/UpdateColumnValues of the page's item; the page reloaded.
function sendUpdate(direction) {
    var node = selectedColumnValue(), list = node.parentElement;
    if (direction === 'prevNode') list.insertBefore(node, node.previousElementSibling);
    if (direction === 'nextNode') list.insertBefore(node.nextElementSibling, node);
    if (direction === 'nextParent') list.closest('li').after(node);
    if (direction === 'inner') {
        var previous = node.previousElementSibling;
        (previous.querySelector(':scope > ul') || previous.appendChild(document.createElement('ul'))).appendChild(node);
    }
    var tree = Array.prototype.map.call(document.querySelectorAll('li[data-id]'), function (value) {
        var parent = value.parentElement.closest('li[data-id]');
        return { id: Number(value.getAttribute('data-id')), pId: parent ? Number(parent.getAttribute('data-id')) : null };
    });
    ask(AppBase + 'CustomItem/UpdateColumnValues', 'POST', { itemId: routeValue('id'), tree: JSON.stringify(tree) }).then(showAnswer);
}
