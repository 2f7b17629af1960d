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

// An image pasted or dropped into a text of a form with an upload for its in-text images (UniqueUploadId; the form's
// texts are HTML, unless its IsHtml says not): the image stored in that upload (Document/UploadImage) and put into the
// text at the cursor as an <img>. Pasted HTML whose images are the site's stored documents (Document/Get/N) gets copies
// of them in the upload (Document/InsertExistingDocuments), which its images then name, so that the text keeps them.
function textImages(event, transfer) {
    var area = event.target, form = area.form;
    if (!transfer || !area.matches('textarea') || !form) return;
    var upload = form.querySelector('[name="UniqueUploadId"]') || form.querySelector('[name^="UniqueUploadId"]');
    var isHtml = form.querySelector('[name$="IsHtml"]');
    if (!upload || (isHtml && isHtml.value.toLowerCase() === 'false')) return;
    var insert = function (html) {
        var at = area.selectionStart;
        area.value = area.value.slice(0, at) + html + area.value.slice(area.selectionEnd);
    };
    var json = function (response) { return response.json(); };
    var images = Array.prototype.filter.call(transfer.files || [], function (file) { return file.type.indexOf('image/') === 0; });
    var html = transfer.getData('text/html'), stored = /src="[^"]*Document\/Get\/(\d+)[^"]*"/g;
    if (images.length) {
        event.preventDefault();
        images.forEach(function (image) {
            var fields = new FormData();
            fields.append('file', image, image.name || 'image.png');
            ask(AppBase + 'Document/UploadImage?uniqueId=' + upload.value + '&temporary=true', 'POST', fields).then(json).then(function (answer) {
                if (answer.result) insert('<img src="' + answer.result.url + '" />');
                else if (answer.error) alert(answer.error.message);
            });
        });
    } else if (html && stored.test(html)) {
        event.preventDefault();
        var ids = [];
        html.replace(stored, function (src, id) { ids.push(id); return src; });
        ask(AppBase + 'Document/InsertExistingDocuments', 'POST', { uniqueUploadId: upload.value, documentIds: ids }).then(json).then(function (answer) {
            var urls = {};
            answer.documents.forEach(function (copy) { urls[copy.Key] = copy.Value; });
            insert(html.replace(stored, function (src, id) { return 'src="' + urls[id] + '"'; }));
        });
    }
}
document.addEventListener('paste', function (event) { textImages(event, event.clipboardData); });
document.addEventListener('drop', function (event) { textImages(event, event.dataTransfer); });

// Insert link to a cloud file (the attachment command clicks the form's .insert-link-command): Microsoft's file picker
// of the person's SharePoint (its FilePicker.aspx, version 8), opened with his token for the site and asking for the
// token of the site or OneDrive that it names (FilePicker/GetSharepointAccessData); the files chosen there are put
// into the form's text as links to them. Microsoft's service can't be reached from here: this part is untried.
function insertCloudLink(button) {
    var form = button.form, channel = String(Date.now()), picker, port;
    var access = function (resource) {
        return ask(AppBase + 'FilePicker/GetSharepointAccessData?resource=' + encodeURIComponent(resource || ''))
            .then(function (response) { return response.text(); })
            .then(function (text) { return text ? JSON.parse(text) : null; });
    };
    access().then(function (answer) {
        if (!answer || !answer.AccessToken) return;
        var options = { sdk: '8.0', entry: { oneDrive: {} }, authentication: {}, typesAndSources: { mode: 'files' },
            messaging: { origin: location.origin, channelId: channel } };
        picker = window.open('', 'cloud-file-picker', 'width=800,height=600');
        var post = picker.document.createElement('form'), token = picker.document.createElement('input');
        post.method = 'post';
        post.action = answer.SiteUrl + '/_layouts/15/FilePicker.aspx?filePicker=' + encodeURIComponent(JSON.stringify(options));
        token.type = 'hidden';
        token.name = 'access_token';
        token.value = answer.AccessToken;
        post.appendChild(token);
        picker.document.body.appendChild(post);
        post.submit();
    });
    window.addEventListener('message', function (event) {
        if (!picker || event.source !== picker || !event.data || event.data.type !== 'initialize' || event.data.channelId !== channel) return;
        port = event.ports[0];
        port.addEventListener('message', function (message) {
            if (message.data.type !== 'command') return;
            var id = message.data.id, command = message.data.data;
            port.postMessage({ type: 'acknowledge', id: id });
            if (command.command === 'authenticate') {
                access(command.resource).then(function (answer) {
                    port.postMessage({ type: 'result', id: id, data: { result: 'token', token: answer.AccessToken } });
                });
            } else if (command.command === 'pick') {
                var text = form.querySelector('textarea');
                (command.items || []).forEach(function (item) {
                    text.value += '<p><a href="' + item.webUrl + '">' + item.name + '</a></p>';
                });
                port.postMessage({ type: 'result', id: id, data: { result: 'success' } });
                picker.close();
            } else if (command.command === 'close') {
                picker.close();
            }
        });
        port.start();
        port.postMessage({ type: 'activate' });
    });
}
