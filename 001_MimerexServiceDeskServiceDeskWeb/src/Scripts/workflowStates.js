// New state (a process's workflow as a list, Process/Workflow): the state form Process/EditState of a new state of
// the page's process.
function createState() {
    location.href = AppBase + 'Process/EditState?processId=' + routeValue('id') + '&stateId=0';
}
