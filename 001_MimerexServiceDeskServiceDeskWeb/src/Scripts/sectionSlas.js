// Stop inheriting (a service's SLAs): the service keeps its own SLA rights from now on (Section/DisableInheritance).
function disableInheritance() {
    ask(AppBase + 'Section/DisableInheritance?sectionId=' + routeValue('sectionId')).then(showAnswer);
}
