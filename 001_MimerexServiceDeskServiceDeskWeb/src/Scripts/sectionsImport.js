// Upload (ImportSectionsGroup, on the checked services' file, Sections/CheckImport): the file's services imported
// (Sections/Import, with the checked file's parentSectionId and xmlGuid that the page's link names); the import's
// protocol takes the link's place.
function importSections() {
    var link = document.querySelector('a[href*="xmlGuid="]');
    ask(link.getAttribute('href'))
        .then(function (response) { return response.json(); })
        .then(function (html) { link.parentNode.outerHTML = html; });
}
