// Parts of a page that their own actions render (a detail's commands, header and tab): each element with
// data-load gets the HTML of its address, requested as the page's own script requests it.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-load]').forEach(function (element) {
        fetch(element.getAttribute('data-load'), { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
            .then(function (response) { return response.text(); })
            .then(function (html) { element.innerHTML = html; });
    });
});

// A grid in a form (Shared/Grid/_Grid with a field): the keys of the rows whose selection box is checked go
// into the field's hidden SelectedKeyValues; the rows selected before come checked.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('table.grid[data-field]').forEach(function (table) {
        if (!table.getAttribute('data-field')) return;
        var input = table.previousElementSibling;
        table.querySelectorAll('tr[data-key] input.grid-select').forEach(function (box) {
            box.checked = box.closest('tr').classList.contains('selected');
            box.addEventListener('change', function () {
                input.value = Array.prototype.map.call(table.querySelectorAll('tr[data-key] input.grid-select:checked'),
                    function (checked) { return checked.closest('tr').getAttribute('data-key'); }).join(',');
            });
        });
    });
});

// The settings pages' actions (SettingsSite.Js): an action of the site, asked first where a question is given;
// its answer is shown and the page reloaded.
var AppBase = document.body.getAttribute('data-app-base');
function DoWorkNoDialog(url) {
    fetch(url, { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
        .then(function (response) { return response.json(); })
        .then(function (message) { alert(message); location.reload(); });
}
function DoWork(url, question) {
    if (confirm(question)) DoWorkNoDialog(url);
}
