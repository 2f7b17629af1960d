// The grid's own client, for every list (Shared/Grid/_Grid: table.grid): paging, sorting, filters, the views (show,
// save, delete, pin, unpin, move, restore), their columns, sharing, the export to Excel, and the tickets list's own
// callbacks (a row's related tickets, a row again, the views' unread counts). Each asks the grid's callbacks
// (GridController) with CallbackModel's fields, as JSON: name (the table's data-type), the view (data-view, then the
// view of the answers) with its columns as fields, the page (startRow, recordsPerSelect) and in additionalData the
// views' state as the page holds them (statestring, which the answers give again: data-options.state) with the page's
// parameters of the grid (data-options.additionalData). The answer's rows (html), rowCount and view go back into the
// table; the controls stand under it.

// The state of each grid on the page, kept on its table (table.gridState), also of a list that comes later (a
// detail's tab, a popup's form).
document.addEventListener('DOMContentLoaded', function () {
    gridStart();
    new MutationObserver(gridStart).observe(document.body, { childList: true, subtree: true });
});
function gridStart() {
    document.querySelectorAll('table.grid[data-type]').forEach(function (table) {
        if (table.gridState) return;
        var options = JSON.parse(table.getAttribute('data-options') || '{}');
        var count = table.nextElementSibling && table.nextElementSibling.matches('.grid-count') ? table.nextElementSibling : null;
        table.gridState = {
            options: options, state: options.state, view: null, startRow: 0,
            // The rows of a page (SelectCallbackResponse.DefaultRecordsPerSelect, as the page shows them).
            recordsPerSelect: 100,
            rowCount: count ? parseInt(count.textContent.replace(/^\D*/, ''), 10) || 0 : 0,
            counts: {}, count: count, controls: document.createElement('div'), panel: document.createElement('div')
        };
        table.gridState.controls.className = 'grid-controls';
        (count || table).after(table.gridState.controls, table.gridState.panel);
        // The page's view with its columns' sort and filters (Grid/GetViewCols), for the headers and the controls.
        gridAsk(table, null, null, 'Grid/GetViewCols').then(function (view) {
            if (!view) return;
            table.gridState.view = view;
            gridDraw(table);
            gridUnreadCounts(table);
        });
        if (options.unread) setInterval(function () { gridUnreadCounts(table); }, 60000);
    });
}

// The callback's fields for the grid's view as the table holds it, with the given ones (extra: callback's fields,
// its additionalData added to the grid's).
function gridModel(table, callback, extra) {
    var grid = table.gridState, view = grid.view || {}, additional = extra && extra.additionalData || {};
    var model = {
        name: table.getAttribute('data-type'), callback: callback, viewId: view.ViewId || table.getAttribute('data-view'),
        viewName: view.Name, viewIndex: view.Index || 0, unpinned: !!view.Unpinned, sharedViewId: view.SharedViewId || 0,
        sharedViewOwner: view.OwnerPersonId || 0, sharedViewOwnerName: view.OwnerPersonName, filterActive: false,
        fields: [], startRow: grid.startRow, recordsPerSelect: grid.recordsPerSelect, archive: -1,
        removed: table.hasAttribute('data-removed') ? 1 : 0, showTiles: !!grid.options.showTiles,
        additionalData: { statestring: grid.state }
    };
    // The columns of the view (before its answer, those of the headers); the selection boxes come with every view.
    (view.Columns || Array.prototype.map.call(table.querySelectorAll('thead th[data-id]'), function (th) {
        return { Definition: { Id: th.getAttribute('data-id'), Flags: 0 }, Sort: { Direction: 0, Order: -1 }, Width: 100 };
    })).forEach(function (column) {
        if (column.Definition.Flags & 0x800) return;
        model.fields.push({ id: column.Definition.Id, filter: column.Filter, sort: column.Sort.Direction, sortOrder: column.Sort.Order,
            width: column.Width, valuesFilter: column.ValuesFilter || 0 });
        if (column.Filter) model.filterActive = true;
    });
    [grid.options.additionalData || {}, additional].forEach(function (data) {
        Object.keys(data).forEach(function (name) { if (data[name] != null) model.additionalData[name] = String(data[name]); });
    });
    Object.keys(extra || {}).forEach(function (name) { if (name !== 'additionalData') model[name] = extra[name]; });
    return model;
}

