// The link diagram (Views/AM/LinkDiagram/Index: #cy, whose data-diagram is LinkDiagramController's JSON), drawn with
// cytoscape (npm, Scripts/cytoscape.min.js, which the diagram's view loads). Choosing an object or a relation shows
// its commands (Ticket/GetCommands), which call $('#cy').linkDiagram(command) on the chosen one.
(function ($) {
    // An action's address, beside the diagram's own (data-url: LinkDiagram/Index/{id}).
    function actionUrl(cy, path) {
        var url = $(cy.container()).attr('data-url');
        return url.slice(0, url.indexOf('LinkDiagram/')) + path;
    }

    // The commands of the diagram, of the chosen object or of the chosen relation, in place of the page's commands.
    function showCommands(cy, type, param1) {
        ask(actionUrl(cy, 'Ticket/GetCommands'), 'POST', { type: type, param1: param1 })
            .then(function (response) { return response.text(); })
            .then(function (html) {
                $('nav.commands').first().replaceWith(html);
                checkRelationTypes($(cy.container()));
            });
    }

    // The Relation types command's boxes (Views/AM/LinkDiagram/_RelationTypes) checked for the types the diagram shows
    // (#cy's data-relation-types, the person's shown types).
    function checkRelationTypes(container) {
        var shown = (container.attr('data-relation-types') || '').split(',');
        $('input[name="showRelationTypeIds"]').each(function () { this.checked = shown.indexOf(this.value) >= 0; });
    }

    // The diagram's elements from LinkDiagramController's JSON: names decoded, a relation's id (which may equal an
    // object's) kept as relationId.
    function diagramElements(json) {
        var elements = JSON.parse(json || '[]');
        elements.forEach(function (element) {
            element.data.name = $('<textarea>').html(element.data.name).text();
            if (element.group === 'edges') {
                element.data.relationId = element.data.id;
                element.data.id = 'relation-' + element.data.id;
            }
        });
        return elements;
    }

    // A relation type checked or unchecked: the checked types stored as the person's shown types
    // (LinkDiagram/ChangeShownRelations), then the diagram drawn again from its address (LinkDiagram/Index/{id}, whose
    // AJAX answer is the diagram's JSON).
    $(document).on('change', 'input[name="showRelationTypeIds"]', function () {
        var container = $('#cy[data-diagram]'), cy = container.data('cy');
        var ids = $('input[name="showRelationTypeIds"]:checked').map(function () { return this.value; }).get().join(',');
        ask(actionUrl(cy, 'LinkDiagram/ChangeShownRelations'), 'POST', { id: container.attr('data-object'), showRelationTypeIds: ids })
            .then(function () { return ask(container.attr('data-url')); })
            .then(function (response) { return response.json(); })
            .then(function (json) {
                container.attr('data-relation-types', ids);
                cy.elements().remove();
                cy.add(diagramElements(json));
                cy.layout({ name: 'breadthfirst', roots: cy.getElementById(container.attr('data-object')) }).run();
            });
    });

    // The objects' health (their vertices' healthClass, green, yellow or red, and healthTooltip, shown on hover) asked
    // again every minute (LinkDiagram/RefreshHealth of the diagram's objects).
    function healthColor(node) {
        var health = node.data('healthClass') || '';
        return /red/.test(health) ? '#d13438' : /yellow/.test(health) ? '#ffaa44' : /green/.test(health) ? '#107c10' : '#c8c8c8';
    }
    function refreshHealth(cy) {
        ask(actionUrl(cy, 'LinkDiagram/RefreshHealth'), 'POST', { objectIds: cy.nodes().map(function (node) { return node.id(); }) })
            .then(function (response) { return response.json(); })
            .then(function (vertices) {
                vertices.forEach(function (vertex) {
                    cy.getElementById(vertex.id).data({ healthClass: vertex.healthClass, healthTooltip: vertex.healthTooltip });
                });
            });
    }

    var commands = {
        // Save as image: the whole diagram as a PNG file, named for its object.
        saveAsImage: function (cy) {
            var link = document.createElement('a');
            link.href = cy.png({ full: true, bg: '#ffffff' });
            link.download = $.trim($('h1').first().text()) + '.png';
            document.body.appendChild(link);
            link.click();
            link.remove();
        },
        // Add object: the relation form (LinkDiagram/Edit) from the chosen object to the objects named in it.
        createRelation: function (cy) {
            openPopup(window.event, actionUrl(cy, 'LinkDiagram/Edit?id=' + cy.$('node:selected').id()));
        },
        // Add relation: the next object clicked is the relation's other end; then the relation form for the two.
        drawRelation: function (cy) {
            var source = cy.$('node:selected').id();
            cy.one('tap', 'node', function (event) {
                openPopup(null, actionUrl(cy, 'LinkDiagram/Edit?id=' + source + '&targetId=' + event.target.id()));
            });
        },
        // Edit (a relation): its form (LinkDiagram/Edit?relationId=).
        editRelation: function (cy) {
            openPopup(window.event, actionUrl(cy, 'LinkDiagram/Edit?relationId=' + cy.$('edge:selected').data('relationId')));
        },
        // Remove (a relation): LinkDiagram/Remove; its line leaves the diagram.
        removeRelation: function (cy) {
            var edge = cy.$('edge:selected');
            ask(actionUrl(cy, 'LinkDiagram/Remove'), 'POST', { id: edge.data('relationId') }).then(function (response) {
                if (response.ok) { edge.remove(); showCommands(cy, 'LinkDiagramIndex', ''); } else showAnswer(response);
            });
        }
    };

    $.fn.linkDiagram = function (command) {
        var cy = this.data('cy');
        if (cy) commands[command](cy);
        return this;
    };

    // The diagram: the objects with their icons, names and health, the relations in their types' colours and lines; the
    // root object first.
    $(function () {
        $('#cy[data-diagram]').each(function () {
            var container = $(this);
            var cy = cytoscape({
                container: this,
                elements: diagramElements(container.attr('data-diagram')),
                style: [
                    { selector: 'node', style: { 'label': 'data(name)', 'background-image': 'data(icon)', 'background-fit': 'contain',
                        'background-color': '#ffffff', 'border-width': 1, 'border-color': healthColor, 'text-valign': 'bottom', 'font-size': 10 } },
                    { selector: 'edge', style: { 'label': 'data(name)', 'line-color': 'data(color)', 'target-arrow-color': 'data(color)',
                        'target-arrow-shape': 'data(targetArrowShape)', 'line-style': 'data(style)', 'curve-style': 'bezier', 'font-size': 8,
                        'line-dash-pattern': function (edge) { return edge.data('stylePattern'); } } },
                    { selector: ':selected', style: { 'border-width': 2, 'border-color': '#0078d4', 'line-color': '#0078d4' } }
                ]
            });
            cy.layout({ name: 'breadthfirst', roots: cy.getElementById(container.attr('data-object')) }).run();
            container.data('cy', cy);
            checkRelationTypes(container);
            cy.on('mouseover', 'node', function (event) { container.attr('title', event.target.data('healthTooltip') || ''); });
            setInterval(function () { refreshHealth(cy); }, 60000);
            var chosen;
            cy.on('select unselect', function () {
                clearTimeout(chosen);
                chosen = setTimeout(function () {
                    var node = cy.$('node:selected'), edge = cy.$('edge:selected');
                    if (node.nonempty()) showCommands(cy, 'LinkDiagramObjectSelected', node.id());
                    else if (edge.nonempty()) showCommands(cy, 'LinkDiagramEdgeSelected', edge.data('relationId'));
                    else showCommands(cy, 'LinkDiagramIndex', '');
                });
            });
        });
    });
})(jQuery);
