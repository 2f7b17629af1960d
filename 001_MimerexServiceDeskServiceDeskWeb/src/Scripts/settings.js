// The commands of the system settings' pages (Settings: Languages and time zone, Integrated authentication, Advanced).
var gridHelper = window.gridHelper || {};

// Import translation (Languages and time zone): the document for translation filled in, chosen and uploaded
// (Settings/ImportLanguages); the page then tells how many translations were stored.
function importLanguage() {
    document.getElementById('importLanguageFile').click();
}

// The IP ranges chosen in the integrated authentication's list (their ids: the rows' data column id).
function selectedIPRanges() {
    return selectedRows().map(function (row) { return JSON.parse(row.getAttribute('data-row')).id; });
}

// Add (Integrated authentication): the form of a new IP range in the popup.
function addIntegratedAuthentication() {
    openPopup(null, AppBase + 'Settings/IPRange');
}

// Edit (Integrated authentication): the chosen IP range's form in the popup.
function editIntegratedAuthentication() {
    openPopup(null, AppBase + 'Settings/IPRange?id=' + selectedIPRanges()[0]);
}

// Remove (Integrated authentication): the chosen IP ranges removed, asked first.
function deleteIntegratedAuthentication() {
    if (!confirm('Do you want to remove the selected IP ranges?')) return;
    ask(AppBase + 'Settings/DeleteIPRanges', 'POST', { ids: selectedIPRanges().join(',') }).then(showAnswer);
}

// New setting (Advanced): the form of a setting in the popup.
gridHelper.new = function () {
    openPopup(null, AppBase + 'Settings/AdvancedSetting');
};

// Edit (Advanced): the selected setting's form in the popup.
gridHelper.edit = function () {
    openPopup(null, AppBase + 'Settings/AdvancedSetting?id=' + selectedKeys()[0]);
};

// Remove (Advanced): the selected settings removed (they take their defaults again), asked first.
gridHelper.delete = function () {
    if (!confirm('Do you want to remove the selected settings?')) return;
    ask(AppBase + 'Settings/DeleteAdvancedSettings', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
};
