// The commands of a ticket's detail (Ticket/5: its commands, header and tabs) and of the new ticket's form (Ticket/New).

// Move to state, Resolve or Reopen while the ticket's approval has approved items: the approval is cancelled first
// (Ticket/CancelApprovalPopup), then the page again, or the ticket's form or deadline that the cancel still needs.
function ApprovalChangeStateControl() {
    var id = routeValue();
    ask(AppBase + 'Ticket/CancelApprovalPopup', 'POST', { id: id }).then(function (response) { return response.json(); }).then(function (answer) {
        if (answer.action === 'canceled') { location.reload(); return; }
        location.href = AppBase + 'Ticket/' + (answer.action === 'deadline' ? 'CancelApprovalDeadline' : 'CancelApprovalEdit')
            + '?id=' + id + '&errorMessage=' + encodeURIComponent(answer.message);
    });
}

// Move to state (Ticket/ChangeTicketStateWarning of the command's address): without the warning (showWindow false)
// the state changes and the page is shown again, else the warning's form (the answer's msg) in the popup.
function ChangeStateControl(url, showWindow) {
    ask(url, 'POST', { dontShowWarning: !showWindow }).then(function (response) { return response.json(); }).then(function (answer) {
        if (answer && answer.msg) showPopup(answer.msg); else location.reload();
    });
}

// Take this (Ticket/TakeThis of the command's address, posted): a ticket that has a solver or a solver group gives the
// warning's form, shown in the popup; else the page goes where the answer says (the ticket, or the taking posted again
// as a page, which goes to what the taking needs).
function TakeThisControl(url) {
    ask(url, 'POST').then(function (response) { return response.json(); }).then(function (answer) {
        if (answer.formHtml) showPopup(answer.formHtml); else if (answer.forceChangeState) postAndGo(answer.redirectUrl, {}); else location.href = answer.redirectUrl;
    });
}

// Remove (remove true) or Restore of the ticket: the command's Tickets/Remove or Tickets/RestoreRemoved, then the page again.
function RemoveTicket(url, remove) {
    ask(url, 'POST').then(showAnswer);
}

// Mark as read of the ticket: the command's Ticket/ReadAllEvents, then the page again.
function markAsRead(url) {
    ask(url, 'POST').then(showAnswer);
}

// Mark as unread of the ticket: the command's Tickets/MarkAsUnread, then the page again.
function markAsUnread(url) {
    ask(url, 'POST').then(showAnswer);
}

// A new event or a reply of the ticket (insider preview): the act's form (the command's address) in the popup.
function openInDetail(url) {
    return openPopup(null, url);
}

// Add relation of the ticket's relations tab: the form of a relation ending at the ticket (Ticket/AddRelation) in the popup.
function addRelation() {
    return openPopup(null, AppBase + 'Ticket/AddRelation?EndTicketId=' + routeValue() + '&EndTicketDisplayName=' + encodeURIComponent(document.title));
}

// Edit relation (EditCommandsForRelations, a row chosen in the ticket's relations tab): the form of the row's relation
// (its data column TrId; the row's key is the related ticket) seen from the ticket (Ticket/EditRelation's relationId,
// endTicketId) in the popup.
function editRelation() {
    var row = checkedRows()[0];
    if (row) openPopup(null, AppBase + 'Ticket/EditRelation?relationId=' + row.TrId + '&endTicketId=' + routeValue());
    return false;
}

// Remove relation (the same row): Ticket/RemoveRelation of the row's relation (TrId), then the page again.
function removeRelation() {
    var row = checkedRows()[0];
    if (row) ask(AppBase + 'Ticket/RemoveRelation', 'POST', { relationId: row.TrId }).then(answerOrFailure);
    return false;
}

// Expand all of the communication tab: the texts of the log's entries shown, or hidden again when all are shown.
function expandCollapseAll() {
    var texts = document.querySelectorAll('.ticket-log .text');
    var expand = Array.prototype.some.call(texts, function (text) { return text.style.display === 'none'; });
    texts.forEach(function (text) { text.style.display = expand ? '' : 'none'; });
    return false;
}

