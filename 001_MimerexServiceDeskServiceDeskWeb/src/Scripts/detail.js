// The id of the record whose detail the page shows (Shared/Detail/_Detail: its parts' addresses name it, a product's
// detail as its ids); null on a page without a detail.
function detailRecordId() {
    var part = document.querySelector('.detail [data-load]');
    if (!part) return null;
    var url = new URL(part.getAttribute('data-load'), location.href);
    return url.searchParams.get('ids') || url.searchParams.get('id') || decodeURIComponent(url.pathname.split('/').pop());
}

// Whether the page shows the detail of the controller named (its parts' addresses: Object, Product, ...).
function detailOf(controller) {
    var part = document.querySelector('.detail [data-load]');
    return !!part && new URL(part.getAttribute('data-load'), location.href).pathname.indexOf('/' + controller + '/') >= 0;
}

// The data of the rows selected in the page's grid (Shared/Grid/_Grid: a row's data-row, its data columns).
function checkedRows() {
    return selectedRows().map(function (row) { return JSON.parse(row.getAttribute('data-row')); });
}

// The values of one data column of the selected rows, without the empty ones.
function checkedValues(column) {
    return checkedRows().map(function (row) { return row[column]; }).filter(function (value) { return value != null; });
}

// A form that its action answers to a post (a [HttpPost] form action), shown in openPopup's dialog and posted from it.
function openPostedPopup(url, fields) {
    ask(url, 'POST', fields).then(function (response) { return response.text(); }).then(function (html) { showPopup(html); });
}

// Files chosen in an upload's input, put in the temporary store (Document/Upload) under a new upload id, which
// then() gets; an upload refused (its message) is shown instead.
function uploadFiles(input, then) {
    var uniqueId = '10000000-1000-4000-8000-100000000000'.replace(/[018]/g, function (c) {
        return (c ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> c / 4).toString(16);
    });
    var files = new FormData();
    Array.prototype.forEach.call(input.files, function (file) { files.append('file', file); });
    input.value = '';
    ask(AppBase + 'Document/Upload?uniqueId=' + uniqueId + '&temporary=true', 'POST', files)
        .then(function (response) { return response.json(); })
        .then(function (answer) { if (answer.message) alert(answer.message); else then(uniqueId); });
}
