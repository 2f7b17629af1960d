// Parts of a page that their own actions render (a detail's commands, header and tab): each element with
// data-load gets the HTML of its address, requested as the page's own script requests it.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-load]').forEach(function (element) {
        fetch(element.getAttribute('data-load'), { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
            .then(function (response) { return response.text(); })
            .then(function (html) { element.innerHTML = html; });
    });
});

// A running CSV import's protocol (data-progress: its ReadProgress address), asked for until the run is finished.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-progress]').forEach(function (element) {
        (function poll() {
            fetch(element.getAttribute('data-progress'), { credentials: 'same-origin' })
                .then(function (response) { return response.json(); })
                .then(function (progress) {
                    element.innerHTML = progress.Protocol;
                    if (!progress.Finished) { setTimeout(poll, 1000); }
                });
        })();
    });
});

// A new template property: the inputs of the chosen property definition (data-kind-url: GetPropertyDefinition) in the form.
document.addEventListener('change', function (event) {
    var kind = event.target.closest('[data-kind-url]');
    if (!kind) { return; }
    fetch(kind.getAttribute('data-kind-url') + '?kindId=' + encodeURIComponent(event.target.value), { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
        .then(function (response) { return response.text(); })
        .then(function (html) { event.target.form.querySelector('.property-value').innerHTML = html; });
});
// The application's root, for the addresses that the code writes as AppBase + "Controller/Action/": this
// script is served from its bundles/ folder.
var AppBase = new URL('..', document.currentScript.src).href;

// A task of a settings page (the script of its SettingsSite): confirmed by its text, then called; its
// answer (a message) shown where showResult asks for it, the page reloaded where reload asks for it.
function DoWork(url, text, showResult, reload) {
    if (!confirm(text)) return;
    fetch(url, { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
        .then(function (response) { return response.json(); })
        .then(function (message) {
            if (showResult) alert(message);
            if (reload) location.reload();
        });
}
