// Remove (an e-mail signature selected, Person/EmailSignatures): Person/RemoveSignature of the signature; the page
// reloaded.
function removeSignature() {
    ask(AppBase + 'Person/RemoveSignature', 'POST', { signatureId: selectedKeys()[0] }).then(showAnswer);
}

// Set out of office for person (one whose delegate the person is, selected on Person/OutOfOffice): the form
// Person/SetOutOfOffice of that person, in a popup.
function setOutOfOffice() {
    openPopup(null, AppBase + 'Person/SetOutOfOffice?personId=' + selectedKeys()[0]);
}
