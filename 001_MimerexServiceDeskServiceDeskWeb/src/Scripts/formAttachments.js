// The attachment command's file input (Attachment: $('.fileinput-button').children('input').click(), the form's
// .fileinput-button, data-upload: Document/Upload of the form's Attachments.UniqueUploadId): the chosen files are
// uploaded to the form's temporary store, which its post saves, and listed beside it; a refusal's message is shown.
document.addEventListener('change', function (event) {
    var input = event.target;
    if (!input.matches('.fileinput-button input[type="file"][data-upload]')) return;
    var fields = new FormData();
    Array.prototype.forEach.call(input.files, function (file) { fields.append('files', file); });
    var names = Array.prototype.map.call(input.files, function (file) { return file.name; });
    ask(input.getAttribute('data-upload'), 'POST', fields)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (!answer.urls || answer.urls.length === 0) { alert(answer.message || 'The file could not be uploaded (too big).'); return; }
            names.forEach(function (name, i) {
                var link = document.createElement('a');
                link.href = answer.urls[2 * i];
                link.textContent = name;
                input.parentElement.appendChild(link);
            });
            input.value = '';
        });
});

// The remove link of a file listed in a form's upload (a request template's file copied into the new ticket's form,
// Ticket/GetTicketTemplateColumns: data-rmhref, Document/RemoveTemporary): the file removed from the upload and the list.
function removeTemp(link) {
    ask(link.getAttribute('data-rmhref')).then(function (response) { if (response.ok) link.parentElement.remove(); });
}
