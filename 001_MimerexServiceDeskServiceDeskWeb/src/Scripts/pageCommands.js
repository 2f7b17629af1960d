// A value of the page's own address that a command's action needs: the query's value of that name, or for the id
// the route's {id} (the last segment of the path, as in Ticket/5 or SWProfile/Products/5).
function routeValue(name) {
    var value = new URLSearchParams(location.search).get(name || 'id');
    if (value || (name && name !== 'id')) return value;
    var last = location.pathname.split('/').filter(Boolean).pop();
    return /^\d+$/.test(last) ? last : null;
}

// What a command does with the answer of an action that reports a failure by its status (HttpStatusCodeResult with
// the error's message): the message shown; else the answer as showAnswer takes it (a reload, a redirect, a message).
function answerOrFailure(response) {
    if (!response.ok) { alert(response.statusText || response.status); return; }
    showAnswer(response);
}
