// Restore default text font (the service desk's general settings, SettingsSD/General): the font field takes the
// default font (its data-default) and the settings' form is saved.
function restoreDefaultTextFont() {
    var field = document.querySelector('[name="DefaultHtmlFontStyle"]');
    field.value = field.getAttribute('data-default');
    field.form.requestSubmit();
}
