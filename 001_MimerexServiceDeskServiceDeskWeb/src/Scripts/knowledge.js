// The commands of the knowledge base (KnowledgeBase/Index), an article (Knowledge/5) and its management (KnowledgeBase/Manage).

// The article of a command: the one it names, else the selected one, else the page's.
function knowledgeId(id) {
    return id || selectedKeys()[0] || routeValue();
}

// Remove of the article: Knowledge/Remove, then the page again.
function removeKnowledge(id) {
    ask(AppBase + 'Knowledge/Remove?id=' + knowledgeId(id)).then(showAnswer);
}

// Restore of the removed article: Knowledge/Restore, then the page again.
function restore(id) {
    ask(AppBase + 'Knowledge/Restore?id=' + knowledgeId(id)).then(showAnswer);
}

// Advanced search / Basic search of the knowledge base: the articles listed (KnowledgeBase/GetKnowledgeList) with or
// without those of the service's subordinate services, and the command named after the other search.
function changeText() {
    var list = document.querySelector('[data-load*="GetKnowledgeList"]');
    var url = new URL(list.getAttribute('data-load'), location.href);
    var advanced = url.searchParams.get('subordinateServices') !== 'true';
    url.searchParams.set('subordinateServices', advanced);
    list.setAttribute('data-load', url.pathname + url.search);
    ask(url.pathname + url.search).then(function (response) { return response.text(); }).then(function (html) { list.innerHTML = html; });
    var command = document.querySelector('a.advancedSearchType');
    if (!command) return false;
    if (!command.hasAttribute('data-text')) command.setAttribute('data-text', command.textContent);
    command.textContent = advanced ? 'Basic search' : command.getAttribute('data-text');
    return false;
}

// More of a service's articles in the catalog (NewTicket/SectionCatalog): all of them (KnowledgeBase/GetKnowledgeListFromSection,
// the link's address) in place of its tiles.
function allServiceKnowledge(event, link) {
    event.preventDefault();
    ask(link.href).then(function (response) { return response.text(); })
        .then(function (html) { link.closest('.service-knowledge').innerHTML = html; });
    return false;
}
