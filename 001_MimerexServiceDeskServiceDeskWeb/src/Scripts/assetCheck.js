// The commands of the web-based asset check's settings (SettingsAM/WebBasedAssignedAssetCheck).

// Restore text of the notification: its subject and text as the form was loaded (its OldSubject, OldNotificationText).
function restoreInvNotificationsText() {
    var form = document.querySelector('form [name="OldNotificationText"]').form;
    form.Subject.value = form.OldSubject.value;
    form.NotificationText.value = form.OldNotificationText.value;
}

// Restore text on the form: the form's text as the form was loaded (its OldFormText).
function restoreInvFormsText() {
    var form = document.querySelector('form [name="OldFormText"]').form;
    form.FormText.value = form.OldFormText.value;
}

// The web-based asset check (AssetCheck/Index): an asset's Found and Not found exclude each other; ticking Not found
// asks for the reason and a note (AssetCheck/EditNote with the reason, in the popup; closed without OK it unticks Not
// found), an asset's Note link edits its note (with the reason where Not found is ticked); OK keeps them on the row
// (data-reason-id, data-note) and shows the note.
document.addEventListener('change', function (event) {
    var box = event.target, row = box.closest('tr[data-key]');
    if (!row || !box.matches('input.found, input.not-found')) return;
    if (box.checked) row.querySelector(box.matches('.found') ? 'input.not-found' : 'input.found').checked = false;
    if (box.checked && box.matches('.not-found')) editAssetCheckNote(row, true);
});
document.addEventListener('click', function (event) {
    var link = event.target.closest('a.asset-check-note');
    if (!link) return;
    event.preventDefault();
    editAssetCheckNote(link.closest('tr[data-key]'), false);
});
function assetCheckNote(row) {
    return row.hasAttribute('data-note') ? row.getAttribute('data-note') : row.querySelector('.asset-check-note-text').textContent.trim();
}
function editAssetCheckNote(row, ticked) {
    var url = AppBase + 'AssetCheck/EditNote?id=' + row.getAttribute('data-key') + '&note=' + encodeURIComponent(assetCheckNote(row))
        + '&showReason=' + row.querySelector('input.not-found').checked + '&reasonId=' + (row.getAttribute('data-reason-id') || 0)
        + '&removeSelectedOptionOnClosed=' + ticked;
    ask(url).then(function (response) { return response.text(); }).then(function (html) {
        showPopup(html, url);
        var dialog = document.getElementById('popup'), note = dialog.querySelector('.asset-note'), confirmed = false;
        note.querySelector('.btn-primary').addEventListener('click', function () {
            var reason = note.querySelector('[name="ReasonId"]');
            if (reason) row.setAttribute('data-reason-id', reason.value);
            row.setAttribute('data-note', note.querySelector('[name="Note"]').value);
            row.querySelector('.asset-check-note-text').textContent = row.getAttribute('data-note');
            confirmed = true;
            dialog.close();
        });
        dialog.addEventListener('close', function () {
            if (!confirmed && note.getAttribute('data-remove-selected') === 'True') row.querySelector('input.not-found').checked = false;
        }, { once: true });
    });
}

// Save: each asset marked found or not found (and not sent yet), with its reason (not found) and note, posted to
// AssetCheck/Save, which goes back to the check.
function saveAssetCheck() {
    var assets = [];
    document.querySelectorAll('table.grid tr[data-key]').forEach(function (row) {
        var found = row.querySelector('input.found'), notFound = row.querySelector('input.not-found');
        if (!found || found.disabled || !found.checked && !notFound.checked) return;
        var reason = row.getAttribute('data-reason-id');
        assets.push({ id: Number(row.getAttribute('data-key')), found: String(found.checked), reasonId: reason && reason !== '0' ? reason : null, note: assetCheckNote(row) });
    });
    ask(AppBase + 'AssetCheck/Save', 'POST', { asset: JSON.stringify(assets) }).then(showAnswer);
}
