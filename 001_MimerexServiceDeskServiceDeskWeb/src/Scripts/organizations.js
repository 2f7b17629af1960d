// Remove / Restore removed (organizations selected, or the organization's detail): Organization/Delete or Recover of
// them; the page reloaded.
function removeOrRecoverOrganization(remove) {
    var ids = selectedKeys();
    ask(AppBase + 'Organization/' + (remove ? 'Delete' : 'Recover'), 'POST', { ids: (ids.length ? ids : [routeValue('id')]).join(',') })
        .then(showAnswer);
}
