// A dialog of its own over the page and its popup (the print dialog and its preview may be in the popup) showing the
// HTML of an action's answer; closed by its caller.
function printDialog(url) {
    return ask(url)
        .then(function (response) { return response.text(); })
        .then(function (html) {
            var dialog = document.createElement('dialog');
            dialog.innerHTML = html;
            document.body.appendChild(dialog);
            dialog.addEventListener('close', function () { dialog.remove(); });
            dialog.showModal();
            return dialog;
        });
}

// Print / Send / Save (an object's print preview): the preview's protocol made a PDF document (Print/GeneratePdf
// answers its id), which a paper protocol opens to print; then the page that says it was printed, sent or saved. The
// loading screen (Print/GeneratePdfLoadingScreen) shows while the document is made.
function SavePrintPreview() {
    var form = document.querySelector('form[action$="/Print/GeneratePdf"]');
    var type = form.TransferConfirmType.value;
    var loading = printDialog(AppBase + 'Print/GeneratePdfLoadingScreen');
    ask(form.getAttribute('action'), 'POST', new FormData(form))
        .then(function (response) { return response.json(); })
        .then(function (documentId) {
            loading.then(function (dialog) { dialog.close(); });
            if (type === '1') window.open(AppBase + 'Print/GetFile?documentId=' + documentId);
            location.href = AppBase + 'Print/PrintSuccessful?transferConfirmType=' + type;
        });
}

// The print dialog's Choose beside its templates (Views/AM/Print/_Print): the templates' list
// (PrintReportTemplates/SelectTemplate) over the print dialog; a row clicked chooses that template (the option whose
// template has the row's id).
function choosePrintTemplate(select) {
    printDialog(AppBase + 'PrintReportTemplates/SelectTemplate').then(function (dialog) {
        dialog.addEventListener('click', function (event) {
            var row = event.target.closest('tr[data-key]');
            if (!row) return;
            Array.prototype.forEach.call(select.options, function (option) {
                if (String(JSON.parse(option.value).Id) === row.getAttribute('data-key')) select.value = option.value;
            });
            select.dispatchEvent(new Event('change', { bubbles: true }));
            dialog.close();
        });
    });
}

// The print dialog's template chosen: a template of an outer transfer (its option's data-type) has organizations for
// its parties, the others users; the parties of the other kind are hidden.
document.addEventListener('change', function (event) {
    if (event.target.name !== 'PrintReportTemplateInfoData') return;
    var outer = event.target.selectedOptions[0].getAttribute('data-type') === 'TransferOuter';
    event.target.form.querySelectorAll('fieldset[data-party]').forEach(function (party) {
        party.hidden = (party.getAttribute('data-outer') === 'true') !== outer;
    });
});

// A party of the print dialog chosen in its picker (input.print-party, the picker's item on suggestItem): a user's
// fields (PrintReportTemplates/TransferInnerSelectUser) or an organization's (TransferOuterSelectOrganization), under
// the party's name, in place of the party's fields.
document.addEventListener('change', function (event) {
    var item = event.target.suggestItem, party = event.target.closest('fieldset[data-party]');
    if (!event.target.matches('input.print-party') || !item || !party) return;
    var type = party.getAttribute('data-party'), user = /User$/.test(type);
    var chosen = JSON.stringify({ ObjectId: item.Id, Name: item.Name, PersonalNumber: user ? item.PersonalNumber : null, Location: item.Location });
    ask(AppBase + 'PrintReportTemplates/' + (user ? 'TransferInnerSelectUser?user=' : 'TransferOuterSelectOrganization?org=') + encodeURIComponent(chosen)
        + '&type=' + type)
        .then(function (response) { return response.text(); })
        .then(function (html) { party.querySelector('.print-object-detail').outerHTML = html; });
});

// The preview's Sign buttons (.print-signature__signature__button in its frame, an electronic handover's protocol): the
// signature's canvas (Print/Signature) over the preview, drawn with the pointer; its OK puts the drawing, an image, in the
// button's place in the preview and in the form's Html, of which GeneratePdf makes the document.
// (The frame's load, seen by the page while it captures: the preview as a page or in the popup.)
document.addEventListener('load', function (event) {
    if (!event.target.matches || !event.target.matches('iframe.print-preview')) return;
    var frame = event.target;
    frame.contentDocument.addEventListener('click', function (click) {
        var button = click.target.closest('.print-signature__signature__button');
        if (button) signPrintPreview(frame, button);
    });
}, true);
function signPrintPreview(frame, button) {
    var index = Array.prototype.indexOf.call(frame.contentDocument.querySelectorAll('.print-signature__signature__button'), button);
    printDialog(AppBase + 'Print/Signature').then(function (dialog) {
        var canvas = dialog.querySelector('canvas.signature'), context = canvas.getContext('2d'), drawing = false;
        canvas.addEventListener('pointerdown', function (point) { drawing = true; context.beginPath(); context.moveTo(point.offsetX, point.offsetY); });
        canvas.addEventListener('pointermove', function (point) { if (drawing) { context.lineTo(point.offsetX, point.offsetY); context.stroke(); } });
        canvas.addEventListener('pointerup', function () { drawing = false; });
        dialog.querySelector('.btn-primary').addEventListener('click', function () {
            var image = canvas.toDataURL();
            var signature = frame.contentDocument.createElement('img');
            signature.className = 'print-signature__signature';
            signature.src = image;
            button.replaceWith(signature);
            var form = document.querySelector('form[action$="/Print/GeneratePdf"]'), found = -1;
            form.Html.value = form.Html.value.replace(/<button[^>]*print-signature__signature__button[^>]*>[\s\S]*?<\/button>/g, function (tag) {
                found++;
                return found === index ? '<img class="print-signature__signature" src="' + image + '" />' : tag;
            });
            dialog.close();
        });
    });
}
