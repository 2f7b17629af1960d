/*
 * Builds the tree of placeholder variables, written as "[$Name$]", that a message template editor
 * can offer for a given kind of template. Get is the only public entry: it adds groups in a fixed
 * order and passes the event-type flags down, and each private builder uses them to drop or add
 * entries. Most entries are fixed, localized pairs of token and label. Ticket field and
 * custom-table entries are read from the database through Dapper inside a ConnectionScope, or from
 * the form service when a ticket name is being edited. No state is kept between calls apart from
 * the service instances held in fields.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Each call to Get returns a newly built list, so callers may change the result.
    /// </summary>
    public class MessageTemplateVariableHelper
    {
        /// <summary>
        /// The values are bits, so callers OR several together to describe one template. Every test
        /// below uses HasFlag, and HasFlag with a combined argument is true only when all of its
        /// bits are set.
        /// </summary>
        [System.Flags]
        public enum MessageTemplateEventType
        {
            Unknown = 0,
            NotificationText = 1 << 0,
            NotificationSubject = 1 << 1,
            TicketName = 1 << 2,
            MessageForRequester = 1 << 3,
            MessageForApprover = 1 << 4,
            TicketResolved = 1 << 5,
            TicketReopened = 1 << 6,
            TicketDeadlineChanged = 1 << 7,
            TicketCreated = 1 << 8,
            OperatorOrSolverNotification = 1 << 9,
            RelatedTicketRule = 1 << 10,
            /// <summary>
            /// Any covers bits 0 through 9 (value 1023); RelatedTicketRule, bit 10, is not part of
            /// it.
            /// </summary>
            Any = NotificationText | NotificationSubject | TicketName | MessageForRequester | MessageForApprover | TicketResolved | TicketReopened | TicketDeadlineChanged | TicketCreated | OperatorOrSolverNotification,
        }

        private IProcessService processService = new ProcessService();
        /// <summary>
        /// Used only when building ticket-name variables, to read which columns a section's form
        /// shows.
        /// </summary>
        private INewTicketSectionFormService sectionFormService = new NewTicketSectionFormService();

        /// <summary>
        /// The meaning of id depends on mte. For ticket names it is a section id and ids is a
        /// fallback section list. For approver or requester messages it is a state id. For
        /// related-ticket rules it is a process id, and otherwise a section id.
        /// </summary>
        public List<NestedDropdownListItem> Get(int id, string ids, MessageTemplateEventType mte)
        {
            // The flat event-specific entries come first, so they sit at the top level ahead of
            // the grouped entries.
            List<NestedDropdownListItem> values = GetEventSpecificVariables(mte);

            // Approval placeholders are offered only when the template is addressed to an
            // approver.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForApprover))
            {
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.FirstApprovalState, NestedList = GetApprovalVariables() });
            }

            // The Request and Requester groups are added for every event type; only their contents
            // vary.
            values.Add(new NestedDropdownListItem { Text = Resources.Localization.Request, NestedList = GetTicketVariables(id, ids, mte) });
            values.Add(new NestedDropdownListItem { Text = Resources.Localization.Requester, NestedList = GetTicketRequesterVariables(mte) });

            // Ticket names get the short requested-for list (name, department and the two
            // custom-table groups); every other type gets the full contact list.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.RequestedForShort, NestedList = GetTicketRequestedForVariables(mte, false) });
            else
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.RequestedForShort, NestedList = GetTicketRequestedForVariables(mte, true) });

            // A ticket-name template ends after the requested-for group, with no Solver, Service
            // or SLA groups.
            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.Solver, NestedList = GetTicketSolverVariables() });

            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.Service, NestedList = GetServiceVariables() });

            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.SLA, NestedList = GetSlaVariables() });

            return values;
        }

        /// <summary>
        /// Returns the fixed ticket placeholders, then a Fields group holding the process columns
        /// for the given id.
        /// </summary>
        private List<NestedDropdownListItem> GetTicketVariables(int id, string ids, MessageTemplateEventType mte)
        {
            // Ticket names use a different source entirely: the columns shown on the section's
            // form, with no fixed entries and no Fields group.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
                return GetTicketNameTicketVariables(id, ids);

            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>();

            values.Add(new NestedDropdownListItem("[$TicketID$]", Resources.Localization.RequestNumber));
            values.Add(new NestedDropdownListItem("[$TicketMessageTag$]", Resources.Localization.Tag));
            values.Add(new NestedDropdownListItem("[$TicketTitle$]", Resources.Localization.Name));
            values.Add(new NestedDropdownListItem("[$TicketStatus$]", Resources.Localization.State));
            values.Add(new NestedDropdownListItem("[$FirstReactionDeadline$]", Resources.Localization.FirstReactionDeadline));
            values.Add(new NestedDropdownListItem("[$TicketDeadline$]", Resources.Localization.ResolveDeadline));

            // Subjects and related-ticket rules get only the short, single-value placeholders.
            // Message bodies, links, the info table and feedback are added only for other types.
            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.NotificationSubject) && !((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.RelatedTicketRule))
            {
                values.Add(new NestedDropdownListItem { Text = Resources.Localization.OriginalMessage2, NestedList = GetOriginalMessageVariables(mte) });
                values.Add(new NestedDropdownListItem("[$LatestImportantMessage$]", Resources.Localization.LatestImportantMessage));
                values.Add(new NestedDropdownListItem("[$TicketUrl$]", Resources.Localization.UrlTicket));
                values.Add(new NestedDropdownListItem("[$TicketMessageTagLink$]", Resources.Localization.MessageTagLinkTicket));
                values.Add(new NestedDropdownListItem("[$TicketInfo$]", Resources.Localization.BasicInfoTable));

                // Feedback placeholders also depend on a global activation switch, and they are
                // left out of operator or solver notifications.
                if (ActivationHelper.IsSdFeedbackActivated && !((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.OperatorOrSolverNotification))
                {
                    values.Add(new NestedDropdownListItem("[$FeedbackGeneralForm$]", Resources.Localization.Feedback));
                    values.Add(new NestedDropdownListItem("[$FeedbackUrl$]", Resources.Localization.FeedbackUrl2));
                }
            }

            // The Fields group is always last, and its contents come from one of three queries
            // chosen by mte.
            values.Add(new NestedDropdownListItem { Text = Resources.Localization.Fields, NestedList = GetProcessSpecificVariables(id, mte) });

            return values;
        }

        /// <summary>
        /// A nonzero sectionId takes priority over sectionIds. With sectionId 0 and sectionIds
        /// null, sectionColumns stays null and the method returns an empty list.
        /// </summary>
        private List<NestedDropdownListItem> GetTicketNameTicketVariables(int sectionId, string sectionIds)
        {
            List<ColumnModel> sectionColumns = null;

            // GetShownColumns is enumerated here with ToList, so the Any check and the filter
            // below do not enumerate it twice.
            if (sectionId != 0)
            {
                sectionColumns = sectionFormService.GetShownColumns(sectionId).ToList();
            }
            else if (sectionIds != null)
            {
                sectionColumns = sectionFormService.GetFormEditorData(sectionIds).ShowedColumns;
            }

            // A null list and an empty list are handled the same way, by the else branch below.
            if (sectionColumns != null && sectionColumns.Any())
            {
                // The check below is a substring test against this single comma-joined string. A
                // column is dropped when its name occurs anywhere in it, so "Description" is
                // dropped too because it is part of "@Description".
                var excludedColumns = "@Attachments,@Description,sHdTicket,RequestedForPersonId";

                // Columns of tHdTicketCust are qualified with the table name: a column Priority
                // there becomes "[$tHdTicketCust.Priority$]", while a column Priority in any other
                // table becomes "[$Priority$]". The shown title is the label.
                return sectionColumns
                    .Where(c => !excludedColumns.Contains(c.ColumnName))
                    .Select(c => new NestedDropdownListItem(c.TableName == "tHdTicketCust" ? $"[${c.TableName}.{c.ColumnName}$]" : $"[${c.ColumnName}$]", c.Title))
                    .ToList();
            }
            else
            {
                // An empty result still leaves an empty Request group in the tree built by Get.
                return new List<NestedDropdownListItem>();
            }
        }

        /// <summary>
        /// The flags are checked in order, so a template flagged both as an approver message and as
        /// a related-ticket rule is resolved by state id.
        /// </summary>
        private static List<NestedDropdownListItem> GetProcessSpecificVariables(int id, MessageTemplateEventType mte)
        {
            // Approver and requester messages pass a ticket state id, not a section id.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForApprover) || ((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForRequester))
            {
                return GetProcessSpecificVariablesByStateId(id);
            }
            else if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.RelatedTicketRule))
            {
                return GetProcessAndSectionsSpecificVariablesByProcessId(id);
            }
            else
            {
                return GetProcessSpecificVariablesBySectionId(id);
            }
        }

        /// <summary>
        /// Resolves the section to its ticket type and lists that type's columns, with the same
        /// token format as the ticket-name list.
        /// </summary>
        private static List<NestedDropdownListItem> GetProcessSpecificVariablesBySectionId(int sectionId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Removed columns are skipped. Rows are sorted by table and then title, so columns
                // of the same table stay together in the dropdown.
                return scope.Connection.Query(@"
select tc.sTable, tc.sColumn, tc.sTitle 
from TicketTypeColumn  ttc
inner join tHdSection ts on ts.TicketTypeId = ttc.TicketTypeId
inner join tColumn tc on tc.iColumnId = ttc.ColumnId
where ts.iHdSectionId = @sectionId and tc.Removed is null
order by sTable, sTitle", new { sectionId }, transaction: scope.Transaction).Select(
                    v => new NestedDropdownListItem((v.sTable == "tHdTicketCust" ? String.Format("[${0}.{1}$]", v.sTable, v.sColumn) : "[$" + v.sColumn + "$]"), v.sTitle)
                ).ToList();
            }
        }

        /// <summary>
        /// Collects the columns of the process itself together with the columns placed on the
        /// new-ticket form of any section belonging to it.
        /// </summary>
        private static List<NestedDropdownListItem> GetProcessAndSectionsSpecificVariablesByProcessId(int processId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // UNION removes rows that are identical in ColumnId, title, table and column, so a
                // column found both on the type and on a form appears once. There is no ORDER BY,
                // so the query does not fix the order of the rows.
                return scope.Connection.Query(@"
                    SELECT TTC.ColumnId, C.sTitle, C.sTable, C.sColumn
			        FROM TicketTypeColumn AS TTC
			        JOIN tColumn AS C ON C.iColumnId = TTC.ColumnId 
			        WHERE C.Removed IS NULL AND TTC.TicketTypeId = @processId

			        UNION

			        SELECT NTFC.ColumnId, C.sTitle, C.sTable, C.sColumn
			        FROM NewTicketFormColumn AS NTFC
			        JOIN tColumn AS C ON C.iColumnId = NTFC.ColumnId
			        WHERE C.Removed IS NULL AND NTFC.SectionId IN (SELECT iHdSectionId FROM tHdSection WHERE TicketTypeId = @processId)", new { processId }, transaction: scope.Transaction).Select(
                    v => new NestedDropdownListItem((v.sTable == "tHdTicketCust" ? String.Format("[${0}.{1}$]", v.sTable, v.sColumn) : "[$" + v.sColumn + "$]"), v.sTitle)
                ).ToList();
            }
        }

        /// <summary>
        /// Finds the ticket type that owns the state and lists its columns. A removed or unknown
        /// state yields an empty list.
        /// </summary>
        private static List<NestedDropdownListItem> GetProcessSpecificVariablesByStateId(int stateId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // The join through TicketType only confirms that the type exists. The state's
                // TicketTypeId alone selects the columns.
                return scope.Connection.Query(@"
select tc.sTable, tc.sColumn, tc.sTitle
from TicketTypeColumn ttc
inner join tColumn tc on tc.iColumnId = ttc.ColumnId
inner join TicketType tt on tt.id = ttc.TicketTypeId
inner join TicketState ts on ts.TicketTypeId = tt.id
where tc.Removed is null and ts.Removed is null
and ts.id = @stateId
order by sTable, sTitle", new { stateId }, transaction: scope.Transaction).Select(
                    v => new NestedDropdownListItem((v.sTable == "tHdTicketCust" ? String.Format("[${0}.{1}$]", v.sTable, v.sColumn) : "[$" + v.sColumn + "$]"), v.sTitle)
                ).ToList();
            }
        }

        /// <summary>
        /// For ticket names, only name and department are offered, along with the Organization and
        /// Other groups. The remaining contact and job fields are added only for other types.
        /// </summary>
        private static List<NestedDropdownListItem> GetTicketRequesterVariables(MessageTemplateEventType mte)
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>();

            // Name and department are added outside the flag checks so that they keep their
            // positions in both variants.
            values.Add(new NestedDropdownListItem("[$TicketRequesterName$]", Resources.Localization.Name2));
            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
            {
                values.Add(new NestedDropdownListItem("[$TicketRequesterMobile$]", Resources.Localization.Mobile));
                values.Add(new NestedDropdownListItem("[$TicketRequesterEmail$]", Resources.Localization.Email));
                values.Add(new NestedDropdownListItem("[$TicketRequesterEmail2$]", Resources.Localization.Email2));
                values.Add(new NestedDropdownListItem("[$TicketRequesterPhoneToWork$]", Resources.Localization.WorkPhone));
                values.Add(new NestedDropdownListItem("[$TicketRequesterPhoneToWork2$]", Resources.Localization.WorkPhone2));
                values.Add(new NestedDropdownListItem("[$TicketRequesterOtherContacts$]", Resources.Localization.AdditionalContacts));
            }
            values.Add(new NestedDropdownListItem("[$TicketRequesterDepartment$]", Resources.Localization.Department));
            if (!((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketName))
            {
                values.Add(new NestedDropdownListItem("[$TicketRequesterPosition$]", Resources.Localization.WorkPosition));
                values.Add(new NestedDropdownListItem("[$TicketRequesterOffice$]", Resources.Localization.Office));
                values.Add(new NestedDropdownListItem("[$TicketRequesterManagerName$]", Resources.Localization.ManagerName));
                values.Add(new NestedDropdownListItem("[$TicketRequesterPersonalNumber$]", Resources.Localization.PersonalNumber));
            }

            // The Organization group puts the fixed account name first, followed by the custom
            // account columns with tokens such as
            // "[$tAccountCust.TicketRequesterAccount.Column$]".
            values.Add(new NestedDropdownListItem
            {
                Text = Resources.Localization.Organization,
                NestedList = new List<NestedDropdownListItem>() { new NestedDropdownListItem("[$TicketRequesterAccountName$]", Resources.Localization.Name) }
                    .Concat(GetCustomTableVariables("tAccountCust", "TicketRequesterAccount")).ToList(),
            });

            // Custom person columns get the TicketRequester prefix, which keeps them apart from
            // the requested-for and solver entries taken from the same table.
            values.Add(new NestedDropdownListItem
            {
                Text = Resources.Localization.Other,
                NestedList = GetCustomTableVariables("tPersonCust", "TicketRequester"),
            });

            return values;
        }

        /// <summary>
        /// The shape matches the requester list, but the short or full variant is chosen by the
        /// showAll argument rather than by reading mte. Get passes false for ticket names.
        /// </summary>
        private static List<NestedDropdownListItem> GetTicketRequestedForVariables(MessageTemplateEventType mte, bool showAll)
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>();

            values.Add(new NestedDropdownListItem("[$TicketRequestedForName$]", Resources.Localization.Name2));
            if (showAll)
            {
                values.Add(new NestedDropdownListItem("[$TicketRequestedForMobile$]", Resources.Localization.Mobile));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForEmail$]", Resources.Localization.Email));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForEmail2$]", Resources.Localization.Email2));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForPhoneToWork$]", Resources.Localization.WorkPhone));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForPhoneToWork2$]", Resources.Localization.WorkPhone2));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForOtherContacts$]", Resources.Localization.AdditionalContacts));
            }
            values.Add(new NestedDropdownListItem("[$TicketRequestedForDepartment$]", Resources.Localization.Department));
            if (showAll)
            {
                values.Add(new NestedDropdownListItem("[$TicketRequestedForPosition$]", Resources.Localization.WorkPosition));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForOffice$]", Resources.Localization.Office));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForManagerName$]", Resources.Localization.ManagerName));
                values.Add(new NestedDropdownListItem("[$TicketRequestedForPersonalNumber$]", Resources.Localization.PersonalNumber));
            }

            values.Add(new NestedDropdownListItem
            {
                Text = Resources.Localization.Organization,
                NestedList = new List<NestedDropdownListItem>() { new NestedDropdownListItem("[$TicketRequestedForAccountName$]", Resources.Localization.Name) }
                    .Concat(GetCustomTableVariables("tAccountCust", "TicketRequestedForAccount")).ToList(),
            });

            values.Add(new NestedDropdownListItem
            {
                Text = Resources.Localization.Other,
                NestedList = GetCustomTableVariables("tPersonCust", "TicketRequestedFor"),
            });

            return values;
        }

        /// <summary>
        /// The solver list has no flag checks. Get leaves it out for ticket names, and every other
        /// type receives the whole list, including both custom-table groups.
        /// </summary>
        private static List<NestedDropdownListItem> GetTicketSolverVariables()
        {
            return new List<NestedDropdownListItem>
            {
                new NestedDropdownListItem("[$TicketSolverName$]", Resources.Localization.Name2),
                new NestedDropdownListItem("[$TicketSolverMobile$]", Resources.Localization.Mobile),
                new NestedDropdownListItem("[$TicketSolverEmail$]", Resources.Localization.Email),
                new NestedDropdownListItem("[$TicketSolverEmail2$]", Resources.Localization.Email2),
                new NestedDropdownListItem("[$TicketSolverPhoneToWork$]", Resources.Localization.WorkPhone),
                new NestedDropdownListItem("[$TicketSolverPhoneToWork2$]", Resources.Localization.WorkPhone2),
                new NestedDropdownListItem("[$TicketSolverOtherContacts$]", Resources.Localization.AdditionalContacts),
                new NestedDropdownListItem("[$TicketSolverDepartment$]", Resources.Localization.Department),
                new NestedDropdownListItem("[$TicketSolverPosition$]", Resources.Localization.WorkPosition),
                new NestedDropdownListItem("[$TicketSolverOffice$]", Resources.Localization.Office),
                new NestedDropdownListItem("[$TicketSolverManagerName$]", Resources.Localization.ManagerName),
                new NestedDropdownListItem("[$TicketSolverPersonalNumber$]", Resources.Localization.PersonalNumber),
                new NestedDropdownListItem
                {
                    Text = Resources.Localization.Organization,
                    NestedList = new List<NestedDropdownListItem>() { new NestedDropdownListItem("[$TicketSolverAccountName$]", Resources.Localization.Name) }
                        .Concat(GetCustomTableVariables("tAccountCust", "TicketSolverAccount")).ToList(),
                },
                new NestedDropdownListItem
                {
                    Text = Resources.Localization.Other,
                    NestedList = GetCustomTableVariables("tPersonCust", "TicketSolver"),
                },
            };
        }

        /// <summary>
        /// The three fixed service entries come first, followed by the custom section columns
        /// ordered by title.
        /// </summary>
        private static List<NestedDropdownListItem> GetServiceVariables()
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>
            {
                new NestedDropdownListItem("[$TicketService$]", Resources.Localization.Name),
                new NestedDropdownListItem("[$TicketServicePhone$]", Resources.Localization.Phone),
                new NestedDropdownListItem("[$TicketServiceProcess$]", Resources.Localization.Process)
            };

            // The TicketService prefix gives tokens such as
            // "[$tHdSectionCust.TicketService.Column$]".
            values.AddRange(GetCustomTableVariables("tHdSectionCust", "TicketService"));

            return values;
        }

        /// <summary>
        /// One fixed SLA name entry is followed by the custom SLA columns.
        /// </summary>
        private static List<NestedDropdownListItem> GetSlaVariables()
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>
            {
                new NestedDropdownListItem("[$TicketSLA$]", Resources.Localization.Name),
            };

            values.AddRange(GetCustomTableVariables("tSlaCust", "TicketSLA"));

            return values;
        }

        /// <summary>
        /// Fixed approval-step placeholders; Get adds them only for approver messages.
        /// </summary>
        private static List<NestedDropdownListItem> GetApprovalVariables()
        {
            return new List<NestedDropdownListItem>
            {
                new NestedDropdownListItem("[$CommentForApprover$]", Resources.Localization.CommentForApprover),
                new NestedDropdownListItem("[$ApprovalByForm$]", Resources.Localization.ApprovalByForm),
                new NestedDropdownListItem("[$ApprovalByEmail$]", Resources.Localization.ApprovalByEmail),
                new NestedDropdownListItem("[$ApprovalStepCurrentApprovers$]", Resources.Localization.ApprovalStepApprovers),
                new NestedDropdownListItem("[$ApprovalStepExpirationTime$]", Resources.Localization.ApprovalStepExpiration)
            };
        }

        /// <summary>
        /// Each check below adds at most one entry, so the result has zero to four flat items. For
        /// example, NotificationText|TicketResolved (value 33) adds MessageForRequester and
        /// ApprovalResultWithComment, but not MessageForSolver, because
        /// OperatorOrSolverNotification is not set.
        /// </summary>
        private static List<NestedDropdownListItem> GetEventSpecificVariables(MessageTemplateEventType mte)
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>();

            // Added for plain notification text, but not for created-ticket or operator/solver
            // notifications. It is also added when MessageForApprover and TicketResolved are both
            // set.
            if ((((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.NotificationText) && !((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketCreated)
                && !((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.OperatorOrSolverNotification)) 
                || ((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForApprover | MessageTemplateEventType.TicketResolved))
            {
                values.Add(new NestedDropdownListItem("[$MessageForRequester$]", Resources.Localization.MessageForApplicant));
            }
            // This needs NotificationText and OperatorOrSolverNotification together (at least
            // 513), and it excludes TicketCreated.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.NotificationText | MessageTemplateEventType.OperatorOrSolverNotification) 
                && !((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.TicketCreated))
            {
                values.Add(new NestedDropdownListItem("[$MessageForSolver$]", Resources.Localization.MessageForSolver));
            }
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForRequester))
            {
                values.Add(new NestedDropdownListItem("[$CommentForRequester$]", Resources.Localization.CommentForRequester));
            }
            // Added for requester messages, or when NotificationText and TicketResolved are both
            // set. Either flag on its own does not add it.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.MessageForRequester) || ((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.NotificationText | MessageTemplateEventType.TicketResolved))
            {
                values.Add(new NestedDropdownListItem("[$ApprovalResultWithComment$]", Resources.Localization.ApprovalResult));
            }

            return values;
        }

        /// <summary>
        /// Each call opens its own scope and runs one query. A Get for a type other than ticket
        /// name runs nine queries: two each for requester, requested-for and solver, one each for
        /// service and SLA, and one for Fields.
        /// </summary>
        private static List<NestedDropdownListItem> GetCustomTableVariables(string customTable, string variablePrefix)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Builds three-part tokens from table, prefix and column. For example, column
                // Region of tSlaCust with prefix TicketSLA becomes
                // "[$tSlaCust.TicketSLA.Region$]". A table with no live columns gives an empty
                // list.
                return scope.Connection.Query(@"
SELECT sTable, sColumn, sTitle
FROM tColumn
WHERE sTable = @customTable AND Removed IS NULL
ORDER BY sTitle", new { customTable }, transaction: scope.Transaction).Select(
                    v => new NestedDropdownListItem(String.Format("[${0}.{1}.{2}$]", v.sTable, variablePrefix, v.sColumn), v.sTitle)).ToList();
            }
        }

        /// <summary>
        /// Reached only from GetTicketVariables, and only for templates that are neither subjects
        /// nor related-ticket rules.
        /// </summary>
        private static List<NestedDropdownListItem> GetOriginalMessageVariables(MessageTemplateEventType mte)
        {
            List<NestedDropdownListItem> values = new List<NestedDropdownListItem>();

            values.Add(new NestedDropdownListItem("[$OriginalMessageSubject$]", Resources.Localization.Subject));
            values.Add(new NestedDropdownListItem("[$OriginalMessage$]", Resources.Localization.Text));
            // Only operator or solver notifications get the attachments placeholder itself. Every
            // other type gets just the list of attachment names.
            if (((MessageTemplateEventType)mte).HasFlag(MessageTemplateEventType.OperatorOrSolverNotification))
            {
                values.Add(new NestedDropdownListItem("[$OriginalMessageAttachments$]", Resources.Localization.Attachments));
            }
            // The attachment-name list is offered in both variants and is always the last entry.
            values.Add(new NestedDropdownListItem("[$OriginalMessageAttachmentList$]", Resources.Localization.AttachmentNamesList));

            return values;
        }
    }
}
