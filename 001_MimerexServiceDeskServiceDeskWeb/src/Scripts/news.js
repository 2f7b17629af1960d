// The commands of a news post (News/5, ShowNews) and of the news' management (News/Manage).

// Hide for all of the news post (the page's or the selected one): News/Hide, then the page again.
function hide() {
    ask(AppBase + 'News/Hide', 'POST', { id: selectedKeys()[0] || routeValue() }).then(showAnswer);
}
