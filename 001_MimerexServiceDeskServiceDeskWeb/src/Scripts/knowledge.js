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

// Knowledge base of a message's form (Act/New: the .insert-article dialog, the knowledge base's search in its choose
// mode): the articles found (KnowledgeBase/GetKnowledgeList), searched again by the dialog's form, in the dialog.
function openInsertArticle(button) {
    var dialog = button.form.parentNode.querySelector('dialog.insert-article');
    dialog.actForm = button.form;
    if (!dialog.hasAttribute('data-ready')) {
        dialog.setAttribute('data-ready', '');
        // The dialog's own search and choice (kept from the popup's form handling where the form is in one).
        dialog.addEventListener('submit', function (event) {
            event.preventDefault();
            event.stopPropagation();
            findArticles(dialog, event.target.querySelector('[name="searchedText"]').value);
        });
        dialog.addEventListener('click', function (event) {
            var article = event.target.closest('[data-article-id]');
            if (!article) return;
            event.preventDefault();
            dialog.close();
            insertArticle(dialog.actForm, article.getAttribute('data-article-id'));
        });
    }
    findArticles(dialog, '');
    dialog.showModal();
}
function findArticles(dialog, text) {
    ask(dialog.getAttribute('data-list') + '&searchedText=' + encodeURIComponent(text))
        .then(function (response) { return response.text(); })
        .then(function (html) { dialog.querySelector('.articles-found').innerHTML = html; });
}

// The chosen article into the message: its text at the cursor (KnowledgeBase/SelectArticle, its in-text images
// copied into the form's upload; plain text where the message is), its name as the subject where there is none, and
// its files among the message's attachments (Document/CopyFromKBArticle, a plain message's pictures too), after the
// warning that files of forbidden kinds stay out (Document/HasKBArticleProhibitedAttachment).
function insertArticle(form, id) {
    var json = function (response) { return response.json(); };
    var html = form.querySelector('[name$=".IsHtml"]'), isHtml = !!html && html.value.toLowerCase() === 'true';
    var files = form.querySelector('[name="Attachments.UniqueUploadId"]').value;
    ask(AppBase + 'KnowledgeBase/SelectArticle?id=' + id + '&uploadId=' + form.querySelector('[name="UniqueUploadId"]').value + '&isHtml=' + isHtml)
        .then(json).then(function (article) {
            var text = form.querySelector('[name="Text"]'), at = text.selectionStart || 0, subject = form.querySelector('[name="Subject"]');
            text.value = text.value.slice(0, at) + (article.HtmlArticle || article.mArticle || '') + text.value.slice(at);
            if (subject && !subject.value) subject.value = article.sArticle;
        });
    ask(AppBase + 'Document/HasKBArticleProhibitedAttachment?uniqueId=' + files + '&articleId=' + id).then(json)
        .then(function (answer) {
            if (answer.hasProhibited) alert(answer.message);
            return ask(AppBase + 'Document/CopyFromKBArticle?uniqueId=' + files + '&articleId=' + id + '&picturesAsAttachment=' + !isHtml);
        })
        .then(json).then(function (copied) {
            var list = form.querySelector('.fileinput-button').parentElement;
            copied.forEach(function (file) {
                var link = document.createElement('a');
                link.href = file.showLink;
                link.textContent = file.name;
                list.appendChild(link);
            });
        });
}
