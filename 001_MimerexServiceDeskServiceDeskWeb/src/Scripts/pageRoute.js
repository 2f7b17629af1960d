// A route value of the page, which the commands of a detail (or of a list of its item's parts) act on: from the
// query (?personId=5), or for id the last part of the path (OpeningHour/5, Process/TicketColumns/5).
function routeValue(name) {
    return new URLSearchParams(location.search).get(name) || (name === 'id' ? location.pathname.split('/').pop() : null);
}
