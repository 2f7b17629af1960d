// A request of the site's own, as the page's script makes it (an AJAX request, with the session's cookies). A post
// sends its fields (an object, whose arrays post each value, or a FormData) and the layout's anti-forgery token, or
// JSON text as it is (the grid's callbacks, whose views' state the check of a form's values refuses). The answer of
// an operation that the performance meter measures in the browser is kept for it (performance.js).
function ask(url, method, fields) {
    var options = { method: method || 'GET', credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } };
    if (options.method === 'POST' && typeof fields === 'string') {
        options.headers['Content-Type'] = 'application/json';
        options.body = fields;
    } else if (options.method === 'POST') {
        var body = fields instanceof FormData ? fields : new FormData();
        if (!(fields instanceof FormData)) {
            Object.keys(fields || {}).forEach(function (name) {
                [].concat(fields[name]).forEach(function (value) { body.append(name, value); });
            });
        }
        var token = document.querySelector('input[name="__RequestVerificationToken"]');
        if (token && !body.has('__RequestVerificationToken')) body.append('__RequestVerificationToken', token.value);
        options.body = body;
    }
    var started = Date.now();
    return fetch(url, options).then(function (response) { measurePerformance(response, started); return response; });
}

// The rows selected in the page's grids (Shared/Grid/_Grid), or in one grid: those whose .grid-select box is checked,
// and in a grid without such boxes the row chosen by a click (.selected).
function selectedRows(grid) {
    return Array.prototype.filter.call((grid || document).querySelectorAll('table.grid tbody tr'), function (row) {
        var box = row.querySelector('input.grid-select');
        return box ? box.checked : row.classList.contains('selected');
    });
}

// The keys of the rows selected in the page's grid.
function selectedKeys() {
    return selectedRows().filter(function (row) { return row.hasAttribute('data-key'); })
        .map(function (row) { return row.getAttribute('data-key'); });
}

// A grid's row chosen by a click: its box toggled, or in a grid without boxes the row itself, one at a time. Where the
// list names its page's commands (data-commands: the page's CommandsForPage; data-commands-param and
// data-commands-param2: what the commands take as param1 and param2, see commandsParam), the commands are asked
// again for the selection (Ticket/GetCommands): those of a selected row (Edit, Remove, ...) show. A page may name
// the type for one chosen row (data-commands-one) and for several (data-commands-many), each with its own params
// where given (data-commands-one-param, data-commands-many-param2, ...); several rows on a page without a type for
// them count as none. refreshCommands answers the request (done when the commands show).
document.addEventListener('click', function (event) {
    var row = event.target.closest('table.grid tbody tr');
    if (!row || event.target.closest('a, input, button, select, label')) return;
    var box = row.querySelector('input.grid-select');
    if (box) { box.click(); return; }
    row.parentNode.querySelectorAll('tr.selected').forEach(function (other) { if (other !== row) other.classList.remove('selected'); });
    row.classList.toggle('selected');
    refreshCommands(row.closest('table'));
});
document.addEventListener('change', function (event) {
    if (event.target.matches('table.grid input.grid-select')) refreshCommands(event.target.closest('table'));
});
function refreshCommands(table) {
    // The list's detail pane follows the choice too (detailPane.js).
    table.dispatchEvent(new CustomEvent('rowschosen', { bubbles: true }));
    var page = table.closest('[data-commands]'), nav = document.querySelector('nav.commands');
    if (!page || !nav) return;
    var rows = selectedRows(table);
    if (rows.length > 1 && !page.hasAttribute('data-commands-many')) rows = [];
    var kind = rows.length > 1 ? 'data-commands-many'
        : rows.length && page.hasAttribute('data-commands-one') ? 'data-commands-one' : 'data-commands';
    var spec = function (name) {
        return page.getAttribute(page.hasAttribute(kind + name) ? kind + name : 'data-commands' + name);
    };
    var base = page.getAttribute('data-commands-base');
    return ask(AppBase + 'Ticket/GetCommands', 'POST', {
        type: page.getAttribute(kind),
        param1: commandsParam(spec('-param'), rows, base),
        param2: commandsParam(spec('-param2'), rows, base)
    })
        .then(function (response) { return response.text(); })
        .then(function (html) { nav.outerHTML = html; });
}

