// A process's workflow (Process/Workflow/{id}): Show diagram / Show list keep the person's choice
// (Process/Workflow's showList) and show the workflow so.
function loadWorkflowDiagram() {
    location.href = AppBase + 'Process/Workflow?id=' + routeValue('id') + '&showList=false';
}

function loadWorkflowList() {
    location.href = AppBase + 'Process/Workflow?id=' + routeValue('id') + '&showList=true';
}