// The act preview (Act/GetActHtml in the iframe whose id is its identity) calls this on its parent when its content
// changes (an image zoomed, the quoted message shown or hidden), and the act's page as a frame loads (also
// GetApprovalResultHtml's): the iframe takes its content's height (the act's wrapper, else the body's).
function ResizeIFrameByIdentity(id) {
    var frame = document.getElementById(id);
    if (!frame || !frame.contentDocument || !frame.contentDocument.body) return;
    var body = frame.contentDocument.body, wrapper = body.firstElementChild;
    frame.style.height = (wrapper && wrapper.style.height === 'auto' ? wrapper : body).scrollHeight + 'px';
}

// A field of the new ticket's form, if the page has it.
function newTicketField(name) {
    var field = document.querySelector('form [name="' + name + '"]');
    return field && field.value ? field.value : null;
}

// Copy values of a new linked ticket: the form again (Ticket/New) with the values of the ticket it is linked to.
function copyValues() {
    var query = new URLSearchParams(location.search);
    if (newTicketField('LinkedTicketId')) query.set('linkedTicketId', newTicketField('LinkedTicketId'));
    query.set('copyValues', 'true');
    location.href = AppBase + 'Ticket/New?' + query.toString();
}

// Use template of the new ticket's form: the templates of its requester (Ticket/UseTicketTemplate) in the popup.
function selectTemplate() {
    return selectTicketTemplate(newTicketField('liHdTicketUserPersonId'), newTicketField('LinkedTicketId'), false);
}

// Use template of the service catalog: the templates (Ticket/UseTicketTemplate) of the requester, if given, in the popup.
function selectTicketTemplate(requesterId, linkedTicketId, serviceCatalogueUsed) {
    var query = new URLSearchParams();
    if (requesterId) query.set('requesterId', requesterId);
    if (linkedTicketId) query.set('linkedTicketId', linkedTicketId);
    query.set('serviceCatalogueUsed', serviceCatalogueUsed !== false);
    return openPopup(null, AppBase + 'Ticket/UseTicketTemplate?' + query.toString());
}

// The new ticket's form (Ticket/New, its service's columns in .ticket-columns) follows the person's choices: a
// requester (a chosen or typed id) gets his default SLA; a service gets its columns, solver, caption and SLA.
document.addEventListener('change', function (event) {
    var form = event.target.form;
    if (!form || !form.querySelector('.ticket-columns')) return;
    if (event.target.name === 'liHdTicketUserPersonId') newTicketRequester(form);
    if (event.target.name === 'liHdTicketHdSectionId') newTicketService(form, event.target.suggestItem);
});

// The new ticket's form as loaded: the person's options in its service (newTicketServiceOptions).
document.addEventListener('DOMContentLoaded', function () {
    var columns = document.querySelector('.ticket-columns'), form = columns && columns.closest('form');
    if (form && formField(form, 'TakeThis') && Number(formField(form, 'liHdTicketHdSectionId').value) > 0) newTicketServiceOptions(form, true);
});

// A field of a form by its name (a box before the hidden value that posts with it).
function formField(form, name) {
    return form.querySelector('[name="' + name + '"]');
}

// The requester changed: his default SLA in the form's service, and his part of the form (ticketRequester).
function newTicketRequester(form) {
    if (!formField(form, 'liHdTicketUserPersonId').value) return;
    newTicketDefaultSla(form);
    ticketRequester(form);
}

