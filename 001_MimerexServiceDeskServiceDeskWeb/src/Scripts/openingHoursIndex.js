// Remove (opening hours selected, or the list opened on one): OpeningHour/Delete of them; the list reloaded.
function removeOpeningHours() {
    var ids = selectedKeys();
    ask(AppBase + 'OpeningHour/Delete', 'POST', { ids: (ids.length ? ids : [routeValue('id')]).join(',') }).then(showAnswer);
}

// Remove (the opening hours' detail): OpeningHour/Delete of them; the opening hours' list shown.
function removeOpeningHour() {
    ask(AppBase + 'OpeningHour/Delete', 'POST', { ids: routeValue('id') }).then(function () { location.href = AppBase + 'OpeningHours'; });
}