// A callback of the grid (Grid/Callback, or the address given); its answer, whose views' state the table keeps. A
// failure is told, but not that of the page's first ask (a grid whose callbacks lack parameters that its page does not
// give stays as the page shows it) nor that of the counts' timer.
function gridAsk(table, callback, extra, url) {
    return ask(AppBase + (url || 'Grid/Callback'), 'POST', JSON.stringify(gridModel(table, callback, extra)))
        .then(function (response) {
            if (!response.ok && table.gridState.view && callback !== 'unreadTicketsCount') alert(response.statusText || response.status);
            if (!response.ok) throw new Error(response.status);
            return response.json();
        })
        .then(function (answer) {
            if (answer && (answer.stateString || answer.StateString)) table.gridState.state = answer.stateString || answer.StateString;
            return answer;
        });
}

// The rows of the view (select, Grid/CallbackAsync) with the given fields: the answer's rows, count and view in the
// table. A selection made before is gone with its rows, and so are the commands for it.
function gridSelect(table, extra) {
    return gridAsk(table, 'select', extra, 'Grid/CallbackAsync').then(function (answer) {
        var grid = table.gridState, selected = selectedRows(table).length;
        if (answer.view) { grid.view = answer.view; table.setAttribute('data-view', answer.view.ViewId); }
        grid.rowCount = answer.rowCount;
        table.tBodies[0].innerHTML = answer.html;
        if (table.getAttribute('data-field')) checkSelectedRows(table);
        if (selected) refreshCommands(table);
        gridDraw(table);
        return answer;
    });
}

// The view again from its first page (after its sort, filters or columns changed, or another view).
function gridReselect(table, extra) {
    table.gridState.startRow = 0;
    return gridSelect(table, extra);
}