// The requester chosen on a ticket's form (the new ticket's; Tickets/Edit): his contacts into the form's
// (Person/GetPersonContacts, his organization kept for RequesterAccountId), the contacts of the person asking through a
// shared account shown where he is one (Person/GetSharedAccount), and Requested for offered where he may ask for others
// (Person/IsTicketRequesterAuthority).
function ticketRequester(form) {
    var id = formField(form, 'liHdTicketUserPersonId').value, json = function (response) { return response.json(); };
    var shared = form.querySelector('.shared-account'), requestedFor = form.querySelector('.requested-for');
    if (formField(form, 'RequesterContacts.sPerson')) ask(AppBase + 'Person/GetPersonContacts?id=' + id).then(json).then(function (contacts) {
        Object.keys(contacts).forEach(function (name) {
            var field = formField(form, 'RequesterContacts.' + name);
            if (field) field.value = contacts[name] == null ? '' : contacts[name];
        });
        var account = formField(form, 'RequesterAccountId');
        if (account) account.value = contacts.liAccountId == null ? '' : contacts.liAccountId;
    });
    if (shared) ask(AppBase + 'Person/GetSharedAccount?id=' + id).then(json).then(function (account) {
        shared.hidden = shared.disabled = !account;
    });
    if (requestedFor) ask(AppBase + 'Person/IsTicketRequesterAuthority?personId=' + id).then(json).then(function (answer) {
        requestedFor.hidden = !answer.isAuthority;
        if (!answer.isAuthority) formField(form, 'RequestedForEnabled').checked = false;
    });
}

// Tickets/Edit: the requester chosen for the tickets.
document.addEventListener('change', function (event) {
    if (event.target.name === 'liHdTicketUserPersonId' && event.target.form && formField(event.target.form, 'TicketIds') && event.target.value) ticketRequester(event.target.form);
});

// The contacts typed for the requester (an unregistered one's above all) kept for the form that the person goes on
// to instead of this one (Person/SaveContactDetails, which Ticket/New and a service's custom form read back).
function saveContactDetails(form) {
    var contacts = {};
    form.querySelectorAll('[name^="RequesterContacts."]').forEach(function (field) {
        contacts['Contacts.' + field.name.split('.')[1]] = field.value;
    });
    return ask(AppBase + 'Person/SaveContactDetails', 'POST', contacts);
}

// The requester's default SLA in the form's service (Sla/GetDefaultSla: the form's SLA where he may still use it)
// into the form's SLA, which the post checks.
function newTicketDefaultSla(form) {
    var sla = formField(form, 'liHdTicketSlaId');
    return ask(AppBase + 'Sla/GetDefaultSla?personId=' + formField(form, 'liHdTicketUserPersonId').value
        + '&sectionId=' + formField(form, 'liHdTicketHdSectionId').value + '&currentSlaId=' + (sla.value || 0))
        .then(function (response) { return response.json(); })
        .then(function (answer) { sla.value = answer.Id || 0; });
}

// The service changed (Ticket/ChangeSection, the form posted as it stands): the service's columns in place of the
// form's, with the values typed that the service keeps; its solver and group; the form's caption for the service's
// process (Ticket/GetFormCaption); then the requester's default SLA there, the person's options there, and whether
// the person is in its team (Person/IsSectionSolverTeam: the solver's part shown). A service chosen in the picker
// that has a form of its own (its sHdSectionNewHdTicketUrl): that form, with the contacts typed kept.
function newTicketService(form, chosen) {
    var fields = new FormData(form), heading = document.querySelector('h1'), section = formField(form, 'liHdTicketHdSectionId').value;
    if (chosen && chosen.sHdSectionNewHdTicketUrl) {
        return saveContactDetails(form).then(function () {
            location.href = AppBase + 'Ticket/New?sectionId=' + section + '&personId=' + formField(form, 'liHdTicketUserPersonId').value;
        });
    }
    ask(AppBase + 'Person/IsSectionSolverTeam?sectionId=' + section).then(function (response) { return response.json(); })
        .then(function (answer) { formField(form, 'TakeThis').closest('fieldset').hidden = !answer.isSolverTeam; });
    fields.set('targetTicketTemplate', 0);
    fields.set('useTargetTicketTemplate', false);
    return ask(AppBase + 'Ticket/ChangeSection', 'POST', fields)
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            var part = document.createElement('div'), columns = form.querySelector('.ticket-columns');
            part.innerHTML = answer.view;
            columns.querySelectorAll('fieldset').forEach(function (fieldset) { fieldset.remove(); });
            part.querySelectorAll('fieldset').forEach(function (fieldset) { columns.appendChild(fieldset); });
            formField(form, 'SolverPersonId').value = answer.SolverPersonId || '';
            formField(form, 'SolverGroupId').value = answer.SolverGroupId || '';
            return ask(AppBase + 'Ticket/GetFormCaption?actSectionId=' + formField(form, 'liHdTicketHdSectionId').value
                + '&caption=' + encodeURIComponent(heading.textContent));
        })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            heading.textContent = document.title = answer.caption;
            return Promise.all([newTicketDefaultSla(form), newTicketServiceOptions(form)]);
        });
}

