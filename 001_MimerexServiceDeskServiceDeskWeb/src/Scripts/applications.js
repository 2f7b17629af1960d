// The custom applications and their scripts (Admin: Applications, Application, Scripts, Script) and the code editor.
var gridHelper = window.gridHelper || {};
var editHelper = window.editHelper || {};

// An action's address; a page without the layout (Application/Index) has no data-app-base, the site's root then.
function appsUrl(path) {
    return (AppBase || '/') + path;
}

// The application a command acts on: the selected row of the applications list, else the application's own page.
function selectedApplicationId() {
    return selectedKeys()[0] || routeValue();
}

// New application (the applications list): the application's form (Application/Edit) as a popup.
gridHelper.newApplication = function () {
    return openPopup(window.event, appsUrl('Application/Edit?isPopup=true'));
};

// Properties (an application): its form (Application/Edit/{id}) as a popup.
gridHelper.editApplication = function () {
    return openPopup(window.event, appsUrl('Application/Edit/' + selectedApplicationId() + '?isPopup=true'));
};

// Scripts (an application): the application's scripts page.
gridHelper.editScriptsApplication = function () {
    location.href = appsUrl('Scripts/Index/' + selectedApplicationId());
};

// Remove (an application): Application/Delete, then the applications list.
gridHelper.deleteApplication = function () {
    ask(appsUrl('Application/Delete'), 'POST', { id: selectedApplicationId() }).then(function (response) {
        if (response.ok) location.href = appsUrl('Applications/Index'); else showAnswer(response);
    });
};

// Allow (true) or Forbid (false) an application: Application/AllowOrBlock, then the page again.
gridHelper.allowApplication = function (allow) {
    ask(appsUrl('Application/AllowOrBlock'), 'POST', { id: selectedApplicationId(), allow: allow }).then(showAnswer);
};

// Export (an application): its XML file (Applications/Export).
gridHelper.exportApplication = function () {
    location.href = appsUrl('Applications/Export?appId=' + selectedApplicationId());
};

// Upload (the applications list): an exported application's file, read by Applications/Upload (a file it refuses
// is reported by its line and column, or as unsigned); an application of the same name is replaced only if the
// user agrees (Applications/AlreadyExists); Applications/Import then makes it, and the list is shown again.
gridHelper.importApplication = function () {
    var input = document.getElementById('application-upload');
    if (!input) {
        input = document.createElement('input');
        input.type = 'file';
        input.id = 'application-upload';
        input.accept = '.xml';
        input.hidden = true;
        document.body.appendChild(input);
    }
    input.onchange = function () {
        var fields = new FormData();
        fields.append('file', input.files[0]);
        input.value = '';
        ask(appsUrl('Applications/Upload'), 'POST', fields).then(function (response) { return response.json(); }).then(function (upload) {
            if (!upload.Success) {
                alert(upload.NoCodesign ? 'The application\'s scripts are not signed.'
                    : 'The file is not an application (line ' + upload.LineNumber + ', column ' + upload.ColumnNumber + ').');
                return;
            }
            var guid = encodeURIComponent(upload.XmlGuid);
            ask(appsUrl('Applications/AlreadyExists?xmlGuid=' + guid)).then(function (response) { return response.json(); }).then(function (existing) {
                if (existing.AlreadyExists && !confirm('An application named ' + existing.AppName + ' already exists. Do you want to replace it?')) return;
                ask(appsUrl('Applications/Import?xmlGuid=' + guid)).then(showAnswer);
            });
        });
    };
    input.click();
};

// New script (an application's scripts page, Scripts/Index/{appId}): the new script's form (Script/New) as a popup.
gridHelper.newScript = function () {
    return openPopup(window.event, appsUrl('Script/New?appId=' + routeValue()));
};

// Edit (a script of the list): its editor (Script/Edit/{id}).
gridHelper.editScript = function () {
    location.href = appsUrl('Script/Edit/' + selectedKeys()[0]);
};

// Remove (a script of the list): Script/Delete, then the list again.
gridHelper.deleteScript = function () {
    ask(appsUrl('Script/Delete'), 'POST', { id: selectedKeys()[0] }).then(showAnswer);
};

// Compile and save (a script's editor, Script/Edit): the code posted to Script/EditCode; the errors and warnings of
// its compilation shown where the page shows them.
editHelper.saveScript = function () {
    var form = document.querySelector('textarea[name="code"]').form;
    ask(form.action, 'POST', new FormData(form)).then(function (response) { return response.json(); }).then(function (result) {
        document.querySelector('pre.errors').textContent = typeof result.errors === 'string' ? result.errors : '';
        document.querySelector('pre.warnings').textContent = typeof result.warnings === 'string' ? result.warnings : '';
    });
};

// Rename (a script's editor): the rename form (Script/Rename) as a popup, for the application that the page's link
// to its scripts names; the page shows the new name after.
editHelper.renameScript = function () {
    var appId = document.querySelector('a[href*="/Scripts/Index/"]').getAttribute('href').split('/').pop();
    var name = document.querySelector('h1').textContent.trim();
    return openPopup(window.event, appsUrl('Script/Rename?appId=' + appId + '&scriptId=' + routeValue() + '&name=' + encodeURIComponent(name)));
};

// Save (the code editor: a data query's SQL, DataQuery/Query; a service's javascript, Section/Javascript): the code
// posted to its form's action; the query's warnings are shown, the javascript's record id is kept for the next save.
function saveScript() {
    var form = document.querySelector('textarea[name="code"]').form;
    ask(form.action, 'POST', new FormData(form)).then(function (response) { return response.json(); }).then(function (answer) {
        if (typeof answer === 'number' && form.elements.id) form.elements.id.value = answer;
        var warnings = answer && answer.data ? JSON.parse(answer.data) : [];
        if (warnings.length) alert(warnings.map(function (warning) { return warning.Text; }).join('\n'));
    });
}