// One param of a list's commands for its chosen rows (a row's values only where one is chosen): a data column's name
// gives the row's value ('' without a row); a number or true/false is that value, whatever is chosen; #count is how
// many rows are chosen, #keys their keys (data-key) joined by commas; a name ending in ? is whether the row holds a
// value there (true/false); a text in quotes ('text') is that text, whatever is chosen; several of these joined by
// commas give their values so joined ("bHidden,dPersonRemoved").
// An object of the helper's fields gives the helper's JSON: the page's own fields (data-commands-base: those its
// action starts the commands with), and with rows chosen each field named, from its data column or word (#keys: a
// list), a list of each chosen row's value of a data column named in brackets (["lintClassId"]) or as it is (a
// number or true/false).
function commandsParam(spec, rows, base) {
    if (!spec) return '';
    var row = rows.length === 1 ? JSON.parse(rows[0].getAttribute('data-row')) : null;
    var keys = rows.map(function (chosen) { return chosen.getAttribute('data-key'); });
    var value = function (name) {
        if (name === '#count') return rows.length;
        if (name === '#keys') return keys;
        if (name.slice(-1) === '?') return !!row && row[name.slice(0, -1)] != null;
        return row ? row[name] : undefined;
    };
    if (spec.charAt(0) !== '{') return spec.split(',').map(function (part) {
        var found = /^'.*'$/.test(part) ? part.slice(1, -1) : /^(-?\d+|true|false)$/.test(part) ? part : value(part);
        return found == null ? '' : String(found);
    }).join(',');
    var helper = JSON.parse(base || '{}'), fields = JSON.parse(spec);
    if (rows.length) Object.keys(fields).forEach(function (field) {
        helper[field] = Array.isArray(fields[field]) ? rows.map(function (chosen) { return JSON.parse(chosen.getAttribute('data-row'))[fields[field][0]]; })
            : typeof fields[field] === 'string' ? value(fields[field]) : fields[field];
    });
    return JSON.stringify(helper);
}

// A value of the page's own address that a command's action needs: the query's value of that name (?name=5), else
// the id of the page's record: a detail's own (the address of its parts, Shared/Detail/_Detail) or the number that
// ends the page's path (the route's {id}, as in Ticket/5 or SWProfile/Products/5).
function routeValue(name) {
    var value = new URLSearchParams(location.search).get(name || 'id');
    if (value) return value;
    var part = document.querySelector('.detail [data-load]');
    var match = (part ? part.getAttribute('data-load').split('?')[0] : location.pathname).match(/\/(\d+)\/?$/);
    return match ? match[1] : null;
}

// A post whose answer is a page of its own (the form an action renders): the browser goes there as a form posts, in
// the window named by target where given (_blank: a new one).
function postAndGo(url, fields, target) {
    var form = document.createElement('form');
    form.method = 'post';
    form.action = url;
    if (target) form.target = target;
    Object.keys(fields).forEach(function (name) {
        [].concat(fields[name]).forEach(function (value) {
            var input = document.createElement('input');
            input.type = 'hidden';
            input.name = name;
            input.value = value;
            form.appendChild(input);
        });
    });
    var token = document.querySelector('input[name="__RequestVerificationToken"]');
    if (token) form.appendChild(token.cloneNode());
    document.body.appendChild(form);
    form.submit();
}

// The warning beside a form's field (.field-warning, made the first time), emptied for the field's new value.
function fieldWarning(field) {
    var warning = field.parentNode.querySelector('.field-warning');
    if (!warning) {
        warning = document.createElement('span');
        warning.className = 'field-warning';
        field.parentNode.appendChild(warning);
    }
    warning.textContent = '';
    return warning;
}

