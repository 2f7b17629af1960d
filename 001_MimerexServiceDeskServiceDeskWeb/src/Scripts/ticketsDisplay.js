// Tiles / Table (ToggleTicketsDisplayModeGroup, toggleTicketsDisplayMode('True' | 'False')): the tickets' list
// shown as tiles or as a table; the grid's select callback (grid.js, showTiles) keeps the person's choice for the
// page's grid; then the page is reloaded.
function toggleTicketsDisplayMode(showTiles) {
    var grid = document.querySelector('table.grid[data-type]');
    gridSelect(grid, { showTiles: String(showTiles).toLowerCase() === 'true' }).then(function () { location.reload(); });
}