// What the chosen service offers the person on the new ticket's form: the solver's options where he is its solver or
// operator (Section/GetCurrentUserSolverRights: Take this, Assign and the solver fields; Assign checked where new
// tickets are assigned to a solver by default), the solver group of the first state of its process where the form
// has none (Section/GetFirstState), the name required unless the service names its tickets (Section/IsTicketNameTemplate).
// The form as loaded (its service's, or as posted) keeps its values: only its options are shown so.
function newTicketServiceOptions(form, loaded) {
    var section = formField(form, 'liHdTicketHdSectionId').value, json = function (response) { return response.json(); };
    return Promise.all([
        ask(AppBase + 'Section/GetCurrentUserSolverRights?sectionId=' + section).then(json).then(function (rights) {
            ['TakeThis', 'Assign', 'SolverPersonId', 'SolverGroupId'].forEach(function (name) {
                formField(form, name).closest('p').hidden = !rights.isSolverOrOperator;
            });
            if (!loaded) formField(form, 'Assign').checked = rights.canAssignSolver;
        }),
        loaded || ask(AppBase + 'Section/GetFirstState?sectionId=' + section).then(json).then(function (state) {
            var group = formField(form, 'SolverGroupId');
            if (state.firstStateSolverGroupRoleId && (!group.value || group.value === '0')) group.value = state.firstStateSolverGroupRoleId;
        }),
        ask(AppBase + 'Section/IsTicketNameTemplate?sectionId=' + section).then(json).then(function (answer) {
            var name = formField(form, 'sHdTicket');
            if (name) name.required = !answer.result;
        })
    ]);
}

// OK of Use template (Ticket/UseTicketTemplate, a template chosen in its list). On the new ticket's form: the
// template's service chosen (newTicketService) where it is another, then its values in the fields that its columns
// name (Ticket/GetTicketTemplateColumns: 'table.column', and its files copied into the form's upload, listed), its text
// followed by the person's signature (Ticket/GetTicketDescriptionWithSignature), its solver and group to assign
// (Ticket/GetTicketTemplateSolverAndSolverGroup). From the service catalog: the service's form with the template.
function useTicketTemplate(button) {
    var dialog = button.closest('dialog'), row = selectedRows(dialog)[0];
    if (!row) return;
    var template = JSON.parse(row.getAttribute('data-row')), columns = document.querySelector('.ticket-columns');
    if (!columns) {
        location.href = AppBase + 'Ticket/NewFromCatalog?SectionId=' + template.HdSectionId + '&DefaultTemplate=' + template.id;
        return;
    }
    var form = columns.closest('form'), service = formField(form, 'liHdTicketHdSectionId');
    dialog.close();
    var ready = Promise.resolve();
    if (String(service.value) !== String(template.HdSectionId)) {
        service.value = template.HdSectionId;
        ready = newTicketService(form);
    }
    ready.then(function () {
        var upload = formField(form, 'Attachments.UniqueUploadId') || formField(form, 'UniqueUploadId');
        return ask(AppBase + 'Ticket/GetTicketTemplateColumns?ticketTemplateId=' + template.id + '&attachmentsUniqueUploadId=' + upload.value);
    })
        .then(function (response) { return response.json(); })
        .then(function (text) {
            var values = JSON.parse(text), files = form.querySelector('.fileinput-button');
            Object.keys(values).forEach(function (key) {
                if (key.indexOf('$Attachment-File') === 0) {
                    if (files) files.insertAdjacentHTML('afterend', values[key]);
                    return;
                }
                var column = key.split('.'), name = { mHdTicketNotice: 'RequestDescription', SolverId: 'SolverPersonId' }[column[1]] || column[1];
                if (column[0] === 'tHdTicketCust') name = 'custom.' + name;
                var field = formField(form, name) || formField(form, name + '.Value');
                if (field && values[key] != null) field.value = values[key];
            });
            if (values['tHdTicket.mHdTicketNotice'] == null) return;
            return ask(AppBase + 'Ticket/GetTicketDescriptionWithSignature?uniqueUploadId=' + formField(form, 'UniqueUploadId').value)
                .then(function (response) { return response.json(); })
                .then(function (signature) { formField(form, 'RequestDescription').value += JSON.parse(signature); });
        })
        .then(function () { return ask(AppBase + 'Ticket/GetTicketTemplateSolverAndSolverGroup?ticketTemplateId=' + template.id); })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
            if (answer.solverId) formField(form, 'SolverPersonId').value = answer.solverId;
            if (answer.solverGroupId) formField(form, 'SolverGroupId').value = answer.solverGroupId;
            if (answer.solverId || answer.solverGroupId) formField(form, 'Assign').checked = true;
        });
}

