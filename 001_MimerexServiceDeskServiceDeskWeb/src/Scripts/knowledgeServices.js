// Assign to services (the knowledge article's form): the services (Knowledge/ShowArticleSections of the form's
// AttachedToServicesIds, those come checked) in a dialog; the checked services' ids go into that field.
function GetKnowledgeSections() {
    var field = document.querySelector('[name="AttachedToServicesIds"]');
    ask(AppBase + 'Knowledge/ShowArticleSections', 'POST', { sectionIds: field.value })
        .then(function (response) { return response.text(); })
        .then(function (html) {
            var dialog = document.createElement('dialog');
            dialog.innerHTML = html + '<form method="dialog"><button class="btn-primary">OK</button></form>';
            document.body.appendChild(dialog);
            var boxes = dialog.querySelectorAll('tr[data-key] input.grid-select');
            boxes.forEach(function (box) { box.checked = box.closest('tr').classList.contains('selected'); });
            dialog.addEventListener('close', function () {
                field.value = Array.prototype.filter.call(boxes, function (box) { return box.checked; })
                    .map(function (box) { return box.closest('tr').getAttribute('data-key'); }).join(',');
                dialog.remove();
            });
            dialog.showModal();
        });
}
