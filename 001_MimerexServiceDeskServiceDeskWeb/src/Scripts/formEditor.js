// The new ticket form's editor (Section/EditFieldsForNewTicketFormInit): #new-form-editor holds the form's items
// and, in data-model, what is saved with them (SaveFieldsForNewTicketForm's fields).

// A dialog of the editor showing html; a post of its form answered in JSON goes to answered(the answer), one in
// HTML (the form with its errors) takes the dialog's place; a form without an action (method="dialog") closes it.
function formEditorDialog(html, answered) {
    var dialog = document.createElement('dialog');
    document.body.appendChild(dialog);
    dialog.addEventListener('close', function () { dialog.remove(); });
    dialog.addEventListener('submit', function (submit) {
        if (!submit.target.getAttribute('action')) return;
        submit.preventDefault();
        ask(submit.target.getAttribute('action'), 'POST', new FormData(submit.target)).then(function (response) {
            if ((response.headers.get('Content-Type') || '').indexOf('json') < 0) {
                response.text().then(function (form) { dialog.innerHTML = form; });
                return;
            }
            response.json().then(function (answer) { dialog.close(); answered(answer); });
        });
    });
    dialog.innerHTML = html;
    dialog.showModal();
    return dialog;
}

// A part of a form (an action's partial view: a choice or an editor) in a dialog with OK, whose grids' selected rows come
// checked; OK calls ok(the dialog), which writes what was chosen back into the page's form (the state's, the rule's and the
// service's forms).
function askDialog(url, ok) {
    ask(url).then(function (response) { return response.text(); }).then(function (html) {
        var dialog = formEditorDialog('<form method="dialog">' + html + '<button value="ok" class="btn-primary">OK</button></form>');
        dialog.querySelectorAll('tr.selected input.grid-select').forEach(function (box) { box.checked = true; });
        dialog.addEventListener('close', function () { if (dialog.returnValue === 'ok') ok(dialog); });
    });
}

// The editor's commands: saveAndExit (SaveAndExitGroup), changeType (FormKindChooserGroup: the form editor, true,
// or a custom form's URL, false), setTicketTemplateShowModal and openJavascriptPopup (NewFormEditorOthersGroup).
$.fn.newFormEditor = function (value, command) {
    var editor = this.get(0), model = JSON.parse(editor.getAttribute('data-model'));
    function keep() { editor.setAttribute('data-model', JSON.stringify(model)); }
    if (command === 'saveAndExit') {
        // The items in their order, each named by its type (a text block, a subsection or a field), saved with the form's
        // settings, then the editor's form posted (back to the service).
        model.FormItems = $(editor).children('li[data-id]').map(function (order, item) {
            var type = item.classList.contains('text-block') ? 'TextBlockModel' : item.classList.contains('form-section') ? 'SectionModel' : 'ColumnModel';
            return { $type: 'Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor.' + type + ', Mimerex.ServiceDesk.ServiceDeskWebApp',
                Id: +item.getAttribute('data-id'), Order: order, Title: item.textContent.trim(), Required: item.getAttribute('data-required') === 'true',
                TextHtml: item.classList.contains('text-block') ? item.innerHTML : null };
        }).get();
        ask(AppBase + 'Section/SaveFieldsForNewTicketForm', 'POST', { fields: JSON.stringify(model) }).then(function (response) {
            if (response.ok) document.querySelector('form[action*="EditFieldsForNewTicketForm"]').submit(); else answerOrFailure(response);
        });
    } else if (command === 'changeType') {
        model.CustomUrl = value ? null : prompt('URL', model.CustomUrl || '');
        keep();
    } else if (command === 'setTicketTemplateShowModal') {
        // Default template: chosen in Section's SetDefaultTicketTemplate field, kept until the form is saved.
        ask(AppBase + 'Section/SetDefaultTicketTemplate', 'POST', { defaultTemplateId: model.DefaultTicketTemplateId || 0 })
            .then(function (response) { return response.text(); })
            .then(function (html) {
                var dialog = formEditorDialog('<form method="dialog">' + html + '<button value="ok">OK</button></form>');
                dialog.addEventListener('close', function () {
                    if (dialog.returnValue !== 'ok') return;
                    model.DefaultTicketTemplateId = parseInt(dialog.querySelector('[name="DefaultTicketTemplateId"]').value, 10) || null;
                    keep();
                });
            });
    } else if (command === 'openJavascriptPopup') {
        openPopup(null, AppBase + 'Section/Javascript?sectionId=' + model.SectionId);
    }
    return this;
};

// Add field (NewFieldGroup clicks the editor's .new-form-editor-new-button): a new field in Section's
// CreateNewFormField form; its post answers the field (a JSON text: passed, isNew and the field's html), which takes
// its place among the editor's items.
document.addEventListener('click', function (event) {
    var editor = document.getElementById('new-form-editor');
    if (!editor || !event.target.closest('.new-form-editor-new-button')) return;
    ask(AppBase + 'Section/CreateNewFormField')
        .then(function (response) { return response.text(); })
        .then(function (html) {
            formEditorDialog(html, function (answer) {
                var field = $(JSON.parse(answer).html.trim()), old = $(editor).children('li[data-id="' + field.attr('data-id') + '"]');
                if (old.length) old.replaceWith(field); else $(editor).append(field);
            });
        });
});