// Impact or urgency changed on a ticket's form (the new ticket's, Ticket/Edit with its data-section and data-person,
// the required columns of a move or a state change): the priority that they give in the form's service
// (Ticket/PriorityCalculator) and, on a form with the ticket's SLA, the SLA (Sla/SlaCalculator, none where the service
// doesn't use them). On the form of several tickets (Tickets/Edit, their SectionIds and RequesterIds) the same for all
// of them (Tickets/PriorityCalculator, SlaCalculator), each field then checked to be changed.
document.addEventListener('change', function (event) {
    var form = event.target.form, match = /^(.*?)s?(Impact|Urgency)$/.exec(event.target.name);
    if (!form || !match) return;
    var field = function (name) { return formField(form, match[1] + name) || formField(form, match[1] + 's' + name); };
    var impact = field('Impact'), urgency = field('Urgency'), priority = field('Priority'), sla = formField(form, 'liHdTicketSlaId');
    if (!impact || !urgency || !impact.value || !urgency.value) return;
    var values = 'impactColumnValueId=' + impact.value + '&urgencyColumnValueId=' + urgency.value;
    var set = function (input, value) {
        if (!input || value == null) return;
        input.value = value;
        var enabled = formField(form, input.name + 'Enabled');
        if (enabled) enabled.checked = true;
    };
    var sections = formField(form, 'SectionIds');
    if (sections) {
        var tickets = values + '&sectionIdList=' + encodeURIComponent(sections.value);
        ask(AppBase + 'Tickets/PriorityCalculator?' + tickets).then(function (response) { return response.json(); })
            .then(function (id) { set(priority, id); });
        ask(AppBase + 'Tickets/SlaCalculator?' + tickets + '&personIdList=' + encodeURIComponent(formField(form, 'RequesterIds').value))
            .then(function (response) { return response.json(); })
            .then(function (answer) { if (answer) set(sla, answer.iSlaId); });
        return;
    }
    var section = formField(form, 'liHdTicketHdSectionId') || formField(form, 'liHdSectionId');
    var person = formField(form, 'liHdTicketUserPersonId');
    section = section ? section.value : form.getAttribute('data-section') || 0;
    person = person ? person.value : form.getAttribute('data-person');
    if (priority) ask(AppBase + 'Ticket/PriorityCalculator?' + values + '&sectionId=' + section)
        .then(function (response) { return response.json(); })
        .then(function (id) { set(priority, id); });
    if (sla && person) ask(AppBase + 'Sla/SlaCalculator?personId=' + person + '&sectionId=' + section + '&' + values)
        .then(function (response) { return response.json(); })
        .then(function (answer) { if (answer) set(sla, answer.Id); });
});

