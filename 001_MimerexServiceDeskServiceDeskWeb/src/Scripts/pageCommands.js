// What a command does with the answer of an action that reports a failure by its status (HttpStatusCodeResult with
// the error's message): the message shown; else the answer as showAnswer takes it (a reload, a redirect, a message).
function answerOrFailure(response) {
    if (!response.ok) { alert(response.statusText || response.status); return; }
    showAnswer(response);
}