// What a command does with its action's answer: JSON with a message (Message, message or a text) shows it, with
// an address (Url, url, RedirectUrl) goes there; a redirect is followed, but one to PopupEmpty (the page a popup's
// form lands on when done) reloads the page; else the page is reloaded.
function showAnswer(response) {
    if (response.redirected) { if (/\/PopupEmpty([/?]|$)/.test(response.url)) location.reload(); else location.href = response.url; return; }
    var type = response.headers.get('Content-Type') || '';
    if (type.indexOf('json') < 0) { location.reload(); return; }
    response.json().then(function (answer) {
        var message = typeof answer === 'string' ? answer : answer && (answer.Message || answer.message);
        var url = answer && (answer.Url || answer.url || answer.RedirectUrl);
        if (message) alert(message);
        if (url) location.href = url; else location.reload();
    });
}

// A form that the code opens as a popup (a link's onclick, RequiredFieldsException's links): its HTML in a dialog,
// posted with fetch; an answer in JSON (through showAnswer), a redirect or an empty one (EmptyResult, 204) closes it
// and reloads the page, one in HTML (the form with its errors) takes the dialog's place.
function openPopup(event, url) {
    if (event && event.preventDefault) event.preventDefault();
    ask(url).then(function (response) { return response.text(); }).then(function (html) { showPopup(html, url); });
    return false;
}

// The popup of openPopup showing a form's HTML (also one that an action gave in its answer: a post's partial view,
// the HTML in a JSON); url is where its form posts when the form names no action.
function showPopup(html, url) {
    var dialog = document.getElementById('popup');
    if (!dialog) {
        dialog = document.createElement('dialog');
        dialog.id = 'popup';
        document.body.appendChild(dialog);
        dialog.addEventListener('submit', function (submit) {
            var form = submit.target;
            submit.preventDefault();
            var fields = new FormData(form);
            if (submit.submitter && submit.submitter.name) fields.append(submit.submitter.name, submit.submitter.value);
            ask(form.getAttribute('action') || dialog.getAttribute('data-url'), 'POST', fields).then(function (response) {
                var type = response.headers.get('Content-Type') || '';
                if (response.redirected) { dialog.close(); location.reload(); return; }
                if (type.indexOf('json') >= 0) { dialog.close(); showAnswer(response); return; }
                response.text().then(function (html) {
                    if (!html.trim()) { dialog.close(); location.reload(); return; }
                    dialog.innerHTML = html;
                });
            });
        });
    }
    dialog.setAttribute('data-url', url || '');
    dialog.innerHTML = html;
    if (!dialog.open) dialog.showModal();
}

// Parts of a page that their own actions render (a detail's commands, header and tab): each element with
// data-load gets the HTML of its address, requested as the page's own script requests it, and then its own parts;
// loadParts(element) does the same for a part put into the page later (a list's detail pane).
function loadParts(root) {
    root.querySelectorAll('[data-load]').forEach(function (element) {
        ask(element.getAttribute('data-load'), element.getAttribute('data-method'))
            .then(function (response) { return response.text(); })
            .then(function (html) { element.innerHTML = html; loadParts(element); });
    });
}
document.addEventListener('DOMContentLoaded', function () { loadParts(document); });

// A running CSV import's protocol (data-progress: its ReadProgress address), asked for until the run is finished.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-progress]').forEach(function (element) {
        (function poll() {
            fetch(element.getAttribute('data-progress'), { credentials: 'same-origin' })
                .then(function (response) { return response.json(); })
                .then(function (progress) {
                    element.innerHTML = progress.Protocol;
                    if (!progress.Finished) { setTimeout(poll, 1000); }
                });
        })();
    });
});

// A new template property: the inputs of the chosen property definition (data-kind-url: GetPropertyDefinition) in the form.
document.addEventListener('change', function (event) {
    var kind = event.target.closest('[data-kind-url]');
    if (!kind) { return; }
    ask(kind.getAttribute('data-kind-url') + '?kindId=' + encodeURIComponent(event.target.value))
        .then(function (response) { return response.text(); })
        .then(function (html) { event.target.form.querySelector('.property-value').innerHTML = html; });
});

