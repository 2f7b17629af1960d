// The commands of an opening hours' working hours (OpeningHour/WeekOpeningHours/5) and exceptions
// (OpeningHour/OpeningHoursExceptions/5).

// New interval of the working hours: its form (OpeningHour/EditWeekOpeningHours) in the popup.
function addWeekOpeningHours() {
    return openPopup(null, AppBase + 'OpeningHour/EditWeekOpeningHours?selectWeekOpeningHoursId=0&openingHoursId=' + routeValue());
}

// Edit of the selected interval: its form (OpeningHour/EditWeekOpeningHours) in the popup.
function editWeekOpeningHours() {
    return openPopup(null, AppBase + 'OpeningHour/EditWeekOpeningHours?selectWeekOpeningHoursId=' + selectedKeys()[0] + '&openingHoursId=' + routeValue());
}

// Remove of the selected intervals: OpeningHour/DeleteWeekOpeningHours, then the list again.
function deleteWeekOpeningHours() {
    ask(AppBase + 'OpeningHour/DeleteWeekOpeningHours', 'POST', { ids: selectedKeys().join(','), openingHoursId: routeValue() }).then(showAnswer);
}

// New exception: its form (OpeningHour/EditOpeningHoursExceptions) in the popup.
function addOpeningHoursExceptions() {
    return openPopup(null, AppBase + 'OpeningHour/EditOpeningHoursExceptions?selectOpeningHoursExceptionsId=0&openingHoursId=' + routeValue());
}

// Edit of the selected exception: its form (OpeningHour/EditOpeningHoursExceptions) in the popup.
function editOpeningHoursExceptions() {
    return openPopup(null, AppBase + 'OpeningHour/EditOpeningHoursExceptions?selectOpeningHoursExceptionsId=' + selectedKeys()[0] + '&openingHoursId=' + routeValue());
}

// Remove of the selected exceptions: OpeningHour/DeleteOpeningHoursExceptions, then the list again.
function deleteOpeningHoursExceptions() {
    ask(AppBase + 'OpeningHour/DeleteOpeningHoursExceptions', 'POST', { ids: selectedKeys().join(','), openingHoursId: routeValue() }).then(showAnswer);
}
