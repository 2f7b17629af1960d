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