// A grid in a form (Shared/Grid/_Grid with a field): the keys of the rows whose selection box is checked go
// into the field's hidden SelectedKeyValues, where those of the grid's other pages stay; the rows selected before come
// checked, also when the grid's script (grid.js) shows other rows.
function checkSelectedRows(table) {
    var keys = table.previousElementSibling.value.split(',');
    table.querySelectorAll('tr[data-key] input.grid-select').forEach(function (box) {
        box.checked = keys.indexOf(box.closest('tr').getAttribute('data-key')) >= 0;
    });
}
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('table.grid[data-field]').forEach(function (table) {
        if (table.getAttribute('data-field')) checkSelectedRows(table);
    });
});
document.addEventListener('change', function (event) {
    var table = event.target.closest('table.grid[data-field]'), row = event.target.closest('tr[data-key]');
    if (!table || !table.getAttribute('data-field') || !row || !event.target.matches('input.grid-select')) return;
    var input = table.previousElementSibling, key = row.getAttribute('data-key');
    var keys = input.value.split(',').filter(function (other) { return other && other !== key; });
    if (event.target.checked) keys.push(key);
    input.value = keys.join(',');
});

// The settings pages' actions (SettingsSite.Js, the database maintenance): an action of the site, asked first by
// its question; its answer (a message) shown and the page reloaded, or as showResult and reload say where given.
var AppBase = document.body.getAttribute('data-app-base');
function DoWorkNoDialog(url, showResult, reload) {
    ask(url)
        .then(function (response) { return response.json(); })
        .then(function (message) {
            if (showResult !== false) alert(message);
            if (reload !== false) location.reload();
        });
}
function DoWork(url, question, showResult, reload) {
    if (confirm(question)) DoWorkNoDialog(url, showResult, reload);
}

// The standard HW request form: its total price (each item's count times its price, data-price), which the
// ticket's body takes, written as the counts change.
document.addEventListener('input', function (event) {
    if (!event.target.hasAttribute('data-price')) return;
    var form = event.target.form, total = 0;
    form.querySelectorAll('[data-price]').forEach(function (count) {
        total += (parseFloat(count.value) || 0) * (parseFloat(count.getAttribute('data-price')) || 0);
    });
    form.TotalPrice.value = total + ' ' + form.TotalPrice.getAttribute('data-currency');
});

