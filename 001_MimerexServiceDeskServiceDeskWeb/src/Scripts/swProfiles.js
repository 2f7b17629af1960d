// The commands of a software profile's products (SWProfile/Products/5).

// Optional (1), Obligatory (2) or Forbidden (3) of the selected products: SWProfile/ChangeProductPresence, then the list again.
function manageProductPresence(presence) {
    ask(AppBase + 'SWProfile/ChangeProductPresence', 'POST', { profileId: routeValue(), ids: selectedKeys().join(','), presence: presence }).then(showAnswer);
}