// The grid's views from its state (the state's XML, written "#cpp:" with '"' as /q and '/' as //): pinned first.
function gridViews(table) {
    var xml = (table.gridState.state || '').replace(/^#cpp:/, '').replace(/;$/, '')
        .replace(/\/(q|\/)/g, function (all, c) { return c === 'q' ? '"' : '/'; });
    var nodes = new DOMParser().parseFromString(xml, 'text/xml').querySelectorAll('GridCtrl > View');
    return Array.prototype.map.call(nodes, function (node) {
        return {
            id: node.getAttribute('ViewId'), name: node.getAttribute('View'), shared: node.getAttribute('SharedViewId'),
            unpinned: node.getAttribute('Unpinned') === '1' && node.getAttribute('ShowUnpinned') !== '1',
            unread: node.getAttribute('UnreadTicketsCount') === '1'
        };
    }).sort(function (a, b) { return a.unpinned - b.unpinned; });
}

// A plain control under the table (a button, or the element named) that does what is given.
function gridControl(parent, label, action, tag) {
    var control = document.createElement(tag || 'button');
    if (!tag) { control.type = 'button'; control.textContent = label; control.addEventListener('click', action); }
    parent.appendChild(control);
    return control;
}

// The headers (each sorts by a click, with a filter under it) and the controls of the grid's view.
function gridDraw(table) {
    var grid = table.gridState, view = grid.view;
    if (!view) return;
    var captions = document.createElement('tr'), filters = document.createElement('tr');
    view.Columns.forEach(function (column) {
        var th = document.createElement('th'), filter = document.createElement('th'), flags = column.Definition.Flags;
        th.setAttribute('data-id', column.Definition.Id);
        th.textContent = (column.Definition.Caption || '') + ['', ' \u25b2', ' \u25bc'][column.Sort.Direction];
        if (flags & 0x1) th.addEventListener('click', function () { gridSort(table, column); });
        captions.appendChild(th);
        if (!(flags & 0x804)) {
            var input = gridControl(filter, null, null, 'input');
            input.type = 'search';
            input.value = column.Filter || '';
            input.addEventListener('change', function () { gridFilter(table, column, input.value, 0); });
            input.addEventListener('keydown', function (event) {
                if (event.key === 'Enter') { event.preventDefault(); gridFilter(table, column, input.value, 0); }
            });
            gridControl(filter, '\u25be', function () { gridValues(table, column, filter); });
        }
        filters.appendChild(filter);
    });
    table.tHead.innerHTML = '';
    table.tHead.append(captions, filters);
    if (grid.count) grid.count.textContent = grid.count.textContent.replace(/\d+$/, grid.rowCount);

    var controls = grid.controls, shown = table.tBodies[0].rows.length;
    controls.innerHTML = '';
    gridControl(controls, 'Previous', function () {
        grid.startRow = Math.max(0, grid.startRow - grid.recordsPerSelect);
        gridSelect(table);
    }).disabled = grid.startRow === 0;
    gridControl(controls, null, null, 'span').textContent = ' ' + (shown ? grid.startRow + 1 : 0) + '-' + (grid.startRow + shown) + ' ';
    gridControl(controls, 'Next', function () {
        grid.startRow += grid.recordsPerSelect;
        gridSelect(table);
    }).disabled = grid.options.countsRows ? grid.startRow + shown >= grid.rowCount : shown < grid.recordsPerSelect;
    if (grid.options.views) gridViewControls(table, controls);
    gridControl(controls, 'Excel', function () {
        gridAsk(table, 'analyzeInExcel').then(function (answer) { location.href = AppBase + 'Grid/DownloadExcelReport/' + answer.SessionId; });
    });
}

// The views' controls: the view shown (a choice of the grid's views, with their unread counts), its name, and what
// is done with it (UpdateRequestedView's commands: those that change the view shown ask the rows again).
function gridViewControls(table, controls) {
    var grid = table.gridState, view = grid.view, views = gridViews(table);
    var choice = gridControl(controls, null, null, 'select');
    views.forEach(function (other) {
        choice.add(new Option(gridViewName(table, other), other.id, false, other.id === view.ViewId));
    });
    choice.addEventListener('change', function () { gridReselect(table, { command: 'show', additionalData: { __setViewId: choice.value } }); });
    var name = gridControl(controls, null, null, 'input');
    name.value = view.Name || '';
    var command = function (command, data, changesRows) {
        var extra = { command: command, viewName: name.value, additionalData: data || { __viewId: grid.view.ViewId } };
        return changesRows ? gridReselect(table, extra) : gridAsk(table, 'updateView', extra).then(function () {
            grid.view.Name = extra.viewName;
            gridDraw(table);
        });
    };
    gridControl(controls, 'Save', function () { command('save'); });
    // A new view (an empty viewId: its id comes back as __newViewId) of the columns shown, under the name given, saved.
    gridControl(controls, 'Save as new', function () {
        gridReselect(table, { viewId: '00000000-0000-0000-0000-000000000000', viewName: name.value, unpinned: false, sharedViewId: 0,
            sharedViewOwner: 0 }).then(function (answer) {
            command('save', { __viewId: answer.addParams.__newViewId });
        });
    });
    gridControl(controls, 'Delete', function () {
        var next = views.filter(function (other) { return other.id !== view.ViewId && !other.unpinned; })[0];
        if (confirm('Delete the view?')) command('delete', { __viewId: view.ViewId, __setViewId: next ? next.id : '' }, true);
    });
    gridControl(controls, view.Unpinned ? 'Pin' : 'Unpin', function () { command(view.Unpinned ? 'pin' : 'unpin', null, true); });
    // Move left: before the pinned view left of it.
    var pinned = views.filter(function (other) { return !other.unpinned; });
    var left = pinned[pinned.map(function (other) { return other.id; }).indexOf(view.ViewId) - 1];
    gridControl(controls, 'Move left', function () { command('move', { __viewId: view.ViewId, __nextViewId: left.id }); }).disabled = !left;
    gridControl(controls, 'Restore', function () { command('restore', null, true); });
    // The view's columns (gridSettings: Grid/_TableSettings), changed by its OK (columnsChange with the chosen ones).
    gridControl(controls, 'Columns', function () {
        gridForm(table, 'gridSettings', function (form) {
            var columns = Array.prototype.map.call(form.querySelectorAll('[name=__columns]:checked'), function (box) { return box.value; });
            return gridAsk(table, 'columnsChange', { additionalData: { __columns: columns.join(',') } }).then(function (answer) {
                grid.view = answer.View;
                return gridReselect(table);
            });
        });
    });
    // Sharing (shareView: Grid/_ShareViewForm, people and groups by their ids); its OK shares the view, or changes whom a
    // view shared before is shared with (updateShare).
    gridControl(controls, 'Share', function () {
        gridForm(table, 'shareView', function (form) {
            var ids = function (name) { return '[' + form.elements[name].value.split(',').filter(function (id) { return id.trim(); }).join(',') + ']'; };
            return view.SharedViewId
                ? command('updateShare', { __sharedViewId: view.SharedViewId, __userIds: ids('__userIds'), __groupIds: ids('__groupIds') }, true)
                : command('share', { __viewId: view.ViewId, __userIds: ids('__userIds'), __groupIds: ids('__groupIds') }, true);
        });
    });
    // The tickets list's views: related tickets under their rows, the counts of unread tickets.
    var setting = function (label, checked, parameter) {
        var box = gridControl(gridControl(controls, null, null, 'label'), null, null, 'input');
        box.type = 'checkbox';
        box.checked = !!checked;
        box.after(' ' + label);
        box.addEventListener('change', function () {
            var data = {};
            data[parameter] = box.checked;
            gridReselect(table, { additionalData: data }).then(function () { gridUnreadCounts(table); });
        });
    };
    if (grid.options.relations) setting('Relations', view.RelationsBrowsing, '__relationsBrowsing');
    if (grid.options.unread) setting('Unread count', view.UnreadTicketsCount, '__unreadTicketsCountEnabled');
}

// A view's name in the choice of views, with its unread tickets where they are counted.
function gridViewName(table, view) {
    var count = table.gridState.counts[view.id];
    return view.name + (view.shared ? ' (shared)' : '') + (view.unpinned ? ' (unpinned)' : '') + (count != null ? ' (' + count + ')' : '');
}

// A form that a callback renders (its Render) under the controls, with OK (done by the function given) and Cancel.
function gridForm(table, callback, ok) {
    var panel = table.gridState.panel;
    gridAsk(table, callback).then(function (answer) {
        panel.innerHTML = answer.Render;
        var form = panel.querySelector('form') || panel;
        form.addEventListener('submit', function (event) { event.preventDefault(); });
        gridControl(form, 'OK', function () { ok(form).then(function () { panel.innerHTML = ''; }); });
        gridControl(form, 'Cancel', function () { panel.innerHTML = ''; });
    });
}

// A header's click: the view sorted by that column first (ascending, or descending where the column sorts so first),
// its other sorted columns after it in their order; a second click reverses it.
function gridSort(table, column) {
    var direction = column.Sort.Direction === 1 ? 2 : column.Sort.Direction === 2 ? 1 : column.Definition.Flags & 0x2 ? 2 : 1;
    var before = column.Sort.Direction ? column.Sort.Order : Infinity;
    table.gridState.view.Columns.forEach(function (other) {
        if (other !== column && other.Sort.Direction && other.Sort.Order > -1 && other.Sort.Order < before) other.Sort.Order += 1;
    });
    column.Sort = { Direction: direction, Order: 0 };
    gridReselect(table);
}

// A column's filter (valuesFilter 1: chosen among its values), the rows it leaves.
function gridFilter(table, column, filter, valuesFilter) {
    if ((column.Filter || '') === filter && (column.ValuesFilter || 0) === valuesFilter) return;
    column.Filter = filter;
    column.ValuesFilter = valuesFilter;
    gridReselect(table);
}

// The values of a column under the other filters (possibleValues), to choose the rows of some of them.
function gridValues(table, column, cell) {
    gridAsk(table, 'possibleValues', { additionalData: { __column: column.Definition.Id } }).then(function (answer) {
        if (cell.querySelector('select')) cell.querySelector('select').remove();
        var list = gridControl(cell, null, null, 'select');
        list.multiple = true;
        answer.Values.filter(function (value) { return value != null; }).forEach(function (value) {
            var text = String(value);
            list.add(new Option(text, text, false, (column.Filter || '').indexOf('"' + text + '"') >= 0));
        });
        list.addEventListener('change', function () {
            var chosen = Array.prototype.map.call(list.selectedOptions, function (option) { return '"' + option.value + '"'; });
            gridFilter(table, column, chosen.join(' or '), chosen.length ? 1 : 0);
        });
    });
}

// The tickets list: a row's related tickets (expandRelations: the ticket, its row's guid and level) under it, all of
// them; clicked again, they are gone with theirs.
document.addEventListener('click', function (event) {
    var button = event.target.closest('table.grid button.grid-relations');
    if (!button) return;
    var row = button.closest('tr'), table = row.closest('table'), data = JSON.parse(row.getAttribute('data-row'));
    var collapse = function (guid) {
        table.querySelectorAll('tbody tr.relation-row-' + guid).forEach(function (child) {
            collapse(JSON.parse(child.getAttribute('data-row')).guid);
            child.remove();
        });
    };
    if (button.textContent === '-') { collapse(data.guid); button.textContent = '+'; return; }
    gridAsk(table, 'expandRelations', { startRow: 0, additionalData: { ticketId: row.getAttribute('data-key'), parentGuid: data.guid,
        relationLevel: data.relationLevel } }, 'Grid/CallbackAsync').then(function (answer) {
        row.insertAdjacentHTML('afterend', answer.html);
        button.textContent = '-';
    });
});

// Tickets changed on the page (their keys): their rows again (refreshRowOnly) in the page's lists that can ask for one
// row, gone where the view no longer shows the ticket; the views' unread counts again. False where no list can.
function gridRefreshRows(keys) {
    var tables = Array.prototype.filter.call(document.querySelectorAll('table.grid[data-type]'), function (table) {
        return table.gridState && table.gridState.options.refreshRow;
    });
    tables.forEach(function (table) {
        keys.forEach(function (key) {
            var row = table.querySelector('tbody tr[data-key="' + key + '"]');
            if (row) gridAsk(table, 'refreshRowOnly', { startRow: 0, additionalData: { ticketId: key } }, 'Grid/CallbackAsync')
                .then(function (answer) { row.outerHTML = answer.html; refreshCommands(table); });
        });
        gridUnreadCounts(table);
    });
    return tables.length > 0;
}

// The unread tickets of the views that count them (unreadTicketsCount), beside the views' names.
function gridUnreadCounts(table) {
    var grid = table.gridState;
    if (!grid.options.unread || !grid.view || !gridViews(table).some(function (view) { return view.unread; })) return;
    gridAsk(table, 'unreadTicketsCount', null, 'Grid/CallbackForUnreadTicketsCountAsync').then(function (answer) {
        grid.counts = answer.counts;
        gridViews(table).forEach(function (view) {
            var option = grid.controls.querySelector('option[value="' + view.id + '"]');
            if (option) option.textContent = gridViewName(table, view);
        });
    });
}