// The pickers (shared/SUGGEST.md): an input with data-suggest (a Suggest* action's address) gets a box beside it to
// type in, which asks the action (Type suggestion, the typed Query and the values of data-suggest-with: a text
// starting with # is the current value of that element, a box's or a radio's whether it is checked) and lists the
// answers under it; a chosen answer's key (data-suggest-key, default Id) goes into the field, added to its ids where
// data-suggest-multiple (joined by that attribute's value, default a comma), and the field fires change with the
// answer on field.suggestItem. The field itself is hidden; the names (data-suggest-text, default Name) of the ids it
// holds, asked on load and whenever another script changes it (Type value; data-suggest-names: those the page knows,
// for an action that doesn't name them; the answer that the other script put on field.suggestItem), are shown each
// with a button that takes it out. A field whose key and text are one member holds texts (values, e-mail addresses):
// it is typed into itself, and a chosen text replaces what is typed after its last delimiter.
function suggestWith(field, fields) {
    var extra = JSON.parse(field.getAttribute('data-suggest-with') || '{}');
    Object.keys(extra).forEach(function (name) {
        var value = extra[name], element;
        if (typeof value === 'string' && value.charAt(0) === '#') {
            element = (field.form && field.form.querySelector(value)) || document.querySelector(value);
            value = !element ? '' : /^(checkbox|radio)$/.test(element.type) ? element.checked : element.value;
        }
        if (value != null) fields[name] = value;
    });
    return fields;
}
function suggestField(field) {
    var key = field.getAttribute('data-suggest-key') || 'Id', text = field.getAttribute('data-suggest-text') || 'Name';
    var multiple = field.hasAttribute('data-suggest-multiple'), delimiter = field.getAttribute('data-suggest-multiple') || ',';
    var ownTexts = key === text, box = ownTexts ? field : document.createElement('input');
    var list = document.createElement('ul'), chosen = document.createElement('span'), timer;
    var names = JSON.parse(field.getAttribute('data-suggest-names') || '{}');
    var ids = function () { return field.value.split(delimiter).map(function (id) { return id.trim(); }).filter(Boolean); };
    var request = function (fields) {
        return ask(field.getAttribute('data-suggest'), 'POST', suggestWith(field, fields))
            .then(function (response) { return response.ok ? response.json() : null; })
            .then(function (answer) { return [].concat(answer || []); }, function () { return []; });
    };
    var changed = function (item) {
        field.suggestItem = item;
        field.suggesting = true;
        field.dispatchEvent(new Event('change', { bubbles: true }));
        field.suggesting = false;
    };
    var show = function () {
        chosen.innerHTML = '';
        ids().filter(function (id) { return id !== '0' || id in names; }).forEach(function (id) {
            var name = document.createElement('span'), remove = document.createElement('button');
            name.textContent = (id in names ? names[id] : id) + ' ';
            remove.type = 'button';
            remove.textContent = '\u00d7';
            remove.addEventListener('click', function () {
                field.value = ids().filter(function (other) { return other !== id; }).join(delimiter);
                show();
                changed(null);
            });
            name.appendChild(remove);
            chosen.appendChild(name);
            chosen.appendChild(document.createTextNode(' '));
        });
    };
    var load = function () {
        if (ownTexts || !ids().length) { show(); return; }
        request({ Type: 'value', Query: ids().join(delimiter), Delimiter: delimiter }).then(function (items) {
            items.forEach(function (item) { if (item) names[String(item[key])] = item[text]; });
            show();
        });
    };
    var choose = function (item) {
        var value = String(item[key]);
        if (ownTexts) {
            var parts = multiple ? field.value.split(delimiter).slice(0, -1).map(function (part) { return part.trim(); }) : [];
            field.value = parts.concat(value).join(delimiter + ' ') + (multiple ? delimiter + ' ' : '');
        } else {
            names[value] = item[text];
            field.value = multiple ? ids().filter(function (id) { return id !== value; }).concat(value).join(delimiter) : value;
            box.value = '';
            show();
        }
        list.hidden = true;
        changed(item);
    };
    var suggest = function () {
        var query = ownTexts && multiple ? box.value.split(delimiter).pop().trim() : box.value;
        request({ Type: 'suggestion', Query: query }).then(function (items) {
            list.innerHTML = '';
            items.forEach(function (item) {
                var entry = document.createElement('li'), label = item[text];
                if (item.RowType && item.RowType !== 4) { entry.textContent = label; }
                else {
                    var button = document.createElement('button');
                    button.type = 'button';
                    button.textContent = label;
                    button.title = item.Description || item.Path || '';
                    button.addEventListener('click', function () { choose(item); });
                    entry.appendChild(button);
                }
                list.appendChild(entry);
            });
            list.hidden = !items.length || document.activeElement !== box;
        });
    };
    list.className = 'suggest-list';
    list.hidden = true;
    list.addEventListener('mousedown', function (event) { event.preventDefault(); });
    if (!ownTexts) {
        box.type = 'text';
        chosen.className = 'suggest-chosen';
        field.hidden = true;
        field.after(chosen, box);
    }
    box.setAttribute('autocomplete', 'off');
    box.after(list);
    box.addEventListener('input', function () { clearTimeout(timer); timer = setTimeout(suggest, 250); });
    box.addEventListener('focus', suggest);
    box.addEventListener('blur', function () { list.hidden = true; });
    box.addEventListener('keydown', function (event) {
        if (event.key !== 'Enter' || (ownTexts && list.hidden)) return;
        event.preventDefault();
        var first = list.hidden ? null : list.querySelector('button');
        if (first) first.click();
    });
    field.addEventListener('change', function () {
        if (field.suggesting) return;
        if (field.suggestItem && field.suggestItem[text] != null) names[String(field.suggestItem[key])] = field.suggestItem[text];
        load();
    });
    load();
}

