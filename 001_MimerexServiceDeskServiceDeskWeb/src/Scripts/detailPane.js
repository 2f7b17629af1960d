// The detail pane of a list's chosen row (the lists of users, groups, SLAs, services, received message rules,
// tickets and objects). A list and its pane (.detail-pane) stand in one element whose data-detail is the address
// that the chosen row's key ends (Users/GetDetail?userId=, Ticket/Index?id=): the pane shows the detail of the one
// row chosen (its data-key), or of a tree's node (li[data-id]) whose link is clicked, and is emptied when no row or
// several are chosen.
function showDetail(split, key) {
    var pane = split.querySelector(':scope > .detail-pane');
    pane.setAttribute('data-key', key || '');
    if (!key) { pane.innerHTML = ''; return; }
    ask(split.getAttribute('data-detail') + encodeURIComponent(key))
        .then(function (response) { return response.text(); })
        .then(function (html) {
            if (pane.getAttribute('data-key') !== key) return;
            pane.innerHTML = html;
            loadParts(pane);
        });
}
document.addEventListener('rowschosen', function (event) {
    var split = event.target.closest('[data-detail]');
    if (!split || event.target.closest('.detail-pane')) return;
    var rows = selectedRows(event.target);
    showDetail(split, rows.length === 1 ? rows[0].getAttribute('data-key') : null);
});
document.addEventListener('click', function (event) {
    var node = event.target.closest('[data-detail] li[data-id]'), link = event.target.closest('a');
    if (!node || !link || link.closest('li') !== node || node.closest('.detail-pane') || event.ctrlKey || event.shiftKey || event.metaKey) return;
    event.preventDefault();
    showDetail(node.closest('[data-detail]'), node.getAttribute('data-id'));
});

// The divider between a list and its pane (.divider, data-size: the Person action that keeps the size): dragged, it
// sizes the list's width, or the pane's height where the pane is below the list (.below); where the drag ends, the
// size in pixels is posted ({width} or {height}), which the page gives back as the starting size.
document.addEventListener('mousedown', function (event) {
    var divider = event.target.closest('.divider[data-size]');
    if (!divider || event.button !== 0) return;
    event.preventDefault();
    var below = divider.parentNode.classList.contains('below'), name = below ? 'height' : 'width';
    var sized = below ? divider.nextElementSibling : divider.previousElementSibling;
    var start = below ? event.clientY : event.clientX, size = below ? sized.offsetHeight : sized.offsetWidth;
    function move(moved) {
        var by = below ? start - moved.clientY : moved.clientX - start;
        sized.style[name] = Math.max(50, size + by) + 'px';
    }
    function end() {
        document.removeEventListener('mousemove', move);
        document.removeEventListener('mouseup', end);
        var fields = {};
        fields[name] = parseInt(sized.style[name], 10) || size;
        ask(divider.getAttribute('data-size'), 'POST', fields);
    }
    document.addEventListener('mousemove', move);
    document.addEventListener('mouseup', end);
});
