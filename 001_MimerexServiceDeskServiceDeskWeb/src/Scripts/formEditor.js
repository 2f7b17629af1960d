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

// A part of a form (an action's partial view: a choice or an editor; asked with a post where fields are given) in a dialog
// with OK, whose grids' rows are chosen by their boxes (a row the action selected comes checked, and a grid without boxes
// gets them, so that several rows are chosen); OK calls ok(the dialog), which writes what was chosen back into the page's
// form (the state's, the rule's and the service's forms, the form editor's items).
function askDialog(url, ok, fields) {
    ask(url, fields ? 'POST' : 'GET', fields).then(function (response) { return response.text(); }).then(function (html) {
        var dialog = formEditorDialog('<form method="dialog">' + html + '<button value="ok" class="btn-primary">OK</button></form>');
        dialog.querySelectorAll('table.grid tbody tr[data-key]').forEach(function (row) {
            var box = row.querySelector('input.grid-select');
            if (!box) {
                box = document.createElement('input');
                box.type = 'checkbox';
                box.className = 'grid-select';
                row.insertCell(0).appendChild(box);
            }
            box.checked = row.classList.contains('selected');
        });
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

// Add field (NewFieldGroup clicks the editor's .new-form-editor-new-button): the ticket fields not yet on the form
// (Section/NewFormField of the service, Sections/NewFormField of several), the chosen ones added to the editor's items; the
// dialog's New opens the form of a new field. A field clicked (not a system one) opens its own form, after
// Section/CanBeColumnEdited says whether other services' forms or processes use it. Text (.new-form-editor-text-button)
// and a text block clicked open the block's form (Section/CreateOrUpdateTextBlockField: a new block, 0, or the block's own
// with its HTML and a new upload id for its images); OK puts the text into the block, a new one at the end of the items.
document.addEventListener('click', function (event) {
    var editor = document.getElementById('new-form-editor'), item;
    if (!editor) return;
    var model = JSON.parse(editor.getAttribute('data-model')), sections = model.SectionId || model.SectionIds;
    if (event.target.closest('.new-form-editor-new-button')) {
        var exclude = $(editor).children('li.field').map(function (i, field) { return field.getAttribute('data-id'); }).get().join(',');
        askDialog(AppBase + (model.SectionId ? 'Section/NewFormField?isNameShown=true&sectionId=' : 'Sections/NewFormField?sectionIds=') +
            sections + '&excludeColumnIds=' + exclude, function (dialog) {
            dialog.querySelectorAll('input[name="columnIds"]:checked').forEach(function (box) {
                var field = document.createElement('li');
                field.className = 'field';
                field.setAttribute('data-id', box.value);
                field.setAttribute('data-required', 'false');
                field.textContent = box.parentNode.textContent.trim();
                editor.appendChild(field);
            });
        });
    } else if (event.target.closest('.new-form-field')) {
        event.target.closest('dialog').close();
        editFormField(editor, null);
    } else if ((item = event.target.closest('#new-form-editor > li.field:not([data-type="System"])'))) {
        ask(AppBase + 'Section/CanBeColumnEdited?columnId=' + item.getAttribute('data-id') + '&sectionsIds=' + sections)
            .then(function (response) { return response.json(); })
            .then(function (answer) {
                if (answer.result || confirm('Other services\' forms or processes use this field too, and a change applies there as well. Do you want to edit it?'))
                    editFormField(editor, item.getAttribute('data-id'));
            });
    } else if (event.target.closest('.new-form-editor-text-button') || (item = event.target.closest('#new-form-editor > li.text-block'))) {
        var guid = '10000000-1000-4000-8000-100000000000'.replace(/[018]/g, function (c) {
            return (c ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> c / 4).toString(16);
        });
        askDialog(AppBase + 'Section/CreateOrUpdateTextBlockField', function (dialog) {
            if (!item) {
                item = document.createElement('li');
                item.className = 'text-block';
                item.setAttribute('data-id', 0);
                editor.appendChild(item);
            }
            item.innerHTML = dialog.querySelector('[name="TextHtml"]').value;
        }, { textBlockId: item ? item.getAttribute('data-id') : 0, sectionIds: sections, htmlText: item ? item.innerHTML : '', guid: guid });
    }
});

// The form of a field (Section/CreateNewFormField: a new one, or the field of the id); its post answers the field (a JSON
// text: passed, isNew and the field's html), which takes its place among the editor's items.
function editFormField(editor, id) {
    ask(AppBase + 'Section/CreateNewFormField' + (id ? '?id=' + id : ''))
        .then(function (response) { return response.text(); })
        .then(function (html) {
            formEditorDialog(html, function (answer) {
                var field = $(JSON.parse(answer).html.trim()), old = $(editor).children('li.field[data-id="' + field.attr('data-id') + '"]');
                if (old.length) old.replaceWith(field); else $(editor).append(field);
            });
        });
}

// A choice field's form (Views/Section/FormEditor/_NewField): Add value puts a value to fill in (Section/CreateNewCustomValueField)
// under its values; on its post the values in their order (a stored one with its id) go into ColumnValuesString.
document.addEventListener('click', function (event) {
    if (!event.target.closest('.new-custom-value')) return;
    var values = event.target.closest('form').querySelector('ul.values');
    ask(AppBase + 'Section/CreateNewCustomValueField')
        .then(function (response) { return response.text(); })
        .then(function (html) { values.insertAdjacentHTML('beforeend', html); });
});
document.addEventListener('submit', function (event) {
    var values = event.target.querySelector('ul.values');
    if (!values || !event.target.ColumnValuesString) return;
    event.target.ColumnValuesString.value = JSON.stringify(Array.prototype.filter.call(values.querySelectorAll('li.custom-value input'),
        function (input) { return input.value.trim(); }).map(function (input) {
        return { iColumnValueId: +(input.closest('li').getAttribute('data-id') || 0), mColumnValue: input.value.trim() };
    }));
}, true);
