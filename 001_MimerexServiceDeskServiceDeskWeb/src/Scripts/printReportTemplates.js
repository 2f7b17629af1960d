// Upload template (UploadPrintReportTemplateGroup clicks the list's #uploadPrintReportTemplates): the chosen files
// go to Document/UploadPrintReportTemplates, which makes a template of them and answers its form's address, or
// the reason it made none.
document.addEventListener('change', function (event) {
    if (event.target.id !== 'uploadPrintReportTemplates') return;
    var files = new FormData();
    Array.prototype.forEach.call(event.target.files, function (file) { files.append('files', file); });
    event.target.value = '';
    ask(AppBase + 'Document/UploadPrintReportTemplates', 'POST', files)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.errorMessage) alert(answer.errorMessage); else location.href = answer.url;
        });
});

// Remove (EditDeletePrintReportTemplateGroup): the selected templates; then the list is reloaded.
function deletePrintReportTemplates() {
    ask(AppBase + 'PrintReportTemplate/Delete', 'POST', { itemsId: selectedKeys().join(',') }).then(answerOrFailure);
}
