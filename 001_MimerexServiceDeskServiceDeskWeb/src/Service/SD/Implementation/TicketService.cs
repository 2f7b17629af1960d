/*
 * Creates service desk tickets from two kinds of new-ticket form, cancels approvals, and reads or
 * searches a ticket's log through the repositories in the public fields. Both CreateTicket
 * overloads run inside one connection-scope transaction. Each resolves the requested-for person,
 * renders the filled form into an HTML ticket body through MakeTicketBody, parses the linked
 * object ids, passes a NewTicketModel to API.SD.Ticket.Create and then commits. The record
 * overload also assigns a solver, may change the state, links a related ticket and sends creation
 * notifications before it commits. MakeTicketBody uses GetValueFromCustomColumns and the two
 * row-writing helpers to build its table rows.
 */
using Mimerex.API.SD;
using Mimerex.API.SD.Exceptions;
using Mimerex.API.SD.Model;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ColumnsControl;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using tColumn = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tColumn;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Global;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class TicketService : ITicketService
    {
        /// <summary>
        /// Each repository is created per service instance and held in a public field, so a caller
        /// can swap it.
        /// </summary>
        public ITicketTagRepository ticketTagRepository = new TicketTagRepository();
        public ITicketRepository ticketRepository = new TicketRepository();
        public ISectionRepository sectionRepository = new SectionRepository();

        /// <summary>
        /// A missing ticket makes the call a silent no-op rather than an error.
        /// </summary>
        public void CancelApproval(int ticketId, IEnumerable<int> approvalItemIds)
        {
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket ticket = API.SD.Ticket.GetById(ticketId);
            if (ticket == null) return;

            // In an ad hoc approval state only the listed approval items are cancelled. Otherwise
            // the whole approval is cancelled and approvalItemIds is ignored.
            if (TicketState.IsAdHocApproval(ticket.TicketStateId))
            {
                Approval.CancelItems(ticketId, approvalItemIds);
            }
            else
            {
                try
                {
                    Approval.Cancel(ticketId);
                }
                catch (Models.Exceptions.RequiredFieldsException ex)
                {
                    // The exception is rethrown with the same missing fields but a message
                    // specific to cancelling an approval.
                    throw new Models.Exceptions.RequiredFieldsException(ex.Fields, Localization.MissingRequiredColumnsCancelApprovalNoLink);
                }
            }
        }

        public IEnumerable<TicketTagType> GetTicketTagTypes(tPerson person)
        {
            // A null person yields null rather than an empty sequence, so callers must check for
            // null.
            if (person == null)
                return null;

            return ticketTagRepository.GetTicketTagTypes(person);
        }

        /// <summary>
        /// Creates a catalog ticket in one transaction. If anything throws before
        /// CommitTransaction, the scope is disposed without that commit.
        /// </summary>
        public int CreateTicket(NewTicketFromCatalogViewModel viewModel, CustomColumns customColumns, UrlHelper url)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // These three steps must run before the model is built, because ToApiTicket and
                // the description read the values they set.
                SetRequestedForPersonValue(viewModel);
                viewModel.RequestDescription = MakeTicketBody(viewModel);
                List<int> linkedObjects = GetLinkedObjects(viewModel);

                var model = new NewTicketModel() {
                    InitialActModel = new InitialActSettings() { Cost = viewModel.Cost?.ToApiCostModel() },
                    Ticket = viewModel.ToApiTicket(),
                    Description = HtmlHelperExtensions.PrepareHtmlMessageForAPI(viewModel.RequestDescription, url, viewModel.Attachments.UniqueUploadId, viewModel.UniqueUploadId),
                    CustomColumns = customColumns.ToApiModel(),
                    LinkedObjects = linkedObjects,
                    CreateSubjectFromTemplate = true,
                    NullColumnsNotSetOnProcess = false
                };

                // The shared-person data is written into the API ticket after ToApiTicket, so it
                // overrides any matching fields.
                viewModel.SharedPerson.FillTicketFields(model.Ticket);

                Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket ticket = API.SD.Ticket.Create(model);

                scope.CommitTransaction();

                return ticket.iHdTicketId;
            }
        }

        public int CreateTicket(RecordTicketViewModel viewModel, CustomColumns customColumns, UrlHelper url)
        {
            // The cost is checked before a transaction is opened, so bad cost input fails without
            // touching the database.
            if (viewModel.Cost != null && !viewModel.Cost.Validate())
                throw new ValidationException(string.Empty, Localization.InvalidCostFormat);

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                
                // A recipient person is loaded only when the requester is someone other than the
                // current user; otherwise it stays null.
                tPerson person = viewModel.liHdTicketUserPersonId != PersonPrincipal.CurrentPersonId ? tPerson.Get(viewModel.liHdTicketUserPersonId) : null;

                // When the requester is the guest person, the name and email typed into the form
                // replace the guest's stored ones. A null person compares unequal, so this branch
                // is skipped.
                if (person?.iPersonId == tPerson.GetGuest().iPersonId)
                {
                    person.sPerson = viewModel.RequesterContacts.sPerson;
                    person.sPersonEmail = viewModel.RequesterContacts.sPersonEmail;
                }

                // An empty requester phone falls back to the number supplied by the call centre.
                if (string.IsNullOrEmpty(viewModel.RequesterContacts.sPersonPhone))
                {
                    viewModel.RequesterContacts.sPersonPhone = viewModel.PhoneNumberFromCallCentre;
                }

                SetRequestedForPersonValue(viewModel);
                viewModel.RequestDescription = MakeTicketBody(viewModel);
                List<int> linkedObjects = GetLinkedObjects(viewModel);

                // When users record a ticket for themselves, the starting act becomes WorkedOn,
                // unless ChangeSolver was chosen.
                if (PersonPrincipal.CurrentPersonId == viewModel.liHdTicketUserPersonId && viewModel.StartingActKind != (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind.ChangeSolver)
                {
                    viewModel.StartingActKind = (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind.WorkedOn;
                }

                // AssignSolverGroupViaAW is true only when the form neither takes the ticket nor
                // assigns a solver. In both of those cases the solver is set explicitly further
                // down.
                var model = new NewTicketModel() {
                    Ticket = viewModel.ToApiTicket(),
                    Description = HtmlHelperExtensions.PrepareHtmlMessageForAPI(viewModel.RequestDescription, url, viewModel.Attachments.UniqueUploadId, viewModel.UniqueUploadId),
                    CustomColumns = customColumns.ToApiModel(),
                    LinkedObjects = linkedObjects,
                    InitialActModel = new InitialActSettings() {
                        Cost = viewModel.Cost?.ToApiCostModel(),
                        ActAuthor = PersonPrincipal.CurrentPerson.ToApiPerson(),
                        ActKind = (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind) viewModel.StartingActKind,
                        ToPerson = person?.ToApiPerson()
                    },
                    CreateSubjectFromTemplate = true,
                    NullColumnsNotSetOnProcess = false,
                    AssignSolver = false,
                    SendNotification = false,
                    InsertToMainSolverServiceUsage = true,
                    AssignSolverGroupViaAW = viewModel.TakeThis || viewModel.Assign ? false : true
                };

                // The ticket is reloaded as a database entity so that SolverChange and ChangeState
                // can be called on it.
                Models.Database.tHdTicket ticket = tHdTicket.Get(API.SD.Ticket.Create(model).iHdTicketId);

                // First creation notification, for the starter act. A second one with a different
                // flag is sent after any relation is created.
                API.Internal.Notification.NotifyOnTicketCreated(ticket.liHdTicketStartingActId.Value, isStarterAct: true);

                // The automatic-assignment branch below runs only when this returns a nonzero id.
                int solverId = API.SD.Section.GetOnlySolverId(ticket.iHdTicketId, viewModel.liHdTicketHdSectionId);
                // A solver group id of 0 means no group and is passed on as null.
                int? groupId = viewModel.SolverGroupId == 0 ? (int?)null : viewModel.SolverGroupId;

                // Taking the ticket makes the current user both the actor and the new solver. A
                // RequiredFieldsException is swallowed, so the ticket is still created unassigned.
                if (viewModel.TakeThis)
                {
                    try
                    {
                        ticket.SolverChange(PersonPrincipal.CurrentPerson, PersonPrincipal.CurrentPerson.iPersonId, null, "", true);
                    }
                    catch (Models.Exceptions.RequiredFieldsException) { }
                }
                else if (viewModel.Assign)
                {
                    // The solver message's HTML and images are processed before it is attached to
                    // the solver change.
                    viewModel.MessageForSolver = tAct.ProcessHtmlAndImages(viewModel.MessageForSolver, url, viewModel.Solver_UniqueUploadId);
                    // Unlike the other branches, this SolverChange is not wrapped in a try block,
                    // so its exceptions propagate before CommitTransaction.
                    ticket.SolverChange(PersonPrincipal.CurrentPerson, viewModel.SolverPersonId, groupId, viewModel.MessageForSolver, true, viewModel.Solver_UniqueUploadId);
                    // The optional state change swallows approval-in-progress and required-field
                    // errors, so the ticket keeps its current state.
                    if (viewModel.CheckChangeState && viewModel.NewStateId.HasValue)
                    {
                        try
                        {
                            ticket.ChangeState(PersonPrincipal.CurrentPersonId, viewModel.NewStateId.Value);
                        }
                        catch (ApprovalInProgressException) { }
                        catch (Models.Exceptions.RequiredFieldsException) { }
                    }
                }
                else if (!viewModel.TakeThis && !viewModel.Assign && solverId != 0)
                {
                    // The solver is tied to a group only when exactly one group contains both the
                    // solver and the requester's section groups. For example, solver groups {3,7}
                    // and requester groups {7,9} give 7, while two or zero matches give no group.
                    var groupsWithRequester = sectionRepository.GetSolverGroupsForRequesterInSection(ticket.liHdTicketUserPersonId, ticket.liHdTicketHdSectionId);
                    var membership = API.Common.Person.GetGroupMembership(solverId).Intersect(groupsWithRequester);

                    int? connectedGroupId = null;
                    if (membership.Count() == 1)
                    {
                        connectedGroupId = membership.First();
                    }
                    try
                    {
                        // The automatic assignment is made in the name of the system person, not
                        // the current user.
                        ticket.SolverChange(tPerson.GetSystemPerson(), solverId, connectedGroupId, null, true);
                    }
                    catch (Models.Exceptions.RequiredFieldsException) { }
                }
                
                // A positive LinkedTicketId creates a relation from that ticket to the new one.
                if (viewModel.LinkedTicketId > 0)
                {
                    viewModel.Relation.Create(viewModel.LinkedTicketId, ticket.iHdTicketId);
                }

                // This second notification runs after relation creation, flagged so that relation
                // participants are handled now that they exist.
                API.Internal.Notification.NotifyOnTicketCreated(ticket.liHdTicketStartingActId.Value, isRelationParticipantsNotYetAdded: true);

                scope.CommitTransaction();

                return ticket.iHdTicketId;
            }
        }

        /// <summary>
        /// Splits the comma-separated object ids and keeps only entries that parse as integers. For
        /// example, "1,,abc,5" gives [1,5], and an empty or null string gives an empty list.
        /// </summary>
        private List<int> GetLinkedObjects(NewTicketViewModel viewModel)
        {
            List<int> linkedObjects = new List<int>();
            if (!string.IsNullOrEmpty(viewModel.Objects))
            {
                foreach (string linkedObject in viewModel.Objects.Split(','))
                {
                    if (!string.IsNullOrEmpty(linkedObject) && int.TryParse(linkedObject, out int linkedObjectId)) {
                        linkedObjects.Add(linkedObjectId);
                    }
                }
            }
            return linkedObjects;
        }

        /// <summary>
        /// Without the requested-for option, the requester is also the requested-for person. With
        /// it, the suggestion helper's value is used, and that value must then be set.
        /// </summary>
        private void SetRequestedForPersonValue(NewTicketViewModel viewModel)
        {
            if (!viewModel.RequestedForEnabled)
            {
                viewModel.RequestedForPersonId = viewModel.liHdTicketUserPersonId;
                return;
            }

            viewModel.RequestedForPersonId = viewModel.RequestedForSuggestionHelper.Value;
        }

        /// <summary>
        /// Renders the user-filled form columns as an HTML table for the ticket description. It
        /// returns an empty string when the section does not exist.
        /// </summary>
        private string MakeTicketBody(NewTicketViewModel model)
        {
            Models.Database.tHdSection section = tHdSection.Get(model.liHdTicketHdSectionId);
            if (section == null)
                return string.Empty;

            // The section's default language is used if it has one; otherwise the database default
            // locale is used.
            int localeId = section.DefaultLanguageId ?? tLocale.GetDefaultDbLocaleId();

            // The form data is prepared with the resolved locale before model.Sections is walked.
            model.PrepareFormData(localeId);

            StringBuilder sb = new StringBuilder();
            // The header carries the configured service desk HTML style. It is kept in a variable
            // so that an empty table can be detected later.
            string header = "<table style=\"width: 100%; table-layout: auto; border: none; " + API.Common.DbProperty.ServiceDesk_HtmlStyle + "\"><tbody>";
            string footer = "</tbody></table>";
            sb.Append(header);

            foreach (NewTicketFormSection section2 in model.Sections)
            {
                this.AddSectionNameWithStyle(sb, section2);
                // Only columns of type User are written; other form column types add no rows.
                foreach (NewTicketFormColumn column in section2.Columns.Where(x => x.ColumnType == tHdSection.FormColumnType.User))
                {
                    if (column.Column.sTable == "tHdTicket")
                    {
                        switch (column.Column.sColumn)
                        {
                            case nameof(tHdTicket.RequestedForPersonId):
                                // The requested-for row is left out when it equals the requester.
                                // Here continue moves on to the next column of the loop.
                                if (model.liHdTicketUserPersonId == model.RequestedForPersonId)
                                    continue;

                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), HttpUtility.HtmlEncode(tPerson.Get(model.RequestedForPersonId).sPerson));
                                break;
                            case nameof(tHdTicket.Objects):
                                string objectsNames = string.Empty;
                                if (!string.IsNullOrEmpty(model.Objects))
                                {
                                    // Up to five object names are listed, one per line, and an
                                    // ellipsis marker is added when there are more. For example,
                                    // seven objects show five names followed by ", " and
                                    // Localization.Dots.
                                    var objects = GetLinkedObjects(model);
                                    objectsNames = (string.Join(", <br />", tblNode.GetNodesNames(objects.Take(5)).Select(x => HttpUtility.HtmlEncode(x))));
                                    objectsNames = objects.Count() > 5 ? $"{objectsNames}, {Localization.Dots}" : objectsNames;
                                }
                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), objectsNames);
                                break;
                            case nameof(tHdTicket.liHdTicketSlaId):
                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), HttpUtility.HtmlEncode(tSla.Get(model.liHdTicketSlaId).LocalizedSla));
                                break;
                            case nameof(tHdTicket.RelatedAccountId):
                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), HttpUtility.HtmlEncode(tAccount.GetName(model.RelatedAccountId)));
                                break;
                            case nameof(tHdTicket.sHdTicketDeviceCode):
                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), HttpUtility.HtmlEncode(model.sHdTicketDeviceCode));
                                break;
                            case nameof(tHdTicket.Priority):
                                // The priority's short localized label is looked up among the
                                // localized values of the Priority column by its value id.
                                var priority = tColumn.LocalizedValues(tColumn.GetId(nameof(tHdTicket.Priority), "tHdTicket"), localeId).FirstOrDefault(x => x.iColumnValueId == model.Priority.Value).LocalizedColumnValueShort;
                                AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), HttpUtility.HtmlEncode(priority));
                                break;
                            default:
                                break;
                        }
                    }
                    else if (column.Column.sTable == "tHdTicketCust")
                    {
                        // The value is HTML-encoded before line endings are turned into <br />, so
                        // the inserted tags are not escaped.
                        string value = HttpUtility.HtmlEncode(GetValueFromCustomColumns(column.Custom, localeId, section.DefaultTimeZone));
                        if (column.Column.Multiline)
                        {
                            value = value.ReplaceLineEndings("<br />");
                        }
                        AddToMessageWithStyle(sb, tColumn.LocalizedColumnName(column.ColumnId, localeId), value);
                    }
                }
            }

            sb.Append("</tbody></table>");

            // A null description becomes an empty paragraph so that it can be appended or returned
            // as HTML.
            if (model.RequestDescription == null)
                model.RequestDescription = "<p></p>";

            // Four outcomes depend on whether the form has a @Description column and whether any
            // row was written. With both, the table is followed by a bold heading and the
            // description. With the column but no rows, only the description is returned. With
            // rows but no column, only the table is returned. With neither, an empty string is
            // returned.
            if (model.Columns.Any(x => x.Column.sColumn == "@Description") && sb.ToString() != header + footer)
            {
                sb.Append("<br /><b>" + Localization.RequestDescription + ": </b><div style='clear: both;'></div>" + model.RequestDescription);
                return sb.ToString();
            }
            else if (model.Columns.Any(x => x.Column.sColumn == "@Description") && sb.ToString() == header + footer)
            {
                return model.RequestDescription;
            }
            else if (!model.Columns.Any(x => x.Column.sColumn == "@Description") && sb.ToString() != header + footer)
            {
                return sb.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns a custom column's values into display text. Every value is visited in turn and the
        /// last one sets the result, which is returned only if it is a string.
        /// </summary>
        private string GetValueFromCustomColumns(CustomColumns column, int? localeId = null, string defaultTimeZone = null)
        {
            var value = null as object;
            foreach (var val in column.Values)
            {
                if (val is ColumnsControl.TicketRelatedAccountColumnValue)
                    value = (val as ColumnsControl.TicketRelatedAccountColumnValue).stringValue;
                else if (val is ColumnsControl.DeviceColumnValue)
                    value = (val as ColumnsControl.DeviceColumnValue).stringValue;
                else if (val is ColumnValueWithCustom)
                    value = (val as ColumnValueWithCustom).DisplayValueLocalized(localeId);
                else if (val != null)
                {
                    if (val.Value != null)
                    {
                        // Date-only columns use the short date format. Other DateTime values are
                        // shifted to the user's local time, or to the section's time zone when one
                        // is given.
                        if (val.Column?.DbType == SqlDbType.Date)
                            value = ((DateTime)val.Value).ToString("d");
                        else if (val.Value is DateTime)
                        {
                            if (string.IsNullOrEmpty(defaultTimeZone))
                                value = ((DateTime)val.Value).ToUserLocal().ToString();
                            else
                                value = ((DateTime)val.Value).ToSpecificTimeZone(defaultTimeZone).ToString();
                        }
                        else if (val.Column.ColumnType == tColumn.ColumnTypeValue.User)
                        {
                            // Person columns show the person's name, or an empty string when the
                            // id is missing or no person is found.
                            var personId = val.Value as int?;
                            if (personId.HasValue)
                            {
                                value = tPerson.Get(personId.Value)?.sPerson ?? string.Empty;
                            }
                            else
                            {
                                value = string.Empty;
                            }
                        }
                        else
                            value = val.Value.ToString();
                    }
                    else
                    {
                        value = "";
                    }
                }
                // For bit columns, the text "true" in any letter case becomes the localized Yes,
                // and any other value becomes No.
                if (val.Column.DbType == SqlDbType.Bit)
                {
                    if (((string)value).ToLower() == "true")
                    {
                        value = Localization.Yes;
                    }
                    else
                    {
                        value = Localization.No;
                    }
                }
            }
            return value as string;
        }

        /// <summary>
        /// Appends one two-cell table row: the title with a colon in a fixed 150px column, then the
        /// value. The value is inserted as given, so callers HTML-encode it first.
        /// </summary>
        private void AddToMessageWithStyle(StringBuilder sb, string title, object value)
        {
            string padding = "padding: 0px 10px 0px 0px; vertical-align: top; border: none;";
            var mailNewTicketReadonlyRowStyleWrapper = $"<tr><td style='width: 150px; min-width: 150px; {padding}'>{title}:</td><td style='{padding}'>{value}</td></tr>";
            sb.Append(mailNewTicketReadonlyRowStyleWrapper);
        }

        /// <summary>
        /// Searches a ticket's log. Requesters and request participants get the requester search
        /// mode, and everyone else gets the agent mode.
        /// </summary>
        public IEnumerable<dynamic> SearchLog(int ticketId, string query, int start, Models.Database.tPerson person)
        {
            // These are the columns the full-text condition is built over.
            string[] columns = new string[] { "AT.sAct", "AT.mActNotice", "AT.sActFrom", "AT.sActFromEmail", "AT.sActTo", "AT.sActToEmail", "D.sDocument", "mHdTicketApprovalItemNotes" };

            // Adds accent- and case-insensitive substring matches on A.sAct and A.mActNotice. The
            // query itself is also passed to GetLog, and this text refers to it through the @query
            // placeholder.
            string extraCond = " OR A.sAct like N'%' + @query + N'%' COLLATE Latin1_General_CI_AI  \r\n\t\t\t\t\t\t\t                OR A.mActNotice like N'%' + @query + N'%' COLLATE Latin1_General_CI_AI ";

            API.SD.Act.TicketLogMode logMode = (person.IsOnlyTicketRequesterOrRequestParticipant(ticketId)) ?
                API.SD.Act.TicketLogMode.SearchingRequester :
                API.SD.Act.TicketLogMode.SearchingAgent;

            string cond = SqlHelpers.FTSBuildCondition(query, columns, extraCond);

            // The search starts from the given position with no specific act and without removed
            // entries.
            return ticketRepository.GetLog(ticketId, null, false, start, logMode, person, cond, query);
        }

        /// <summary>
        /// Reads the log without any search condition or query.
        /// </summary>
        public IEnumerable<dynamic> GetLog(int id, int? actId, bool includeRemoved, int start, API.SD.Act.TicketLogMode logMode, Models.Database.tPerson person)
        {
            return ticketRepository.GetLog(id, actId, includeRemoved, start, logMode, person, null, null);
        }

        private void AddSectionNameWithStyle(StringBuilder sb, NewTicketFormSection section)
        {
            if (!section.StaticColumns)
            {
                if (section.Columns.Any(x => !(new[] { "@Description", "@Attachments" }).Contains(x.Column.sColumn)))
                {
                    string padding = "padding: 0px 10px 0px 0px; font-weight: bold; vertical-align: top; border: none;";
                    var mailNewTicketReadonlyRowStyleWrapper = "<tr><td><br /></td><td></td></tr><tr><td style='width: 150px; min-width: 150px; " + padding + "'>" + section.Name + ":</td><td style='" + padding + "'></td></tr>";
                    sb.Append(mailNewTicketReadonlyRowStyleWrapper);
                }
            }
        }
    }
}
