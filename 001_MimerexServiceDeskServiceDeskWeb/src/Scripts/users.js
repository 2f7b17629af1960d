// The commands of the users' list and of a user's detail (Administration > Users; UsersController, UserController).

// Whether the commands are the user's detail (User/Index/5) rather than the users' list: the action goes back there.
function isUserDetail() {
    return !document.querySelector('table.grid');
}

// Remove (remove true) or Restore of a user: User/RemoveOrRecover, which goes back to the list or the detail.
function removeOrRecoverUser(userId, remove) {
    ask(AppBase + 'User/RemoveOrRecover', 'POST', { userId: userId, removeUser: remove, isDetail: isUserDetail() }).then(showAnswer);
}

// Hide (hide true) or Restore hidden of a user: User/ShowOrHide, which goes back to the list or the detail.
function showOrHideUser(userId, hide) {
    ask(AppBase + 'User/ShowOrHide', 'POST', { userId: userId, hideUser: hide, isDetail: isUserDetail() }).then(showAnswer);
}

// Out of office of a user: its form (Person/SetOutOfOffice) in the popup.
function setUserOutOfOffice(personId) {
    return openPopup(null, AppBase + 'Person/SetOutOfOffice?personId=' + personId);
}

// Set profile of a user: its form (User/SetProfile) in the popup.
function setUserProfile(personId) {
    return openPopup(null, AppBase + 'User/SetProfile?personId=' + personId);
}

// Change password of a user (users' list, user's detail, team management): its form (User/SetPassword) in the popup.
function setUserPassword(personId) {
    return openPopup(null, AppBase + 'User/SetPassword?personId=' + personId);
}

// Remove (remove true) or Restore of the selected users: Users/RemoveOrRecover, then the list again.
function deleteOrRecoverMultipleUsers(remove) {
    ask(AppBase + 'Users/RemoveOrRecover', 'POST', { ids: selectedKeys().join(','), remove: remove }).then(showAnswer);
}

// Hide the selected users: Users/Hide, then the list again.
function hideMultipleUsers() {
    ask(AppBase + 'Users/Hide', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
}

// Restore hidden of the selected users: Users/Show, then the list again.
function showMultipleUsers() {
    ask(AppBase + 'Users/Show', 'POST', { ids: selectedKeys().join(',') }).then(showAnswer);
}

// The presence badges of people's portraits (Shared/_Presence, data-presence-id: the person's Azure object id): every
// five minutes each is replaced by its person's presence now (Person/GetPresence), keeping its size.
function refreshPresence() {
    document.querySelectorAll('[data-presence-id]').forEach(function (badge) {
        ask(AppBase + 'Person/GetPresence?azureObjectId=' + encodeURIComponent(badge.getAttribute('data-presence-id')))
            .then(function (response) { return response.text(); })
            .then(function (html) {
                var answer = document.createElement('div');
                answer.innerHTML = html;
                var fresh = answer.querySelector('[data-presence-id]');
                if (!fresh) return;
                badge.classList.forEach(function (name) { if (/^presence-/.test(name)) fresh.classList.add(name); });
                badge.replaceWith(fresh);
            });
    });
}
setInterval(refreshPresence, 5 * 60 * 1000);