// Move to another service (Ticket/MoveToService, Tickets/MoveToServiceMulti with the tickets' TicketIds): the chosen
// service's required fields in place of the form's (Ticket/MoveToServiceRequiredFields, Tickets/...), shown before the
// post, and its solver group field where the service has solver groups. One ticket (its solver situation in the
// service, Ticket/GetTicketSolverSituationForSection, asked again for a chosen group): the ticket's solver named beside
// Do not change the solver, and a group that is not the service's marked. Several tickets: the group field where any
// of them has groups there (Tickets/IsAnySolverGroup), a new solver offered to the service's team (Section/GetRightsForTickets).
document.addEventListener('change', function (event) {
    var form = event.target.form, name = event.target.name;
    if (!form || !form.querySelector('.required-columns') || (name !== 'liHdSectionId' && name !== 'NewSolverGroupId')) return;
    var section = formField(form, 'liHdSectionId').value, ticket = formField(form, 'TicketId'), group = form.querySelector('.solver-group');
    if (!section) return;
    var showGroup = function (shown) { group.hidden = group.disabled = !shown; };
    var json = function (response) { return response.json(); };
    if (ticket) {
        if (name === 'liHdSectionId') ask(AppBase + 'Ticket/MoveToServiceRequiredFields?ticketId=' + ticket.value + '&sectionId=' + section)
            .then(function (response) { return response.text(); })
            .then(function (html) { form.querySelector('.required-columns').innerHTML = html; });
        ask(AppBase + 'Ticket/GetTicketSolverSituationForSection?sectionId=' + section + '&ticketId=' + ticket.value
            + '&groupId=' + (formField(form, 'NewSolverGroupId').value || 0)).then(json).then(function (answer) {
            showGroup(answer.theyAreAnySolver);
            form.querySelector('.current-solver').textContent = '(' + answer.theyHaveSolverName + ')';
            form.querySelector('.solver-warning').hidden = answer.theyAreGoodSolverInThisGroup;
        });
        return;
    }
    if (name !== 'liHdSectionId') return;
    var tickets = formField(form, 'TicketIds').value;
    ask(AppBase + 'Tickets/MoveToServiceRequiredFields?sectionId=' + section)
        .then(function (response) { return response.text(); })
        .then(function (html) { form.querySelector('.required-columns').innerHTML = html; });
    ask(AppBase + 'Tickets/IsAnySolverGroup?ticketIds=' + encodeURIComponent(tickets) + '&sectionId=' + section).then(json)
        .then(function (answer) { showGroup(answer.count); });
    ask(AppBase + 'Section/GetRightsForTickets?sectionId=' + section).then(json).then(function (answer) {
        var choice = form.querySelector('input[name="Solver"][value="newSolver"]');
        choice.closest('p').hidden = !answer.rights;
        if (!answer.rights && choice.checked) form.querySelector('input[name="Solver"][value="noChange"]').checked = true;
    });
});

// The service chosen on a request template's form (TicketTemplate/New and Edit): the rows of the custom columns that
// the service's new tickets have (Section/GetNewTicketTypeColumns), those required there marked; its name template
// shown only where the service names its tickets (Section/IsTicketNameTemplate).
document.addEventListener('change', function (event) {
    var form = event.target.form;
    if (!form || event.target.name !== 'SectionId' || !formField(form, 'TicketNameEnabled') || !event.target.value) return;
    var json = function (response) { return response.json(); };
    ask(AppBase + 'Section/GetNewTicketTypeColumns?id=' + event.target.value).then(json).then(function (columns) {
        form.querySelectorAll('input[name^="customCols."][name$=".ValueEnabled"][type="checkbox"]').forEach(function (box) {
            var name = box.name.split('.')[1], row = box.closest('p');
            var column = columns.filter(function (col) { return col.Column.sTable === 'tHdTicketCust' && col.Column.sColumn === name; })[0];
            row.hidden = !column;
            row.querySelector('.required-mark').hidden = !(column && column.Required);
        });
    });
    ask(AppBase + 'Section/IsTicketNameTemplate?sectionId=' + event.target.value).then(json).then(function (answer) {
        form.querySelector('.name-template').hidden = !answer.result;
    });
});

// Important of an act in the ticket's log (_TicketLogList: .act-mark): the act's mark toggled (Act/ChangeActMark), the
// box then showing the mark that the act has.
document.addEventListener('change', function (event) {
    var box = event.target;
    if (!box.matches('.act-mark')) return;
    ask(AppBase + 'Act/ChangeActMark', 'POST', { actId: box.getAttribute('data-act-id'), actMarkId: 1 })
        .then(function (response) { return response.json(); })
        .then(function (answer) { box.checked = answer.actMarkId === 1; });
});
