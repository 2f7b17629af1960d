// The context menu of a grid row in a list that names its commands (data-commands) and of an object of the objects
// tree: a right-click chooses the row (or object) as a click does, and where its commands mark groups for the menu
// (ShowInContextMenu; nav.commands' data-context, the commands themselves), those groups (Ticket/GetContextMenu) are
// shown at the pointer until the next click.
document.addEventListener('contextmenu', function (event) {
    var row = event.target.closest('[data-commands] table.grid tbody tr[data-key], .objects-tree li[data-id]');
    if (!row) return;
    event.preventDefault();
    event.stopPropagation();
    chooseForContextMenu(row).then(function () {
        var nav = document.querySelector('nav.commands'), commands = nav && nav.getAttribute('data-context');
        if (!commands) return;
        ask(AppBase + 'Ticket/GetContextMenu', 'POST', { commands: commands })
            .then(function (response) { return response.text(); })
            .then(function (html) {
                var menu = document.getElementById('context-menu');
                if (!menu) {
                    menu = document.createElement('dialog');
                    menu.id = 'context-menu';
                    document.body.appendChild(menu);
                }
                menu.innerHTML = html;
                menu.style.position = 'absolute';
                menu.style.margin = '0';
                menu.style.left = event.pageX + 'px';
                menu.style.top = event.pageY + 'px';
                menu.show();
            });
    });
});

// The row (or tree object) right-clicked chosen, unless it is already; its commands asked as a click asks them.
function chooseForContextMenu(row) {
    if (row.matches('.objects-tree li')) return row.classList.contains('selected') ? Promise.resolve() : chooseTreeObject(row);
    var box = row.querySelector('input.grid-select');
    if (box ? box.checked : row.classList.contains('selected')) return Promise.resolve();
    if (box) box.checked = true;
    else {
        row.parentNode.querySelectorAll('tr.selected').forEach(function (other) { other.classList.remove('selected'); });
        row.classList.add('selected');
    }
    return refreshCommands(row.closest('table')) || Promise.resolve();
}

// Any click (a command of the menu too, after its own) closes the menu.
document.addEventListener('click', function () {
    var menu = document.getElementById('context-menu');
    if (menu && menu.open) menu.close();
});
