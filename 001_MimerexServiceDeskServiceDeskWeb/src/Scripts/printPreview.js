// Print / Send / Save (an object's print preview): the preview's protocol made a PDF document (Print/GeneratePdf
// answers its id), which a paper protocol opens to print; then the page that says it was printed, sent or saved.
function SavePrintPreview() {
    var form = document.querySelector('form[action$="/Print/GeneratePdf"]');
    var type = form.TransferConfirmType.value;
    ask(form.getAttribute('action'), 'POST', new FormData(form))
        .then(function (response) { return response.json(); })
        .then(function (documentId) {
            if (type === '1') window.open(AppBase + 'Print/GetFile?documentId=' + documentId);
            location.href = AppBase + 'Print/PrintSuccessful?transferConfirmType=' + type;
        });
}
