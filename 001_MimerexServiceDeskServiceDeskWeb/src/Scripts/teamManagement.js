// Remove (a team member selected, TeamManagement): Person/Delete of the person; its redirect (the team) followed.
function deletePerson() {
    ask(AppBase + 'Person/Delete', 'POST', { id: selectedKeys()[0] }).then(showAnswer);
}