// The service tree picker: a button with data-tree (Sections/SectionsTree with the field's name as
// associatedComboName) shows the tree of services in a dialog, the field's service chosen; a service whose children
// aren't shown yet is opened by its button (Sections/ExpandSectionsTree, the tree's data-expand). A service chosen
// goes into the field, which fires change as a picker's choice does.
document.addEventListener('click', function (event) {
    var button = event.target.closest('button[data-tree]'), dialog = document.getElementById('tree');
    if (!button) return;
    var url = button.getAttribute('data-tree'), field = button.form.elements[new URL(url, location.href).searchParams.get('associatedComboName')];
    if (!dialog) {
        dialog = document.createElement('dialog');
        dialog.id = 'tree';
        document.body.appendChild(dialog);
        dialog.addEventListener('change', function (change) {
            dialog.close();
            dialog.field.value = change.target.value;
            dialog.field.suggestItem = { id: change.target.value, name: change.target.parentNode.textContent.trim() };
            dialog.field.dispatchEvent(new Event('change', { bubbles: true }));
        });
        dialog.addEventListener('click', function (click) {
            var node = click.target.closest('li[data-parent="true"] > button');
            if (!node) return;
            var li = node.parentNode, tree = dialog.querySelector('[data-expand]');
            node.remove();
            ask(tree.getAttribute('data-expand') + '&showRemoved=false&sectionId=' + li.getAttribute('data-id'))
                .then(function (response) { return response.json(); })
                .then(function (children) {
                    var ul = document.createElement('ul'), name = dialog.field.name + '_tree';
                    children.filter(function (child) { return !child.showMore; }).forEach(function (child) {
                        var item = document.createElement('li'), label = document.createElement('label'), radio = document.createElement('input');
                        item.setAttribute('data-id', child.id);
                        if (child.isParent) item.setAttribute('data-parent', 'true');
                        radio.type = 'radio';
                        radio.name = name;
                        radio.value = child.id;
                        label.append(radio, ' ' + child.name);
                        item.appendChild(label);
                        ul.appendChild(item);
                    });
                    li.appendChild(ul);
                    treeExpanders(ul);
                });
        });
    }
    dialog.field = field;
    ask(url + '&currentSectionId=' + encodeURIComponent(field.value))
        .then(function (response) { return response.text(); })
        .then(function (html) {
            dialog.innerHTML = html;
            treeExpanders(dialog);
            dialog.showModal();
        });
});
function treeExpanders(tree) {
    tree.querySelectorAll('li[data-parent="true"]').forEach(function (li) {
        if (li.querySelector(':scope > ul, :scope > button')) return;
        var button = document.createElement('button');
        button.type = 'button';
        button.textContent = '+';
        li.insertBefore(button, li.firstChild);
    });
}

// The pickers of the page, and of what is put into it later (a popup's form, a part loaded by data-load).
document.addEventListener('DOMContentLoaded', function () {
    var start = function (root) {
        [].concat(root.matches && root.matches('input[data-suggest]') ? [root] : [],
            Array.prototype.slice.call(root.querySelectorAll ? root.querySelectorAll('input[data-suggest]') : []))
            .forEach(function (field) { if (!field.suggestStarted) { field.suggestStarted = true; suggestField(field); } });
    };
    start(document);
    new MutationObserver(function (changes) {
        changes.forEach(function (change) { change.addedNodes.forEach(start); });
    }).observe(document.body, { childList: true, subtree: true });
});
