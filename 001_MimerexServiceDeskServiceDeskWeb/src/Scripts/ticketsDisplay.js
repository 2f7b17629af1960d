// Tiles / Table (ToggleTicketsDisplayModeGroup, toggleTicketsDisplayMode('True' | 'False')): the tickets' list
// shown as tiles or as a table; the grid's select callback (Grid/Callback, showTiles) keeps the person's
// choice for the page's grid (its type, data-type); then the page is reloaded.
function toggleTicketsDisplayMode(showTiles) {
    var grid = document.querySelector('table.grid[data-type]');
    ask(AppBase + 'Grid/Callback', 'POST', { name: grid.getAttribute('data-type'), callback: 'select', showTiles: showTiles })
        .then(answerOrFailure);
}
