/*
 * Builds the toolbar and context-menu command layout for each page of the web app. A page asks
 * SetCommands for its CommandsForPage value and passes up to two loosely typed arguments.
 * SetCommands hands them to one private builder. Each builder creates a CommandsWrapper with five
 * empty sections and fills their Groups with predefined CommandGroup instances. Which groups
 * appear depends on the selection counts, ids, flags or helper objects passed in, and on the
 * current person's roles and rights read through PersonPrincipal. Many builders accept a helper
 * either as a typed object or as JSON text that they deserialize first. Views then read the
 * sections, VisibleSectionsCount and ContextMenuGroups from the result.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.SD;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using NPOI.OpenXmlFormats.Vml;
using NPOI.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using static Mimerex.API.SD.Ticket;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Holds one page's command layout as five sections plus a string dictionary. Every section
    /// exists from construction on, so callers and the builders below can add groups without null
    /// checks. The static part of the class is a factory keyed by page kind, and an unrecognised
    /// page yields an empty layout.
    /// </summary>
    public class CommandsWrapper
    {
        /// <summary>
        /// First section; most builders put their "create new" or "submit" group here.
        /// </summary>
        public CommandSection GeneralSection { get; set; }
        /// <summary>
        /// Second section; builders mostly put commands that act on the current selection here.
        /// </summary>
        public CommandSection SecondSection { get; set; }
        /// <summary>
        /// No builder in this class adds groups to this section, but VisibleSectionsCount and
        /// ContextMenuGroups still read it.
        /// </summary>
        public CommandSection ThirdSection { get; set; }
        /// <summary>
        /// Fourth section; builders use it for navigation groups such as ObjectIndex, TicketIndex
        /// or move arrows.
        /// </summary>
        public CommandSection OthersSection { get; set; }
        /// <summary>
        /// Holds groups meant only for a context menu. VisibleSectionsCount does not count it, but
        /// ContextMenuGroups reads it.
        /// </summary>
        public CommandSection ContextMenuSection { get; set; }

        /// <summary>
        /// Counts how many of the four toolbar sections report isVisible, giving a value from 0 to
        /// 4. ContextMenuSection is deliberately not part of the count.
        /// </summary>
        public int VisibleSectionsCount
        {
            get
            {
                int count = 0;
                // Each section is checked on its own, so the count reflects exactly how many
                // sections are visible and not their order. For example, General and Others
                // visible with Second and Third hidden gives 2.
                if (GeneralSection.isVisible)
                    count++;
                if (SecondSection.isVisible)
                    count++;
                if (ThirdSection.isVisible)
                    count++;
                if (OthersSection.isVisible)
                    count++;
                return count;
            }
        }

        /// <summary>
        /// Collects, in fixed section order General, Second, Third, Others, ContextMenu, every
        /// group whose ShowInContextMenu flag is set. A group placed in ContextMenuSection still
        /// appears here only if that flag is true.
        /// </summary>
        public List<CommandGroup> ContextMenuGroups
        {
            get
            {
                // A new list is built on every read, so changing the returned list does not change
                // the sections.
                var list = GeneralSection.Groups.Where(x => x.ShowInContextMenu).ToList();
                list.AddRange(SecondSection.Groups.Where(x => x.ShowInContextMenu).ToList());
                list.AddRange(ThirdSection.Groups.Where(x => x.ShowInContextMenu).ToList());
                list.AddRange(OthersSection.Groups.Where(x => x.ShowInContextMenu).ToList());
                list.AddRange(ContextMenuSection.Groups.Where(x => x.ShowInContextMenu).ToList());
                return list;
            }
        }

        /// <summary>
        /// Free-form key/value pairs carried with the layout; no builder in this class writes to
        /// it, and the constructor guarantees it is never null after construction.
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; }

        /// <summary>
        /// All five sections must exist before any builder runs. The nested initializers such as
        /// "GeneralSection = { Groups = { ... } }" do not assign a new section. They read the
        /// existing property and call Add on its Groups, so a null section would throw
        /// NullReferenceException there.
        /// </summary>
        public CommandsWrapper()
        {
            GeneralSection = new CommandSection();
            SecondSection = new CommandSection();
            ThirdSection = new CommandSection();
            OthersSection = new CommandSection();
            ContextMenuSection = new CommandSection();
            AdditionalParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Single entry point that maps a page kind to its builder. param1 and param2 mean
        /// different things for each page: an id, a selection count, a flag, a typed helper or
        /// helper JSON. The matching builder documents what it expects. Unlisted values fall
        /// through to the default and get an empty layout rather than an exception.
        /// </summary>
        public static CommandsWrapper SetCommands(CommandsForPage commandType, object param1 = null, object param2 = null)
        {
            // Each case only forwards the arguments the builder uses. Cases such as
            // TicketsMultiSelect or ManageKnowledge drop both parameters, so values passed for
            // those pages have no effect.
            switch (commandType)
            {
                case CommandsForPage.TicketIndex:
                    return CommandsForTicketIndex(param1, param2);
                case CommandsForPage.TicketIndexRelationsTab:
                    return CommandsForTicketIndexRelations(param1, param2);
                case CommandsForPage.TicketsIndexWithDetail:
                    return CommandsForTicketsIndexWithDetail(param1);
                case CommandsForPage.TicketsIndex:
                    return CommandsForTicketsIndex(param1);
                case CommandsForPage.TicketsMultiSelect:
                    return CommandsForTicketsMultiSelect();
                case CommandsForPage.NewTicket:
                    return CommandsForNewTicket(param1);
                case CommandsForPage.NewLinkedTicket:
                    return CommandsForNewLinkedTicket(param1, param2);
                case CommandsForPage.SubmitOkAndCancel:
                    return CommandsForSubmitOkAndCancel();
                case CommandsForPage.OnlySubmitOk:
                    return CommandsForOnlySubmit();
                case CommandsForPage.SubmitOkAndAttachment:
                    return CommandsForSubmitOkAndAttachment();
                case CommandsForPage.SubmitSendAndAttachment:
                    return CommandsForSubmitSendAndAttachment();
                case CommandsForPage.ActEdit:
                    return CommandsForActEdit(param1);
                case CommandsForPage.KnowledgeBaseIndex:
                    return CommandsForKnowledgeBaseIndex(param1, param2);
                case CommandsForPage.ManageKnowledge:
                    return CommandsForManageKnowledge();
                case CommandsForPage.NewKnowledge:
                    return CommandsForNewKnowledge();
                case CommandsForPage.IndexKnowledge:
                    return CommandsForIndexKnowledge(param1);
                case CommandsForPage.ManageNews:
                    return CommandsForManageNews();
                case CommandsForPage.IndexNews:
                    return CommandsForIndexNews();
                case CommandsForPage.IndexNew:
                    return CommandsForIndexNew(param1, param2);
                case CommandsForPage.NewNewsPost:
                    return CommandsForNewNewsPost();
                case CommandsForPage.AttendanceIndex:
                    return CommandsForAttendanceIndex(param1);
                case CommandsForPage.OvertimeDisposal:
                    return CommandsForOvertimeDisposal();
                case CommandsForPage.OvertimeDisposalSingleSelect:
                    return CommandsForOvertimeDisposalSingleSelect(param1);
                case CommandsForPage.TeamManagement:
                    return CommandsForTeamManagement();
                case CommandsForPage.PersonCreate:
                    return CommandsForPersonCreate();
                case CommandsForPage.PersonEdit:
                    return CommandsForPersonEdit();
                case CommandsForPage.OnlySubmitSave:
                    return CommandsForOnlySubmitSave();
                case CommandsForPage.Signatures:
                    return CommandsForSignatures();
                case CommandsForPage.ApproveOrReject:
                    return CommandsForApproveOrReject();
                case CommandsForPage.OnlySubmitSend:
                    return CommandsForOnlySubmitSend();
                case CommandsForPage.TicketTemplates:
                    return CommandsForTicketTemplates();
                case CommandsForPage.Attachment:
                    return CommandsForAttachment();
                case CommandsForPage.SectionCatalog:
                    return CommandsForSectionCatalog();
                case CommandsForPage.Diary:
                    return CommandsForDiary(param1, param2);
                case CommandsForPage.ManageKnowledgeSingleSelect:
                    return CommandsForManageKnowledgeSingleSelect(param1, param2);
                case CommandsForPage.ManageNewsSingleSelect:
                    return CommandsForManageNewsSingleSelect(param1, param2);
                case CommandsForPage.TicketTemplatesSingleSelect:
                    return CommandsForTicketTemplatesSingleSelect(param1, param2);
                case CommandsForPage.SignatureSelect:
                    return CommandsForSignatureSelect(param1);
                case CommandsForPage.PersonAbsence:
                    return CommandsForPersonAbsence(param1);
                case CommandsForPage.TeamManagementSelect:
                    return CommandsForTeamManagementSelect(param1, param2);
                case CommandsForPage.CustomForms:
                    return CommandsForCustomForms(param1);
                case CommandsForPage.UsersIndex:
                    return CommandsForUsersIndex();
                case CommandsForPage.UserSingleSelect:
                    return CommandsForUserSingleSelect(param1, param2);
                case CommandsForPage.UserMultiSelect:
                    return CommandsForUserMultiSelect(param1, param2);
                case CommandsForPage.UserIndex:
                    return CommandsForUserIndex(param1, param2);
                case CommandsForPage.SectionRightsIndex:
                    return CommandsForSectionRightsIndex();
                case CommandsForPage.SectionRightsSingleSelect:
                    return CommandsForSectionRightsSingleSelect(param1);
                case CommandsForPage.SectionRightsMultiSelect:
                    return CommandsForSectionRightsMultiSelect();
                case CommandsForPage.SectionIndex:
                    return CommandsForSectionIndex(param1);
                case CommandsForPage.SectionSingleSelect:
                    return CommandsForSectionSingleSelect(param1);
                case CommandsForPage.SectionMultiSelect:
                    return CommandsForSectionMultiSelect(param1);
                case CommandsForPage.SectionDetail:
                    return CommandsForSectionDetail(param1);
                case CommandsForPage.GroupsIndex:
                    return CommandsForGroupsIndex(param1, param2);
                case CommandsForPage.GroupIndex:
                    return CommandsForGroupIndex(param1, param2);
                case CommandsForPage.MembersIndex:
                    return CommandsForMembersIndex(param1);
                case CommandsForPage.MembersSelect:
                    return CommandsForMembersSelect(param1);
                case CommandsForPage.MembershipIndex:
                    return CommandsForMembershipIndex(param1);
                case CommandsForPage.MembershipSelect:
                    return CommandsForMembershipSelect(param1, param2);
                case CommandsForPage.UserOrRoleRightsIndex:
                    return CommandsForUserOrRoleRightsIndex();
                case CommandsForPage.UserOrRoleRightsSingleSelect:
                    return CommandsForUserOrRoleRightsSingleSelect(param1, param2);
                case CommandsForPage.UserOrRoleRightsMultiSelect:
                    return CommandsForUserOrRoleRightsMultiSelect(param1);
                case CommandsForPage.OrganizationsIndex:
                    return CommandsForOrganizationsIndex(param1, param2);
                case CommandsForPage.OrganizationIndex:
                    return CommandsForOrganizationIndex(param1, param2);
                case CommandsForPage.OpeningHoursIndex:
                    return CommandsForOpeningHoursIndex(param1, param2);
                case CommandsForPage.WeekOpeningHours:
                    return CommandsForWeekOpeningHours(param1);
                case CommandsForPage.OpeningHoursExceptions:
                    return CommandsForOpeningHoursExceptions(param1);
                case CommandsForPage.ProcessesIndex:
                    return CommandsForProcessesIndex(param1, param2);
                case CommandsForPage.TicketColumnsIndex:
                    // This builder and WorkflowIndex below lack the CommandsFor prefix but follow
                    // the same pattern as the others.
                    return TicketColumnsIndex(param1, param2);
                case CommandsForPage.IntegratedAuthentication:
                    return CommandsForIntegratedAuthentication(param1);
                case CommandsForPage.ReceivedMessageRulesIndex:
                    return CommandsForReceivedMessageRulesIndex();
                case CommandsForPage.ReceivedMessageRuleSingleSelect:
                    return CommandsForReceivedMessageRuleSingleSelect(param1, param2);
                // The enum member itself carries the CommandsFor prefix; it still maps to the
                // received-message-rule detail builder like any other case.
                case CommandsForPage.CommandsForReceivedMessageRuleDetail:
                    return CommandsForReceivedMessageRuleDetail(param1);
                case CommandsForPage.ReceivedMessageRulesMultiSelect:
                    return CommandsForReceivedMessageRulesMultiSelect();
                case CommandsForPage.SlasIndex:
                    return CommandsForSlasIndex();
                case CommandsForPage.SlaSingleSelect:
                    return CommandsForSlaSingleSelect(param1, param2);
                case CommandsForPage.SlasMultiSelect:
                    return CommandsForSlasMultiSelect(param1, param2);
                case CommandsForPage.SlaAlertRulesIndex:
                    return CommandsForSlaAlertRulesIndex();
                case CommandsForPage.SlaIndex:
                    return CommandsForSlaIndex(param1, param2);
                case CommandsForPage.SlaAlertRulesSingleSelect:
                    return CommandsForSlaAlertRulesSingleSelect(param1);
                case CommandsForPage.SlaAlertRulesMultiSelect:
                    return CommandsForSlaAlertRulesMultiSelect(param1);
                case CommandsForPage.LicenseIndex:
                    return CommandsForLicenseIndex();
                case CommandsForPage.SlasRightsIndex:
                    return CommandsForSlasRightsIndex();
                case CommandsForPage.SlasRightsSingleSelect:
                    return CommandsForSlasRightsSingleSelect(param1, param2);
                case CommandsForPage.SlasRightsMultiSelect:
                    return CommandsForSlasRightsMultiSelect(param1, param2);
                case CommandsForPage.SectionSlasRightsIndex:
                    return CommandsForSectionSlasRightsIndex(param1);
                case CommandsForPage.SectionSlasRightsSingleSelect:
                    return CommandsForSectionSlasRightsSingleSelect(param1, param2);
                case CommandsForPage.SectionSlasRightsMultiSelect:
                    return CommandsForSectionSlasRightsMultiSelect(param1, param2);
                case CommandsForPage.LanguagesAndTimeZone:
                    return CommandsForLanguagesAndTimeZone();
                case CommandsForPage.WorkflowIndex:
                    return WorkflowIndex(param1);
                case CommandsForPage.SettingsSDGeneral:
                    return CommandsForSettingsSDGeneral();
                case CommandsForPage.ApprovalSchemesIndex:
                    return CommandsForApprovalSchemesIndex(param1, param2);
                case CommandsForPage.ApprovalItems:
                    return CommandsForApprovalItems(param1);
                case CommandsForPage.ApprovalSchemeDetail:
                    return CommandsForApprovalSchemeDetail(param1, param2);
                case CommandsForPage.CustomItemsIndex:
                    return CommandsForCustomItemsIndex(param1, param2);
                case CommandsForPage.CustomItemIndex:
                    return CommandsForCustomItemIndex(param1, param2);
                case CommandsForPage.CustomItemColumnValues:
                    return CommandsForCustomItemColumnValues(param1);
                case CommandsForPage.ActDetail:
                    return CommandsForActDetail(param1, param2);
                case CommandsForPage.SWProfilesIndex:
                    return CommandsForSWProfilesIndex(param1);
                case CommandsForPage.SWProfileIndex:
                    return CommandsForSWProfileIndex(param1);
                case CommandsForPage.ProductsIndex:
                    return CommandsForProductsIndex(param1, param2);
                case CommandsForPage.ProductsMultiselect:
                    return CommandsForProductsMultiselect();
                case CommandsForPage.ServersIndex:
                    return CommandsForServersIndex(param1, param2);
                case CommandsForPage.NetScanIndex:
                    return CommandsForNetScanIndex(param1);
                case CommandsForPage.TicketsIndexObjectsTab:
                    return CommandsForTicketIndexObjects(param1, param2);
                case CommandsForPage.NodeSecurity:
                    return CommandsForNodeSecurity(param1);
                case CommandsForPage.AssetCheckSettingsIndex:
                    return CommandsForAssetCheckSettingsIndex();
                case CommandsForPage.AssetCheckView:
                    return CommandsForAssetCheckView();
                case CommandsForPage.DetectProfilesIndex:
                    return CommandsForDetectProfilesIndex(param1);
                case CommandsForPage.DetectProfileIndex:
                    return CommandsForDetectProfileIndex(param1);
                case CommandsForPage.WorkLoads:
                    return CommandsForWorkLoads(param1);
                case CommandsForPage.PeriodicAlertsIndex:
                    return CommandsForPeriodicAlertsIndex(param1, param2);
                case CommandsForPage.NewAct:
                    return CommandsForNewAct(param1);
                case CommandsForPage.PrintReportTemplatesIndex:
                    return CommandsForPrintReportTemplatesIndex(param1);
                case CommandsForPage.NewFormEditorIndex:
                    return CommandsForNewFormEditorIndex(param1, param2);
                case CommandsForPage.ImportSections:
                    return CommandsForImportSections();
                case CommandsForPage.TicketTemplatesMultiSelect:
                    return CommandsForTicketTemplatesMultiSelect(param1);
                case CommandsForPage.SoftwareLicenseSecurityIndex:
                    return CommandsForSoftwareLicenseSecurityIndex(param1);
                case CommandsForPage.ObjectDetailProperties:
                    return CommandsForObjectDetailProperties(param1, param2);
                case CommandsForPage.ObjectDetailRelatedTickets:
                    return CommandsForObjectDetailRelatedTickets(param1);
                case CommandsForPage.ObjectDetailDiary:
                    return CommandsForObjectDetailDiary(param1);
                case CommandsForPage.LinkDiagramIndex:
                    return CommandsForLinkDiagramIndex();
                case CommandsForPage.LinkDiagramObjectSelected:
                    return CommandsForLinkDiagramObjectSelected(param1);
                case CommandsForPage.LinkDiagramEdgeSelected:
                    return CommandsForLinkDiagramEdgeSelected(param1);
                case CommandsForPage.ObjectsTreeIndex:
                    return CommandsForObjectsTreeIndex(param1);
                case CommandsForPage.ObjectsTableIndex:
                    return CommandsForObjectsTableIndex(param1);
                case CommandsForPage.ObjectPrintPreview:
                    return CommandsForObjectPrintPreview(param1);
                case CommandsForPage.ApplicationsIndex:
                    return CommandsForApplicationsIndex(param1);
                case CommandsForPage.ApplicationIndex:
                    return CommandsForApplicationIndex(param1);
                case CommandsForPage.ScriptsIndex:
                    return CommandsForScriptsIndex(param1);
                case CommandsForPage.ScriptEdit:
                    return CommandsForScriptEdit();
                case CommandsForPage.CodeEditor:
                    return CommandsForCodeEditor(param1);
                case CommandsForPage.SccmConnectionsIndex:
                    return CommandsForSccmConnectionsIndex(param1);
                case CommandsForPage.DocumentFoldersIndex:
                    return CommandsForDocumentFoldersIndex(param1, param2);
                case CommandsForPage.DocumentFolderRightsIndex:
                    return CommandsForDocumentFolderRightsIndex(param1, param2);
                case CommandsForPage.TicketsIndexApprovalsTab:
                    return CommandsForTicketIndexApprovals(param1, param2);
                case CommandsForPage.LinkTypesIndex:
                    return CommandsForLinkTypesIndex(param1, param2);
                case CommandsForPage.AmIconsIndex:
                    return CommandsForAMIconsIndex(param1);
                case CommandsForPage.MyAssetIndex:
                    return CommandsForMyAssetIndex();
                case CommandsForPage.MyAssetDisplay:
                    return CommandsForMyAssetDisplay(param1);
                case CommandsForPage.RelatedTicketRulesIndex:
                    return CommandsForRelatedTicketRulesIndex(param1);
                case CommandsForPage.ObjectDetailChildOjects:
                    return CommandsForObjectDetailChildOjects(param1);
                case CommandsForPage.PropertyDefinitionsIndex:
                    return CommandsForPropertyDefinitions(param1);
                case CommandsForPage.PropertySecurity:
                    return CommandsForPropertySecurity(param1);
                case CommandsForPage.DocumentsIndex:
                    return CommandsForDocumentsIndex(param1);
                case CommandsForPage.DocumentsDetailAttachments:
                    return CommandsForDocumentsDetailAttachments(param1);
                case CommandsForPage.DocumentsDetailObjects:
                    return CommandsForDocumentsDetailObjects(param1);
                case CommandsForPage.DocumentsDetailLicenses:
                    return CommandsForDocumentsDetailLicenses(param1);
                case CommandsForPage.ObjectDetailAttachments:
                    return CommandsForObjectDetailAttachments(param1);
                case CommandsForPage.DataQueriesIndex:
                    return CommandsForDataQueriesIndex(param1);
                case CommandsForPage.DataQueryPermissions:
                    return CommandsForDataQueryPermmissions(param1);
                case CommandsForPage.DataQueryResult:
                    return CommandsForDataQueryResult(param1, param2);
                case CommandsForPage.ObjectDetailCustom:
                    return CommandsForObjectDetailCustom(param1, param2);
                case CommandsForPage.WebhooksIndex:
                    return CommandsForWebhooksIndex(param1);
                case CommandsForPage.AdvancedIndex:
                    return CommandsForAdvancedIndex(param1);
                case CommandsForPage.SoftwareLicensesIndex:
                    return CommandsForSoftwareLicensesIndex(param1);
                case CommandsForPage.SoftwareLicenseDetail:
                    return CommandsForSoftwareLicenseDetail(param1);
                case CommandsForPage.SoftwareLicensesDetailProducts:
                    return CommandsForSoftwareLicenseDetailProducts(param1);
                case CommandsForPage.SoftwareLicensesDetailAttachments:
                    return CommandsForSoftwareLicenseDetailAttachments(param1);
                case CommandsForPage.SoftwareLicensesRelatedLicenses:
                    return CommandsForSoftwareLicenseDetailRelatedLicenses(param1);
                case CommandsForPage.ObjectDetailSoftware:
                    return CommandsForObjectDetailSoftware(param1);
                case CommandsForPage.ProductDetailObjects:
                    return CommandsForProductDetailObjects(param1);
                case CommandsForPage.ProductDetailComponents:
                    return CommandsForProductDetailComponents(param1);
                case CommandsForPage.SoftwareLicensesDetailAssignment:
                    return CommandsForSoftwareLicenseDetailAssignment(param1);
                case CommandsForPage.SoftwareIndex:
                    return CommandsForSoftwareIndex(param1);
                case CommandsForPage.ProductDetail:
                    return CommandsForProductDetail(param1);
                default:
                    // Unknown or unhandled page kinds return a wrapper with five empty sections,
                    // so callers can always render the result.
                    return Reset();
            }
        }

        /// <summary>
        /// Builds a single group rather than a whole layout. Only CustomFormBaseCommands is
        /// handled. It yields the custom-form base group when param1 converts to a positive int,
        /// and an empty group for zero, a negative value or any other command type.
        /// </summary>
        public static CommandGroup SetCommand(CommandGroupPredefined commandType, object param1 = null, object param2 = null)
        {
            switch (commandType)
            {
                case CommandGroupPredefined.CustomFormBaseCommands:
                    // The id check keeps the custom-form group from being built for a missing or
                    // non-positive id; both such cases get the same empty group as an unhandled
                    // type.
                    if (Command.GetIntFromObject(param1) > 0)
                        return CommandGroup.CustomFormBaseGroup(param1, param2);
                    else
                        return EmptyButtonGroup();
            }

            // Reached for every predefined type other than CustomFormBaseCommands, since the
            // switch has no other cases and no default.
            return EmptyButtonGroup();
        }

        /// <summary>
        /// Returns a group with only the defaults CommandGroup sets in its constructor, used where
        /// a caller needs a group object but no commands.
        /// </summary>
        public static CommandGroup EmptyButtonGroup()
        {
            CommandGroup group = new CommandGroup();
            return group;
        }

        /// <summary>
        /// Used by the switch default; a fresh wrapper is returned each time so callers may add to
        /// it without affecting other pages.
        /// </summary>
        private static CommandsWrapper Reset()
        {
            return new CommandsWrapper();
        }

        /// <summary>
        /// Ticket list page. It always shows the new-ticket group and the display-mode toggle, and
        /// the toggle receives tableName unchanged.
        /// </summary>
        private static CommandsWrapper CommandsForTicketsIndex(object tableName)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ToggleTicketsDisplayMode, tableName)
                    }
                }
            };
        }

        /// <summary>
        /// Single ticket page. openInPopup is converted to bool with Command.GetBoolFromObject
        /// before it reaches the TicketIndex group, while param goes through untouched.
        /// </summary>
        private static CommandsWrapper CommandsForTicketIndex(object param, object openInPopup)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, param, Command.GetBoolFromObject(openInPopup))
                    }
                }
            };
        }

        /// <summary>
        /// Ticket list with an open detail. It shows New Ticket first, then the full ticket group
        /// for the ticket whose id is in param.
        /// </summary>
        private static CommandsWrapper CommandsForTicketsIndexWithDetail(object param)
        {
            CommandsWrapper wrapper = new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket)
                    }
                }
            };

            // int.Parse on the text form of param means param must be non-null and hold plain
            // integer text or a boxed int. "42" gives 42; text such as "abc" throws
            // FormatException.
            int ticketId = int.Parse(param.ToString());
            // The detail model is loaded here, so building this layout costs a ticket lookup. The
            // trailing true is passed as the group's second argument, the same slot
            // CommandsForTicketIndex uses for the popup flag.
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, TicketDetailsModel.Get(ticketId), true));

            return wrapper;
        }

        /// <summary>
        /// Relations tab of a ticket. param1 is the ticket id and param2 a TicketIndexHelper or its
        /// JSON. The result has AddRelation first, selection-dependent relation groups next, and a
        /// second-section group for either the selection or the page ticket.
        /// </summary>
        private static CommandsWrapper CommandsForTicketIndexRelations(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            // AddRelation is added before anything else, so it stays first in the general section
            // whatever is selected.
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRelation));

            // int.Parse requires param1 to be non-null integer text or a boxed int.
            int ticketId = int.Parse(param1.ToString());

            // The helper may arrive as an object or as serialized JSON; the as-cast tries the
            // object first and only a failed cast triggers deserialization. param2 must then be
            // non-null, since ToString is called on it.
            TicketIndexHelper helper = param2 as TicketIndexHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<TicketIndexHelper>(param2.ToString());
            }

            // Exactly one selected relation: editing is offered, and a short ticket group for that
            // relation is flagged for the context menu so ContextMenuGroups will pick it up.
            if (helper.SelectedCount == 1)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditRelation));

                // The shared helper is switched to relation mode right before the group is built
                // from it. The same helper instance is reused for the second section, so this flag
                // must be cleared again before that later call.
                helper.IsRelationTicket = true;
                var commandGroup = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndexShort, helper, helper.IsInDetail);
                commandGroup.ShowInContextMenu = true;
                commands.GeneralSection.Groups.Add(commandGroup);
            }

            // Exactly two selected relations get the multi-ticket short group. Any other count
            // above one, for example three, gets neither this nor the single-selection groups.
            if (helper.SelectedCount == 2)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketsIndexShort, helper.IsInDetail, false));
            }

            // Resets the shared helper to describe the page's own ticket. It turns relation mode
            // off and replaces TicketId with the parsed page ticket id before the second-section
            // group is built.
            helper.IsRelationTicket = false;
            helper.TicketId = ticketId;
            // With any selection, the second section uses the lightweight short group built from
            // the helper. With no selection, it loads the full ticket details from the database
            // instead.
            if (helper.SelectedCount > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndexShort, helper, helper.IsInDetail));
            }
            else
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, TicketDetailsModel.Get(ticketId), helper.IsInDetail));
            }

            return commands;
        }

        /// <summary>
        /// New-ticket form. showRequesterTickets is read twice, once as an int and once as a bool.
        /// A positive int adds the template chooser, and a true bool adds the requester's tickets
        /// to the second section.
        /// </summary>
        private static CommandsWrapper CommandsForNewTicket(object showRequesterTickets)
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk));
            // Two separate tests on the same argument mean the template group and the
            // requester-tickets group can each appear without the other, depending on how Command
            // converts the value.
            if (Command.GetIntFromObject(showRequesterTickets) > 0)
            {
                wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.UseTemplate));
            }
            if (Command.GetBoolFromObject(showRequesterTickets))
            {
                wrapper.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RequesterTickets, showRequesterTickets));
            }
            return wrapper;
        }

        /// <summary>
        /// New ticket linked to another. param1 is a requester id and param2 an id for the role
        /// check. Submit and Copy Values are always shown; the template chooser and requester
        /// tickets are conditional.
        /// </summary>
        private static CommandsWrapper CommandsForNewLinkedTicket(object param1, object param2)
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            int ticketId = Command.GetIntFromObject(param2);
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk));
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CopyValues));
            // When the id is 0 the role lookup is skipped entirely and the template chooser is not
            // offered.
            if (ticketId != 0)
            {
                // The id from param2 is passed as the SectionId argument. The three section roles
                // are OR-ed into one flags value, and holding any of them at that id enables the
                // template chooser.
                if (PersonPrincipal.CurrentPerson.HaveTicketRole(SectionId: ticketId, roles: tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager))
                {
                    wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.UseTemplate));
                }
            }
            int requesterId = Command.GetIntFromObject(param1);
            // A zero requester id leaves the second section empty, so no requester-ticket list
            // appears.
            if (requesterId != 0)
            {
                wrapper.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RequesterTickets, requesterId));
            }
            return wrapper;
        }

        /// <summary>
        /// Form page with a single predefined OK/Cancel group.
        /// </summary>
        private static CommandsWrapper CommandsForSubmitOkAndCancel()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOkAndCancel)
                    }
                }
            };
        }

        /// <summary>
        /// Form page with only the OK submit group.
        /// </summary>
        private static CommandsWrapper CommandsForOnlySubmit()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk)
                    }
                }
            };
        }

        /// <summary>
        /// Person creation form with only the create submit group.
        /// </summary>
        private static CommandsWrapper CommandsForPersonCreate()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitCreate)
                    }
                }
            };
        }

        /// <summary>
        /// Person edit form with only the edit submit group.
        /// </summary>
        private static CommandsWrapper CommandsForPersonEdit()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitEdit)
                    }
                }
            };
        }

        /// <summary>
        /// Form page with only the save submit group.
        /// </summary>
        private static CommandsWrapper CommandsForOnlySubmitSave()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSave)
                    }
                }
            };
        }

        /// <summary>
        /// Form with OK plus attachments, in that order inside the general section.
        /// </summary>
        private static CommandsWrapper CommandsForSubmitOkAndAttachment()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment)
                    }
                }
            };
        }

        /// <summary>
        /// Act (ticket entry) edit page. param must be an ActEditModel, because the as-cast gives
        /// null for any other type and model.Act is then dereferenced. The edit group is always
        /// shown; the attachment group depends on the current person's roles and on the act.
        /// </summary>
        private static CommandsWrapper CommandsForActEdit(object param)
        {
            CommandsWrapper wrapper = new CommandsWrapper();

            ActEditModel model = param as ActEditModel;

            // True only when the act's author id equals the current person's id; the attachment
            // group below requires this.
            bool assignedToMyself = PersonPrincipal.CurrentPersonId == model.Act.liActFromPersonId;
            // Solver tier: any section solver/operator/manager role, or ticket solver, or ticket
            // approval authority on this ticket.
            bool isSolver = PersonPrincipal.CurrentPerson.HaveTicketRole(new int?(model.TicketId), null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver | tPerson.TicketRoles.TicketApprovalAuthority);
            // Reader tier is only evaluated when the person is not in the solver tier, so a person
            // never counts in both; the tiers are checked in priority order.
            bool isRequesterOrReader = !isSolver && PersonPrincipal.CurrentPerson.HaveTicketRole(new int?(model.TicketId), null, tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.TicketFollower, true);
            // Requester tier is only evaluated when neither earlier tier matched; being in this
            // tier is what blocks the attachment group below.
            bool isRequesterOrRequesterManager = !isRequesterOrReader && !isSolver && PersonPrincipal.CurrentPerson.HaveTicketRole(new int?(model.TicketId), null, tPerson.TicketRoles.TicketRequesterOrRequesterManager | tPerson.TicketRoles.TicketRequestParticipant, true);
            bool isActEditable = model.Act.IsEditable();

            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ActEdit, param));
            // Attachments are offered when all four conditions hold. For example, IsHtml true with
            // liActKindId 1 fails the first clause, so no attachment group is added. IsHtml false
            // with an act of the current person that is editable, for a person outside the
            // requester tier, gets the group.
            if ((!model.IsHtml || model.Act.liActKindId != 1) && assignedToMyself && isActEditable && !isRequesterOrRequesterManager)
            {
                wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment));
            }

            return wrapper;
        }

        /// <summary>
        /// Knowledge management page with only the New Knowledge group.
        /// </summary>
        private static CommandsWrapper CommandsForManageKnowledge()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewKnowledge)
                    }
                }
            };
        }

        /// <summary>
        /// New knowledge article form. Submit and Attachment are always present; AddToServices
        /// needs broader rights.
        /// </summary>
        private static CommandsWrapper CommandsForNewKnowledge()
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            // Any role in any section, or being an exceptional solver in any section, counts as
            // manager-or-solver here; the second check runs only when the first is false.
            bool isManagerOrSolver = PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole() || PersonPrincipal.CurrentPerson.IsAnySectionExceptionalSolver();

            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk));
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment));

            if (isManagerOrSolver)
            {
                wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddToServices));
            }
            return wrapper;
        }

        /// <summary>
        /// News post form with OK and attachments.
        /// </summary>
        private static CommandsWrapper CommandsForNewNewsPost()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment)
                    }
                }
            };
        }

        /// <summary>
        /// Knowledge article view. The edit/delete group receives the article id from param
        /// unchanged and an empty second argument.
        /// </summary>
        private static CommandsWrapper CommandsForIndexKnowledge(object param)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDelete, param, "")
                    }
                }
            };
        }

        /// <summary>
        /// Knowledge base index. param is a selected article id and param2 the advanced-search
        /// argument. Advanced search is always available; creating, managing and editing require
        /// canManage.
        /// </summary>
        private static CommandsWrapper CommandsForKnowledgeBaseIndex(object param, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            // A KnowledgeBaseModel is constructed only to read canManage, so building this layout
            // performs whatever work that constructor does.
            KnowledgeBaseModel knowledgeBaseModel = new KnowledgeBaseModel("");

            // Advanced search goes into the second section before any manage groups, so it stays
            // first there for every user.
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AdvancedSearch, param2));

            if (knowledgeBaseModel.canManage)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewKnowledge));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Manage, "Knowledge"));
            }

            // Edit/delete for the selected article needs both a non-zero id and manage rights. A
            // manager with nothing selected (id 0) gets no group in the others section.
            if (Command.GetIntFromObject(param) != 0 && knowledgeBaseModel.canManage)
            {
                // The id is passed already converted to int, with "_blank" as the second argument;
                // CommandsForIndexKnowledge passes the raw param instead.
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDelete, Command.GetIntFromObject(param), "_blank"));
            }

            return commands;
        }

        /// <summary>
        /// News index with New Post and Manage("News"); no permission check is made here.
        /// </summary>
        private static CommandsWrapper CommandsForIndexNews()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewNewsPost),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Manage, "News")
                    }
                }
            };
        }

        /// <summary>
        /// Signatures page with only Add Signature.
        /// </summary>
        private static CommandsWrapper CommandsForSignatures()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSignature)
                    }
                }
            };
        }

        /// <summary>
        /// Approval page with only the approve/reject group.
        /// </summary>
        private static CommandsWrapper CommandsForApproveOrReject()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApproveOrReject)
                    }
                }
            };
        }

        /// <summary>
        /// Form with only the send submit group.
        /// </summary>
        private static CommandsWrapper CommandsForOnlySubmitSend()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSend)
                    }
                }
            };
        }

        /// <summary>
        /// Page with only the attachment group.
        /// </summary>
        private static CommandsWrapper CommandsForAttachment()
        {
            return new CommandsWrapper
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment)
                    }
                }
            };
        }

        /// <summary>
        /// Single news item view; both parameters are passed through unchanged to the
        /// edit/send/hide group.
        /// </summary>
        private static CommandsWrapper CommandsForIndexNew(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndSendAndHide, param1, param2)
                    }
                }
            };
        }

        /// <summary>
        /// News management page with only New Post.
        /// </summary>
        private static CommandsWrapper CommandsForManageNews()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewNewsPost)
                    }
                }
            };
        }

        /// <summary>
        /// Attendance page. Both groups receive the same param, and their order in the general
        /// section is fixed: work/time-off first, disposed overtimes second.
        /// </summary>
        private static CommandsWrapper CommandsForAttendanceIndex(object param)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AttendanceInsertWorkAndTimeOff, param),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AttendanceDisposedOvertimes, param)
                    }
                }
            };
        }

        /// <summary>
        /// Overtime disposal list with only Add Overtime.
        /// </summary>
        private static CommandsWrapper CommandsForOvertimeDisposal()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOvertime)
                    }
                }
            };
        }

        /// <summary>
        /// Overtime disposal with one selected row. A non-zero id adds edit/remove in the second
        /// section; the id itself is not passed to that group.
        /// </summary>
        private static CommandsWrapper CommandsForOvertimeDisposalSingleSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOvertime));

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOrRemoveOvertime));
            }
            return commands;
        }

        /// <summary>
        /// Team management list. Add Person is hidden when the hidden-settings property is set,
        /// leaving an empty layout.
        /// </summary>
        private static CommandsWrapper CommandsForTeamManagement()
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            if (!DbProperty.SaaS_HideSettings)
            {
                wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddPerson));
            }

            return wrapper;
        }

        /// <summary>
        /// Form with Send and Attachment, in that order.
        /// </summary>
        private static CommandsWrapper CommandsForSubmitSendAndAttachment()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSend),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment)
                    }
                }
            };
        }

        /// <summary>
        /// Ticket list in multi-select mode: New Ticket plus the multi-ticket group, with no
        /// arguments to either.
        /// </summary>
        private static CommandsWrapper CommandsForTicketsMultiSelect()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketsIndex)
                    }
                }
            };
        }

        /// <summary>
        /// Ticket templates list with only New Template.
        /// </summary>
        private static CommandsWrapper CommandsForTicketTemplates()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicketTemplate)
                    }
                }
            };
        }

        /// <summary>
        /// Section catalog. The predefined UseTemplate group, built with the "newTicketTemplate"
        /// argument, is added to the Commands of a fresh group rather than straight to the section.
        /// </summary>
        private static CommandsWrapper CommandsForSectionCatalog()
        {
            CommandsWrapper wrapper = new CommandsWrapper();

            CommandGroup group = new CommandGroup();
            group.Commands.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.UseTemplate, "newTicketTemplate"));
            wrapper.GeneralSection.Groups.Add(group);

            return wrapper;
        }

        /// <summary>
        /// Diary page. New Ticket is always first; a ticket-act group and an act-diary group are
        /// added when their inputs are present.
        /// </summary>
        private static CommandsWrapper CommandsForDiary(object param1, object diaryParams)
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket));

            int ticketId = Command.GetIntFromObject(param1);
            // A zero id skips the ticket lookup, so nothing is added to the others section.
            if (ticketId != 0)
            {
                wrapper.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketActIndex, TicketDetailsModel.Get(ticketId), true));
            }

            // Only a null diaryParams suppresses the diary group; any non-null value, including an
            // empty string, adds it after New Ticket.
            if (diaryParams != null)
            {
                wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ActDiary, diaryParams));
            }
            return wrapper;
        }

        /// <summary>
        /// Knowledge management with one row selected. A non-zero id adds the show/edit/remove
        /// group, which receives both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForManageKnowledgeSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewKnowledge));
            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowAndEditAndRemoveKnowledge, param1, param2));
            }

            return commands;
        }

        /// <summary>
        /// News management with one row selected. Unlike the knowledge variant, the show/edit/send
        /// group is added whatever param1 holds.
        /// </summary>
        private static CommandsWrapper CommandsForManageNewsSingleSelect(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewNewsPost)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowAndEditAndSend, param1, param2)
                    }
                }
            };
        }

        /// <summary>
        /// Ticket templates with one row selected. A non-zero id adds the edit/schedule/remove
        /// group with both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForTicketTemplatesSingleSelect(object param1, object param2)
        {
            CommandsWrapper wrapper = new CommandsWrapper();
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicketTemplate));
            if (Command.GetIntFromObject(param1) != 0)
                wrapper.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndScheduleAndRemoveTicketTemplate, param1, param2));

            return wrapper;
        }

        /// <summary>
        /// Ticket templates in multi-select mode. The remove/restore group is always added and
        /// receives param1 as-is.
        /// </summary>
        private static CommandsWrapper CommandsForTicketTemplatesMultiSelect(object param1)
        {
            return new CommandsWrapper()
            {
                GeneralSection = { Groups = {
                   CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicketTemplate)
                } },
                SecondSection = { Groups = {
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveAndRestoreTicketTemplate, param1)
                } }
            };
        }

        /// <summary>
        /// Signatures with one row selected. A non-zero id adds edit/remove with that id.
        /// </summary>
        private static CommandsWrapper CommandsForSignatureSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSignature));

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndRemoveSignature, param1));
            }

            return commands;
        }

        /// <summary>
        /// Person absence form. Save is always first; a non-zero person id adds the out-of-office
        /// group for that person.
        /// </summary>
        private static CommandsWrapper CommandsForPersonAbsence(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSave)
                    }
                }
            };

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SetOutOfOfficeForPerson, param1));
            }
            return commands;
        }

        /// <summary>
        /// Custom form page. Submit and Attachment are always shown; a non-zero param adds that
        /// requester's ticket list.
        /// </summary>
        private static CommandsWrapper CommandsForCustomForms(object param)
        {
            CommandsWrapper wrapper = new CommandsWrapper();

            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk));
            wrapper.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment));

            if (Command.GetIntFromObject(param) != 0)
            {
                wrapper.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RequesterTickets, param));
            }

            return wrapper;
        }

        /// <summary>
        /// Users list. Exactly one of two add groups is shown, chosen by the hidden-settings
        /// property: the application-account variant when it is set, the normal Add User otherwise.
        /// </summary>
        private static CommandsWrapper CommandsForUsersIndex()
        {
            CommandsWrapper commands = new CommandsWrapper();

            if (DbProperty.SaaS_HideSettings)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddNewApplicationAccount));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUser));
            }

            return commands;
        }

        /// <summary>
        /// Users list with one selection. The add group follows the same hidden-settings choice as
        /// CommandsForUsersIndex, and a non-zero id adds the selected-user group with both
        /// parameters.
        /// </summary>
        private static CommandsWrapper CommandsForUserSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (DbProperty.SaaS_HideSettings)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddNewApplicationAccount));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUser));
            }
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedUser, param1, param2));
            return commands;
        }

        /// <summary>
        /// Users list in multi-select mode. The multi-selection group is added unconditionally,
        /// unlike the single-select variant.
        /// </summary>
        private static CommandsWrapper CommandsForUserMultiSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (DbProperty.SaaS_HideSettings)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddNewApplicationAccount));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUser));
            }
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedUser, param1, param2));
            return commands;
        }

        /// <summary>
        /// Single user page. There is no add group, only the selected-user group when the id is
        /// non-zero.
        /// </summary>
        private static CommandsWrapper CommandsForUserIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedUser, param1, param2));
            return commands;
        }

        /// <summary>
        /// Section rights list with only the add-right group.
        /// </summary>
        private static CommandsWrapper CommandsForSectionRightsIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionRight)
                    }
                }
            };
        }

        /// <summary>
        /// Section rights with one selection. A non-zero id adds the selected-right group.
        /// </summary>
        private static CommandsWrapper CommandsForSectionRightsSingleSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionRight));
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedSectionRight, param1));
            return commands;
        }

        /// <summary>
        /// Section rights in multi-select mode; both groups are always shown.
        /// </summary>
        private static CommandsWrapper CommandsForSectionRightsMultiSelect()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionRight)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedSectionRight)
                    }
                }
            };
        }

        /// <summary>
        /// Sections list. param1 must be JSON text for SectionsHelper: it is always deserialized
        /// from its string form, with no typed-object shortcut. Admins and settings managers also
        /// get Add Section with parent 0.
        /// </summary>
        private static CommandsWrapper CommandsForSectionIndex(object param1)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SectionsHelper helper = serializer.Deserialize<SectionsHelper>(param1.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSection, 0));

            // The tree/grid toggle and the hidden-section toggle receive the current states from
            // the helper so they can render the opposite action.
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowAsTreeOrGrid, helper.IsSectionGridVisible));
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ControlHiddenSection, helper.HideRemoved));

            // The copy group is built first and kept only when it produced commands, so an empty
            // copy group never reaches the toolbar.
            CommandGroup copySection = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CopySection, helper);
            if (copySection.Commands.Count > 0)
                commands.SecondSection.Groups.Add(copySection);
            // Download/upload is added after the copy group, so when both are present copy comes
            // first in the second section.
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DownloadAndUploadSection, helper));
            return commands;
        }

        /// <summary>
        /// Sections list with one selected section. It has the same JSON precondition as
        /// CommandsForSectionIndex, and Add Section uses the selected section id instead of 0.
        /// </summary>
        private static CommandsWrapper CommandsForSectionSingleSelect(object param1)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SectionsHelper helper = serializer.Deserialize<SectionsHelper>(param1.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSection, helper.SelectedSectionId));
            }

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowAsTreeOrGrid, helper.IsSectionGridVisible));
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ControlHiddenSection, helper.HideRemoved));
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedSection, helper));

            // The copy group is skipped when the helper marks the home page. Otherwise it is added
            // without the empty-group check that CommandsForSectionIndex makes.
            if (!helper.HomePage)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CopySection, helper));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DownloadAndUploadSection, helper));
            return commands;
        }

        /// <summary>
        /// Sections list in multi-select mode. The multi-selection group is added only for more
        /// than one selection and receives the raw JSON param1, not the parsed helper.
        /// </summary>
        private static CommandsWrapper CommandsForSectionMultiSelect(object param1)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SectionsHelper helper = serializer.Deserialize<SectionsHelper>(param1.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowAsTreeOrGrid, helper.IsSectionGridVisible));
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ControlHiddenSection, helper.HideRemoved));
            // Example: SelectedCount 1 or 0 leaves the second section empty; SelectedCount 2 adds
            // the group.
            if (helper.SelectedCount > 1)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedSection, param1));
            }
            return commands;
        }

        /// <summary>
        /// Section detail pane. helper is passed straight to the selected-section group with no
        /// deserialization here.
        /// </summary>
        private static CommandsWrapper CommandsForSectionDetail(object helper)
        {
            return new CommandsWrapper()
            {
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedSection, helper)
                    }
                }
            };
        }

        /// <summary>
        /// Groups list. param1 is a selected group id: a positive id adds the single-group
        /// commands, -1 adds the multi-selection commands, and 0 or other negatives add nothing
        /// beyond New Group.
        /// </summary>
        private static CommandsWrapper CommandsForGroupsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewGroup));
            int id = Command.GetIntFromObject(param1);
            // Example: 7 gives SelectedGroup(7, param2); -1 gives MultiSelectedGroup; -3 gives
            // neither.
            if (id > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedGroup, param1, param2));

            }
            else if (id == -1)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedGroup));
            }
            return commands;
        }

        /// <summary>
        /// Single group page with only the selected-group commands, built from both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForGroupIndex(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedGroup, param1, param2)
                    }
                }
            };
        }

        /// <summary>
        /// Members list. allowEdit is parsed with bool.Parse on its string form. A boxed true gives
        /// "True", which parses to true; a null argument throws, and any text other than true/false
        /// (case-insensitive) throws FormatException.
        /// </summary>
        private static CommandsWrapper CommandsForMembersIndex(object allowEdit)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (bool.Parse(allowEdit.ToString()))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddMember));
            }

            return commands;
        }

        /// <summary>
        /// Members list with a selection. The same bool.Parse rule applies, and when true both Add
        /// Member and Delete Member are shown.
        /// </summary>
        private static CommandsWrapper CommandsForMembersSelect(object allowEdit)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (bool.Parse(allowEdit.ToString()))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddMember));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteMember));
            }

            return commands;
        }

        /// <summary>
        /// Membership list with only the add-membership group for param1.
        /// </summary>
        private static CommandsWrapper CommandsForMembershipIndex(object param1)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddMembership, param1)
                    }
                }
            };

        }

        /// <summary>
        /// Membership list with a selection. Add Membership is always shown; Delete Member is
        /// hidden only when a non-admin targets a member that also belongs to another role.
        /// </summary>
        private static CommandsWrapper CommandsForMembershipSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddMembership, param1));

            int deleteId = Command.GetIntFromObject(param2);
            bool existMemberInRole = false;
            // A non-positive deleteId skips the lookup and leaves existMemberInRole false, so
            // Delete Member is still offered.
            if (deleteId > 0)
            {
                // Admins short-circuit the lookup and always keep Delete Member. For non-admins,
                // the role lookup decides using the fixed arguments null and 3.
                existMemberInRole = (!PersonPrincipal.CurrentPerson.IsAdmin() && Role.IsMemberOfAnotherRole(deleteId, null, 3));
            }

            if (!existMemberInRole)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteMember));
            }

            return commands;
        }

        /// <summary>
        /// User/role rights list with only the add group.
        /// </summary>
        private static CommandsWrapper CommandsForUserOrRoleRightsIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUserOrRoleRight)
                    }
                }
            };
        }

        /// <summary>
        /// User/role rights with one selection. The selected-right group appears only when param2
        /// is a string equal to "" and param1 converts to non-zero. A null or non-string param2
        /// fails the Equals test.
        /// </summary>
        private static CommandsWrapper CommandsForUserOrRoleRightsSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUserOrRoleRight));

            if ("".Equals(param2) && Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedUserOrRoleRight, param1));
            }
            return commands;
        }

        /// <summary>
        /// User/role rights in multi-select mode. The multi-selection group is hidden only when
        /// param1 converts to exactly 1: 0 or 2 shows it, 1 hides it.
        /// </summary>
        private static CommandsWrapper CommandsForUserOrRoleRightsMultiSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddUserOrRoleRight));

            if (Command.GetIntFromObject(param1) != 1)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedUserOrRoleRights));
            }

            return commands;
        }

        /// <summary>
        /// Organizations list. param1 drives two independent checks: -2 suppresses Add
        /// Organization, and 0 suppresses the edit/recover/remove group.
        /// </summary>
        private static CommandsWrapper CommandsForOrganizationsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            int OUId = Command.GetIntFromObject(param1);
            // Example: -2 gives only edit/recover/remove; 0 gives only Add; 5 gives both.
            if (OUId != -2)
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOrganization));
            if (OUId != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndRecoverOrRemove, param1, param2));
            return commands;
        }

        /// <summary>
        /// Single organization page. A non-zero id adds edit/recover/remove with both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForOrganizationIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndRecoverOrRemove, param1, param2));
            return commands;
        }

        /// <summary>
        /// Opening hours list. param1 controls the edit/remove group and param2 the add group, and
        /// both raw parameters are passed to edit/remove.
        /// </summary>
        private static CommandsWrapper CommandsForOpeningHoursIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            int deletedItemsSelected = Command.GetIntFromObject(param1);
            int selectedCount = Command.GetIntFromObject(param2);
            // Add is offered only for a selection count of 0 or 1; a count of 2 or more hides it.
            if (selectedCount == 1 || selectedCount == 0)
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOpeningHours));
            if (deletedItemsSelected != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndRemoveOpeningHours, param1, param2));
            return commands;
        }

        /// <summary>
        /// Team management with one person selected. It uses the same hidden-settings rule for Add
        /// Person as CommandsForTeamManagement.
        /// </summary>
        private static CommandsWrapper CommandsForTeamManagementSelect(object personId, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (!DbProperty.SaaS_HideSettings)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddPerson));
            }
            if (Command.GetIntFromObject(personId) != 0)
            {
                // The person is loaded so that its CanSetPassword result can be passed to the
                // group; this lookup happens only for a non-zero id.
                tPerson person = tPerson.Get(Command.GetIntFromObject(personId));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditSetPswrdAndRemovePerson, personId, person.CanSetPassword()));
            }
            return commands;
        }

        /// <summary>
        /// Week opening hours. Add is always shown. A positive id adds Edit and any non-zero id
        /// adds Delete, so a negative id gives Delete only: -1 gives Delete, 4 gives Edit and
        /// Delete.
        /// </summary>
        private static CommandsWrapper CommandsForWeekOpeningHours(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddWeekOpeningHours)
                    }
                }
            };

            if (Command.GetIntFromObject(param1) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditWeekOpeningHours));

            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteWeekOpeningHours));
            return commands;
        }

        /// <summary>
        /// Opening hours exceptions. It uses the same positive/non-zero rule as the week variant,
        /// with Edit for positive ids and Delete for any non-zero id.
        /// </summary>
        private static CommandsWrapper CommandsForOpeningHoursExceptions(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOpeningHoursException)
                    }
                }
            };

            if (Command.GetIntFromObject(param1) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOpeningHoursException));

            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteOpeningHoursException));
            return commands;
        }

        /// <summary>
        /// Processes list. showAddProcess is parsed with bool.Parse on its string form, so it must
        /// be a bool or "true"/"false" text. A non-zero param1 adds edit/delete with that value.
        /// </summary>
        private static CommandsWrapper CommandsForProcessesIndex(object param1, object showAddProcess)
        {
            CommandsWrapper commands = new CommandsWrapper();
            int procesesSelected = Command.GetIntFromObject(param1);
            if (bool.Parse(showAddProcess.ToString()))
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProcess));

            if (procesesSelected != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteProcess, param1));
            return commands;
        }

        /// <summary>
        /// Ticket columns list. Add Column is always shown; a non-zero param1 adds Delete Column
        /// without passing the selection on.
        /// </summary>
        private static CommandsWrapper TicketColumnsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            int columnSelected = Command.GetIntFromObject(param1);

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddTicketColumn));

            if (columnSelected != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteTicketColumn));

            return commands;
        }

        /// <summary>
        /// Received-message rules list with only the add group.
        /// </summary>
        private static CommandsWrapper CommandsForReceivedMessageRulesIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRecivedMessageRule)
                    }
                }
            };
        }

        /// <summary>
        /// Received-message rules with one selection. Both groups are always present, and the
        /// selection group gets both parameters unchecked.
        /// </summary>
        private static CommandsWrapper CommandsForReceivedMessageRuleSingleSelect(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRecivedMessageRule)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOrMoveOrRemoveReceivedMessageRule, param1, param2)
                    }
                }
            };
        }

        /// <summary>
        /// Received-message rule detail with only the edit/remove group for param.
        /// </summary>
        private static CommandsWrapper CommandsForReceivedMessageRuleDetail(object param)
        {
            return new CommandsWrapper()
            {
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOrRemoveReceivedMessageRule, param)
                    }
                }
            };
        }

        /// <summary>
        /// Received-message rules in multi-select mode. Remove Rules is always present.
        /// </summary>
        private static CommandsWrapper CommandsForReceivedMessageRulesMultiSelect()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRecivedMessageRule)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveReceivedMessageRules)
                    }
                }
            };
        }

        /// <summary>
        /// SLA list with only Add SLA.
        /// </summary>
        private static CommandsWrapper CommandsForSlasIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSla)
                    }
                }
            };
        }

        /// <summary>
        /// SLA list with one selection. A positive id adds remove/recover with both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForSlaSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSla));
            if (Command.GetIntFromObject(param1) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveOrRecoverSla, param1, param2));
            return commands;
        }

        /// <summary>
        /// SLA list in multi-select mode. param1 must be non-null since ToString is called on it,
        /// and any non-empty text adds the multi remove/recover group.
        /// </summary>
        private static CommandsWrapper CommandsForSlasMultiSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSla));

            if (!String.IsNullOrEmpty(param1.ToString()))
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveOrRecoverSlaMultiSelect, param1, param2));
            return commands;
        }

        /// <summary>
        /// Integrated authentication list. It follows the same rule as the opening-hours pages: a
        /// positive id adds Edit, and any non-zero id adds Delete.
        /// </summary>
        private static CommandsWrapper CommandsForIntegratedAuthentication(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddIntegratedAuthentication));
            if (Command.GetIntFromObject(param1) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditIntegratedAuthentication));
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteIntegratedAuthentication));
            return commands;
        }

        /// <summary>
        /// Workflow page. The user's list-or-diagram setting picks a matching pair of groups. When
        /// the setting is true, CreateState gets true and the second section offers the diagram
        /// view. When it is false, CreateState gets false and the list view is offered.
        /// </summary>
        private static CommandsWrapper WorkflowIndex(object id)
        {
            CommandsWrapper commands = new CommandsWrapper();

            if (CurrentUserSettings.AdminProcessesListOrDiagram.Value)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreateState, true));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowWorkflowDiagram, Command.GetIntFromObject(id)));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreateState, false));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowWorkflowList, Command.GetIntFromObject(id)));
            }

            return commands;
        }

        /// <summary>
        /// License page with only the activation-key group.
        /// </summary>
        private static CommandsWrapper CommandsForLicenseIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EnterActivationKey)
                    }
                }
            };
        }

        /// <summary>
        /// SLA alert rules list with only the add group.
        /// </summary>
        private static CommandsWrapper CommandsForSlaAlertRulesIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlaAlertRule)
                    }
                }
            };
        }

        /// <summary>
        /// Single SLA page. Unlike the list variant, remove/recover goes into the general section,
        /// and only for a positive id.
        /// </summary>
        private static CommandsWrapper CommandsForSlaIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (Command.GetIntFromObject(param1) > 0)
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveOrRecoverSla, param1, param2));
            return commands;
        }

        /// <summary>
        /// SLA alert rules with one selection. A positive id adds edit/remove for that id.
        /// </summary>
        private static CommandsWrapper CommandsForSlaAlertRulesSingleSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlaAlertRule));
            if (Command.GetIntFromObject(param1) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOrRemoveSlaAlertRule, param1));
            return commands;
        }

        /// <summary>
        /// SLA alert rules in multi-select mode. param1 must be non-null, and any non-empty string
        /// form adds the multi-remove group.
        /// </summary>
        private static CommandsWrapper CommandsForSlaAlertRulesMultiSelect(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlaAlertRule));

            if (!String.IsNullOrEmpty(param1.ToString()))
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveSlaAlertRulesMultiSelect, param1));
            return commands;
        }

        /// <summary>
        /// SLA rights list with only the add group.
        /// </summary>
        private static CommandsWrapper CommandsForSlasRightsIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlasRight)
                    }
                }
            };
        }

        /// <summary>
        /// SLA rights with one selection. Delete appears only when param2 is a string equal to ""
        /// and param1 converts to non-zero, the same test as the user/role rights variant.
        /// </summary>
        private static CommandsWrapper CommandsForSlasRightsSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlasRight));

            if ("".Equals(param2) && Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteSlasRights, param1));

            return commands;
        }

        /// <summary>
        /// SLA rights in multi-select mode. Delete is hidden only when param2 converts to exactly
        /// 1, and receives param1.
        /// </summary>
        private static CommandsWrapper CommandsForSlasRightsMultiSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSlasRight));
            if (Command.GetIntFromObject(param2) != 1)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteSlasRights, param1));
            }
            return commands;
        }

        /// <summary>
        /// Section SLA rights list. When the section inherits rights, only the inheritance group is
        /// shown; otherwise the add/replace group is shown instead. Never both appear.
        /// </summary>
        private static CommandsWrapper CommandsForSectionSlasRightsIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var selectedSectionId = Command.GetIntFromObject(param1);
            if (Section.IsInheritanceEnabled(selectedSectionId))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionInheritance, selectedSectionId));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOrReplaceSectionSlasRight));
            }
            return commands;
        }

        /// <summary>
        /// Section SLA rights with one selection. param2 is the section id and param1 the selected
        /// right. Edit/delete is reachable only when inheritance is off and param1 is non-zero.
        /// </summary>
        private static CommandsWrapper CommandsForSectionSlasRightsSingleSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var selectedSectionId = Command.GetIntFromObject(param2);
            if (Section.IsInheritanceEnabled(selectedSectionId))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionInheritance, selectedSectionId));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOrReplaceSectionSlasRight));
                if (Command.GetIntFromObject(param1) != 0)
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditOrDeleteSectionSlasRights, param1));
            }
            return commands;
        }

        /// <summary>
        /// Section SLA rights in multi-select mode. With inheritance off, Delete is always added
        /// with param1; with it on, only the inheritance group appears.
        /// </summary>
        private static CommandsWrapper CommandsForSectionSlasRightsMultiSelect(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var selectedSectionId = Command.GetIntFromObject(param2);
            if (Section.IsInheritanceEnabled(selectedSectionId))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SectionInheritance, selectedSectionId));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddOrReplaceSectionSlasRight));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteSectionSlasRights, param1));
            }
            return commands;
        }

        /// <summary>
        /// Languages and time zone page with only import/export.
        /// </summary>
        private static CommandsWrapper CommandsForLanguagesAndTimeZone()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ImportOrExportLanguage)
                    }
                }
            };
        }

        /// <summary>
        /// General service-desk settings with Save first and the default HTML font group in the
        /// second section.
        /// </summary>
        private static CommandsWrapper CommandsForSettingsSDGeneral()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSave)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DefaultHtmlFontType)
                    }
                }
            };
        }

        /// <summary>
        /// Approval schemes list, and the only public builder besides the dispatcher. param1 is a
        /// comma-separated id list whose first element decides whether the operations group
        /// appears; that group then receives the full list.
        /// </summary>
        public static CommandsWrapper CommandsForApprovalSchemesIndex(object param1, object showDelete)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddApprovalScheme));
            // Only the text before the first comma is converted. "12,34" gives id 12 and the group
            // receives "12,34". "0" gives 0 and hides the operations. Text without a comma is used
            // whole.
            int id = Command.GetIntFromObject(param1.ToString().Split(Convert.ToChar(","))[0]);
            if (id != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApprovalSchemeOperations, showDelete, param1));
            return commands;
        }

        /// <summary>
        /// Approval items of a scheme. param1 must be JSON text for ApprovalItemsHelper. Add,
        /// selection and move groups are shown only for a scheme that can still be edited or
        /// deleted.
        /// </summary>
        private static CommandsWrapper CommandsForApprovalItems(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ApprovalItemsHelper helper = serializer.Deserialize<ApprovalItemsHelper>(param1.ToString());

            // Returns the empty wrapper early, so a locked scheme shows no commands at all, not
            // even Add.
            if (!ApprovalSchemeModel.CanBeEditedOrDeleted(helper.ApprovalSchemeId))
                return commands;

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddApprovalItem));

            // Any selection adds the operations group, with the helper's ShowEdit flag deciding
            // what it offers.
            if (helper.SelectedCount > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApprovalItemsOperations, helper.ShowEdit));
            }

            // The move group is added when either arrow is allowed and gets both flags. For
            // example, only ShowUpArrow true still adds it, with the down arrow off.
            if (helper.ShowDownArrow || helper.ShowUpArrow)
            {
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MoveApprovalItems, helper.ShowUpArrow, helper.ShowDownArrow));
            }

            return commands;
        }

        /// <summary>
        /// Approval scheme detail with only the detail group built from both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForApprovalSchemeDetail(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApprovalSchemeDetail,param1,param2 )
                    }
                }
            };
        }

        /// <summary>
        /// Custom items list. A positive id adds edit/delete. A value that does not convert to a
        /// positive int but contains a comma is treated as a list and gets delete only.
        /// </summary>
        private static CommandsWrapper CommandsForCustomItemsIndex(object item, object showEditValues)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreateCustomItem));
            if (Command.GetIntFromObject(item) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteCustomItem, item, showEditValues));
            }
            else if (item.ToString().Contains(","))
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteCustomItem, item));
            }
            return commands;
        }

        /// <summary>
        /// Single custom item page. A positive id adds edit/delete with both parameters; there is
        /// no list case.
        /// </summary>
        private static CommandsWrapper CommandsForCustomItemIndex(object param1, object showEditValues)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (Command.GetIntFromObject(param1) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteCustomItem, param1, showEditValues));
            }
            return commands;
        }

        /// <summary>
        /// Act detail with only the edit-act group built from both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForActDetail(object param1, object param2)
        {
            return new CommandsWrapper()
            {
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAct,param1,param2 )
                    }
                }
            };
        }

        /// <summary>
        /// Custom item column values. param1 must be JSON text for the column-values helper. New
        /// Value is always shown; edit/remove and move need a selection.
        /// </summary>
        private static CommandsWrapper CommandsForCustomItemColumnValues(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            CustomItemColumnValuesHelper helper = serializer.Deserialize<CustomItemColumnValuesHelper>(param1.ToString());
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewColumnVaue));

            if (helper.Selected > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndRemoveColumnValue));
                // The move group is built from the helper and kept only if it produced commands,
                // so a selection that cannot move adds nothing to the others section.
                CommandGroup group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MoveColumnValue, helper);

                if (group.Commands.Any())
                {
                    commands.OthersSection.Groups.Add(group);
                }
            }

            return commands;
        }

        /// <summary>
        /// Software profiles list. It uses the same id convention as CommandsForGroupsIndex: a
        /// positive id selects one profile, -1 multi-selection, anything else neither.
        /// </summary>
        private static CommandsWrapper CommandsForSWProfilesIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewSWProfile));
            int id = Command.GetIntFromObject(param1);

            if (id > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedSWProfile, param1));
            }

            if (id == -1)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MultiSelectedSWProfile));
            }

            return commands;
        }

        /// <summary>
        /// Single software profile page with only the selected-profile group.
        /// </summary>
        private static CommandsWrapper CommandsForSWProfileIndex(object param1)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedSWProfile, param1)
                    }
                }
            };
        }

        /// <summary>
        /// Products list. Edit and Remove need a positive id and an empty string form of param2, so
        /// param2 must not be null. Example: id 3 with param2 "" shows both; id 3 with non-empty
        /// text shows neither.
        /// </summary>
        private static CommandsWrapper CommandsForProductsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProductOrProfile));
            if (Command.GetIntFromObject(param1) > 0 && String.IsNullOrEmpty(param2.ToString()))
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditProduct));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveProduct));
            }
            return commands;
        }

        /// <summary>
        /// Products in multi-select mode. Add, Edit and Remove are always present.
        /// </summary>
        private static CommandsWrapper CommandsForProductsMultiselect()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProductOrProfile)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditProduct),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveProduct)
                    }
                }
            };
        }

        /// <summary>
        /// Servers list. A positive id adds the allow/forbid/delete group with both parameters.
        /// </summary>
        private static CommandsWrapper CommandsForServersIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewServer));
            if (Command.GetIntFromObject(param1) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AllowForbidDeleteServers, param1, param2));
            }
            return commands;
        }

        /// <summary>
        /// Network scan page. The argument must be JSON text for ServerJsonModel. An active server
        /// gets range management keyed on the selection; an inactive server with a known id gets
        /// only scan settings.
        /// </summary>
        private static CommandsWrapper CommandsForNetScanIndex(object serverJsonInfo)
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            var serverInfo = (ServerJsonModel)s.Deserialize(serverJsonInfo.ToString(), typeof(ServerJsonModel));
            CommandsWrapper commands = new CommandsWrapper();

            if (serverInfo.IsActive)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewRange));
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SetNetScan));
                // The selection count decides the range commands. 1 gives Edit and Delete, 3 gives
                // Delete only, and 0 gives neither.
                if (serverInfo.SelectedCount > 0)
                {
                    if (serverInfo.SelectedCount == 1)
                    {
                        commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditRange));
                    }
                    commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteRange));
                }
            }
            else if (serverInfo.ServerId != 0)
            {
                // An inactive server puts scan settings in the general section, not the second;
                // ServerId 0 gets an empty layout.
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SetNetScan));
            }
            return commands;
        }

        /// <summary>
        /// Objects tab of a ticket. param1 is the ticket id and param2 a TicketIndexHelper or its
        /// JSON. The result depends on the person's solver status, asset-management roles, device
        /// type and the selection.
        /// </summary>
        private static CommandsWrapper CommandsForTicketIndexObjects(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            int ticketId = Command.GetIntFromObject(param1);

            // Counts as solver through any section role on the ticket or by being the ticket's own
            // solver; the second check runs only when the first is false.
            bool isSectionSolver = PersonPrincipal.CurrentPerson.HaveTicketRole(ticketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager, true) ||
                tPerson.IsTicketSolver(PersonPrincipal.CurrentPersonId, ticketId);

            bool haveAnyAMRole = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();

            // Tries the typed helper first and falls back to JSON, which requires param2 to be
            // non-null.
            TicketIndexHelper helper = param2 as TicketIndexHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<TicketIndexHelper>(param2.ToString());
            }

            // Stays false unless the person is a solver and something is selected. Non-solvers
            // never get Add Object and pass false to the manage group.
            bool isAddObjectEnabled = false;
            if (isSectionSolver)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddObject));
                if (helper.SelectedCount > 0) isAddObjectEnabled = true;
            }

            // The ticket id reaches the manage group only for users with an asset-management role
            // on a non-mobile device; otherwise the group is built with null.
            object ticketIdParam = null;
            if (haveAnyAMRole && !SessionParameters.IsMobileDevice)
            {
                ticketIdParam = ticketId;
            }

            var group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ManageTicketObjects, ticketIdParam, isAddObjectEnabled);
            // The predefined builder may return null for this group, so it is added only when
            // present.
            if (group != null)
            {
                commands.SecondSection.Groups.Add(group);
            }

            // TicketId is written into the helper before the short group is built from it, so that
            // group describes this ticket.
            helper.TicketId = ticketId;
            if (helper.SelectedCount > 0)
            {
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndexShort, helper, helper.IsInDetail));
            }
            else
            {
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, TicketDetailsModel.Get(ticketId), helper.IsInDetail));
            }

            return commands;
        }

        /// <summary>
        /// Asset check settings with Save and the settings group.
        /// </summary>
        private static CommandsWrapper CommandsForAssetCheckSettingsIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection = { Groups = {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSave),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AssetCheckSettingsIndex)
                        }
                }
            };
        }

        /// <summary>
        /// Asset check view with Send and the view group.
        /// </summary>
        private static CommandsWrapper CommandsForAssetCheckView()
        {
            return new CommandsWrapper()
            {
                GeneralSection = { Groups = {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSend),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AssetCheckView)
                        }
                }
            };
        }

        /// <summary>
        /// Node security list. Edit needs exactly one selected item and Delete needs at least one.
        /// Example: 1 gives Edit and Delete, 3 gives Delete only, 0 gives neither.
        /// </summary>
        private static CommandsWrapper CommandsForNodeSecurity(object selectedItemsCount)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddNodeSecurityRight));
            if (Command.GetIntFromObject(selectedItemsCount) == 1)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditNodeSecurityRight));
            if (Command.GetIntFromObject(selectedItemsCount) > 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteNodeSecurityRight));
            return commands;
        }

        /// <summary>
        /// Detect profiles list. A positive id adds edit/delete for it.
        /// </summary>
        private static CommandsWrapper CommandsForDetectProfilesIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewDetectProfile));
            if (Command.GetIntFromObject(param1) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteDetectProfile, param1));
            }
            return commands;
        }

        /// <summary>
        /// Single detect profile. It has only the edit/delete group for a positive id, with no New
        /// group.
        /// </summary>
        private static CommandsWrapper CommandsForDetectProfileIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            if (Command.GetIntFromObject(param1) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteDetectProfile, param1));
            }
            return commands;
        }

        /// <summary>
        /// Workloads list. Edit/delete is added only for exactly one selected item, so a count of 2
        /// or more shows just Add.
        /// </summary>
        private static CommandsWrapper CommandsForWorkLoads(object selectedItemsCount)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddWorkLoad));
            if (Command.GetIntFromObject(selectedItemsCount) == 1)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditAndDeleteWorkLoad));
            return commands;
        }

        /// <summary>
        /// New act (ticket entry) form. The argument is an ActNewHelper or its JSON. The submit
        /// group depends on the chosen act kind; the kind and state choosers depend on the person's
        /// role on every affected ticket.
        /// </summary>
        private static CommandsWrapper CommandsForNewAct(object commandHelper)
        {
            var helper = commandHelper as ActNewHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ActNewHelper>(commandHelper.ToString());
            }
            CommandsWrapper commands = new CommandsWrapper();

            // The act kind id 1 selects Send as the submit group; every other kind id selects OK.
            if (helper.SelectedActKindId == 1)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitSend));
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SubmitOk));
            }

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.Attachment));

            // People who are only requester or participant on the main ticket skip both choosers
            // entirely.
            if (!PersonPrincipal.CurrentPerson.IsOnlyTicketRequesterOrRequestParticipant(helper.TicketId))
            {
                bool IsOnlyTicketRequesterOrRequestParticipant = false;
                // For bulk entry, TicketIds holds a comma-separated id list. Each id goes through
                // int.Parse, so every element must be integer text.
                if (helper.TicketIds != null)
                {
                    List<int> ticketIds = helper.TicketIds.Split(',').Select(int.Parse).ToList();
                    // Stops at the first ticket where the person is only requester or participant.
                    // For example, with "5,9", a requester-only role on 5 skips checking 9 and
                    // hides the kind chooser.
                    foreach (var item in ticketIds)
                    {
                        if (PersonPrincipal.CurrentPerson.IsOnlyTicketRequesterOrRequestParticipant(item))
                        {
                            IsOnlyTicketRequesterOrRequestParticipant = true;
                            break;
                        }
                    }
                }

                if (!IsOnlyTicketRequesterOrRequestParticipant)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ActKindChooser, helper));
                }

                // The move-to-state chooser is never offered for bulk actions, and the predefined
                // builder may return null, which is checked.
                if (!helper.BulkAction)
                {
                    var moveToStateCommnand = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MoveToStateChooser, helper);
                    if (moveToStateCommnand != null)
                    {
                        commands.SecondSection.Groups.Add(moveToStateCommnand);
                    }
                }
            }

            return commands;
        }

        /// <summary>
        /// Periodic alerts list. param2 counts as read-only only when it is a boxed bool true; the
        /// string "true" or null counts as false.
        /// </summary>
        private static CommandsWrapper CommandsForPeriodicAlertsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            var readOnlyRights = (param2 is bool) ? (bool)param2 : false;
            if (!readOnlyRights)
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreatePeriodicAlert));

            // A non-zero id adds the edit/delete/allow group, which receives the read-only flag so
            // it can limit itself.
            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeleteAndAllowOrForbidPeriodicAlert, param1, readOnlyRights));

            return commands;
        }

        /// <summary>
        /// Print report templates list. A non-zero id adds edit/delete for it.
        /// </summary>
        private static CommandsWrapper CommandsForPrintReportTemplatesIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.UploadPrintReportTemplate));

            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeletePrintReportTemplate, param1));

            return commands;
        }

        /// <summary>
        /// Form editor page. isEditorShown must be a bool or "true"/"false" text because it goes
        /// through bool.Parse. Save and Exit is always first.
        /// </summary>
        private static CommandsWrapper CommandsForNewFormEditorIndex(object typeId, object isEditorShown)
        {
            CommandsWrapper commands = new CommandsWrapper();

            var isSelectedTypeId = bool.Parse(isEditorShown.ToString());

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SaveAndExit));

            // New Field appears only when the editor flag is true, so it then precedes the
            // form-kind chooser in the second section.
            if (isSelectedTypeId)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewField));

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.FormKindChooser, isSelectedTypeId));
            // This group receives the raw typeId and the raw isEditorShown object, not the parsed
            // bool.
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewFormEditorOthers, typeId, isEditorShown));

            return commands;
        }

        /// <summary>
        /// Import sections page with only the import group.
        /// </summary>
        private static CommandsWrapper CommandsForImportSections()
        {
            return new CommandsWrapper()
            {
                GeneralSection = { Groups = {
                   CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ImportSections)
                } }
            };
        }

        /// <summary>
        /// Software license security list. A non-zero id adds edit/delete for it.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseSecurityIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSoftwareLicenseRight));

            if (Command.GetIntFromObject(param1) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeleteSoftwareLicenseRight, param1));

            return commands;
        }

        /// <summary>
        /// Object properties tab. param1 is either an ObjectDetailPropertiesHelper object or JSON
        /// text for EditPropertyValueHelper, and the two branches decide edit rights differently.
        /// Both end with the ObjectIndex group, which gets param1 and param2 converted to bool.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailProperties(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var helper = param1 as ObjectDetailPropertiesHelper;
            if (helper != null)
            {
                // On a new page, New Ticket is preset with the first object id, or null when
                // ObjectIds is null, and with the template flag.
                if (helper.IsOnNewPage)
                {
                    commands.GeneralSection.Groups.Add(
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                            helper.ObjectIds?.FirstOrDefault(),
                            helper.IsTemplate));
                }

                // For templates, only AM admins, admins and settings managers may add properties,
                // and that group goes into the general section with false.
                if (helper.IsTemplate)
                {
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
                    {
                        commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProperty, param1, false));
                    }
                }
                else
                {
                    // AM admins short-circuit the right check. Other users need the ChangeProperty
                    // right on the first object id, so ObjectIds must hold at least one id for
                    // them.
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || Mimerex.API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, helper.ObjectIds.First(), Mimerex.API.AM.Model.ObjectRight.Right.ChangeProperty))
                    {
                        commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditPropertyValue, param1, null));
                    }
                    // Outside templates, Add Property goes into the second section with true,
                    // after Edit Value when both are present.
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
                    {
                        commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProperty, param1, true));
                    }
                }
            }
            else
            {
                // JSON branch: param1 is read with Json.NET as EditPropertyValueHelper, here only
                // when param1 was not the typed helper.
                EditPropertyValueHelper editHelper = JsonConvert.DeserializeObject<EditPropertyValueHelper>(param1 as string);
                if (editHelper.IsOnNewPage)
                {
                    commands.GeneralSection.Groups.Add(
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                            editHelper.ObjectId?.FirstOrDefault()));
                }

                if (editHelper.IsTemplate)
                {
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
                    {
                        commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProperty, param1, false));
                        // Manage Property also needs a top-level property: no parent object id and
                        // a positive property id.
                        if (!editHelper.ParentObjectId.HasValue && editHelper.PropertyId > 0)
                        {
                            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ManageProperty, param1));
                        }
                    }
                }
                else
                {
                    // In the JSON branch, edit rights come from the helper's CanModify flag
                    // instead of an object-right lookup.
                    if (editHelper.CanModify)
                    {
                        commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditPropertyValue, param1));
                    }
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
                    {
                        commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddProperty, param1, true));
                    }
                }
            }

            // Added in both branches, so the object navigation group is always last, in the others
            // section.
            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, param1, Command.GetBoolFromObject(param2)));

            return commands;
        }

        /// <summary>
        /// Custom object tab. A typed helper on a new page adds New Ticket for its first object,
        /// and ObjectIndex is always added with param1 and param2 as bool.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailCustom(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var helper = param1 as ObjectDetailPropertiesHelper;
            if (helper != null)
            {
                if (helper.IsOnNewPage)
                {
                    commands.GeneralSection.Groups.Add(
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                            helper.ObjectIds?.FirstOrDefault()));
                }
            }

            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, param1, Command.GetBoolFromObject(param2)));
            return commands;
        }
        /// <summary>
        /// Related tickets tab of an object. The argument is a typed helper or its JSON. The layout
        /// offers ways to create or attach tickets, and navigation for the selected ticket or
        /// tickets.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailRelatedTickets(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();

            var helper = detailHelper as ObjectDetailRelatedTicketsHelper;

            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ObjectDetailRelatedTicketsHelper>(detailHelper.ToString());
            }

            if (helper.IsOnNewPage)
            {
                commands.GeneralSection.Groups.Add(
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                        helper.ObjectIds?.FirstOrDefault()));
            }

            // Sections usable for the first class id of the object are looked up for the current
            // person and locale; the result decides which "new related ticket" variant is offered.
            var sectionList = new SectionService().GetSectionsForObjectClass(helper.ClassIds.FirstOrDefault(), PersonPrincipal.CurrentPersonId, PersonPrincipal.CurrentPerson.LocaleId()).ToList();

            // With sections available, the section-list variant gets the first object id and the
            // list. Without sections, non-requesters get the plain variant, and pure requesters
            // get neither.
            if (sectionList.Any())
            {
                var newTicketRelation = new NewTicketObjectsViewModel
                {
                    ObjectId = helper.ObjectIds.First(),
                    SectionList = sectionList
                };
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicketObjectRelationSectionList, newTicketRelation));
            }
            else if (!PersonPrincipal.CurrentPerson.IsOnlyRequester())
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicketObjectRelation));
            }

            // Related templates need a user who is not only a tree user, an activated service
            // desk, and a manager or operator role in any section.
            if (!PersonPrincipal.Current.IsOnlyTreeUser && ActivationHelper.IsSdActivated)
            {
                if (tPerson.IsAnySectionManager(PersonPrincipal.CurrentPersonId) || tPerson.IsAnySectionOperator(PersonPrincipal.CurrentPersonId))
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RelatedTemplatesToObject));
                }
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddObjectTicketRelation));
            // Removal and ticket navigation appear only when the object has related tickets.
            if (helper.TicketsCount > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.RemoveObjectTicketRelation));

                // A known ticket id gives a single-ticket short group flagged for the context
                // menu. Otherwise the multi-ticket short group is used with both flags true.
                if (helper.TicketId != 0)
                {
                    TicketIndexHelper ticketHelper = new TicketIndexHelper(helper.TicketId, helper.TicketsCount, true);
                    var commandGroup = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndexShort, ticketHelper, true);
                    commandGroup.ShowInContextMenu = true;
                    commands.SecondSection.Groups.Add(commandGroup);
                }
                else
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketsIndexShort, true, true));
                }
            }

            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper));

            return commands;
        }

        /// <summary>
        /// Object diary tab. The argument is a typed helper or its JSON; attachments appear only
        /// when the helper reports some.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailDiary(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var helper = detailHelper as ObjectDetailDiaryHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ObjectDetailDiaryHelper>(detailHelper.ToString());
            }

            if (helper.IsOnNewPage)
            {
                commands.GeneralSection.Groups.Add(
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                        helper.ObjectIds?.FirstOrDefault()));
            }

            if (helper.HasAttachments)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.OpenObjectDiaryAttachments));
            }

            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper));

            return commands;
        }

        /// <summary>
        /// Link diagram with nothing selected: show relations and save as image.
        /// </summary>
        private static CommandsWrapper CommandsForLinkDiagramIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowRelations),
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SaveAsImage),
                    }
                }
            };
        }
        /// <summary>
        /// Link diagram with an object selected. The object group is kept only if it produced
        /// commands.
        /// </summary>
        private static CommandsWrapper CommandsForLinkDiagramObjectSelected(object objectId)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowRelations));
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SaveAsImage));

            CommandGroup group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.LinkDiagramObjectSelected, objectId);
            if (group.Commands.Any())
            {
                commands.SecondSection.Groups.Add(group);
            }

            return commands;
        }

        /// <summary>
        /// Link diagram with an edge selected. The edge group is kept only if it produced commands.
        /// </summary>
        private static CommandsWrapper CommandsForLinkDiagramEdgeSelected(object edgeId)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ShowRelations));
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SaveAsImage));

            CommandGroup group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.LinkDiagramEdgeSelected, edgeId);
            if (group.Commands.Any())
            {
                commands.SecondSection.Groups.Add(group);
            }

            return commands;
        }

        /// <summary>
        /// Object tree. The argument is a typed ObjectDetailPropertiesHelper or its JSON.
        /// Multi-selection gets bulk actions only; single selection gets create, copy, template and
        /// context-menu groups. The display-type toggle is always added.
        /// </summary>
        private static CommandsWrapper CommandsForObjectsTreeIndex(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();

            var params1 = detailHelper as ObjectDetailPropertiesHelper;
            if (params1 == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                params1 = serializer.Deserialize<ObjectDetailPropertiesHelper>(detailHelper.ToString());
            }

            if (params1 != null)
            {
                if (params1.MultipleSelection)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectsIndexBulkActions, params1));
                }
                else
                {
                    // Operator precedence makes this "AM admin OR (has ids AND asset manager AND
                    // CreateObject right on the first id)". AM admins skip every other check, and
                    // the Any() test guards the First() call.
                    if (PersonPrincipal.CurrentPerson.IsAMAdmin() || (params1.ObjectIds.Any()) && PersonPrincipal.CurrentPerson.IsAssetManager() && Mimerex.API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, params1.ObjectIds.First(), Mimerex.API.AM.Model.ObjectRight.Right.CreateObject))
                    {
                        // The same rights decide between Create Template and Create Object; the
                        // template flag only picks which.
                        if (params1.IsTemplate)
                        {
                            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreateTemplate));
                        }
                        else
                        {
                            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CreateObject));
                        }
                    }

                    var copyObjectsCommands = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CopyObject, params1);
                    if (copyObjectsCommands.Commands.Any())
                    {
                        commands.SecondSection.Groups.Add(copyObjectsCommands);
                    }

                    // The template group is always built but kept only for templates that produced
                    // commands.
                    var overridenCommands = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedObjectTemplateGroup, params1);
                    if (params1.IsTemplate && overridenCommands.Commands.Any())
                    {
                        commands.SecondSection.Groups.Add(overridenCommands);

                    }

                    // Goes to ContextMenuSection; ContextMenuGroups lists it only if the group's
                    // ShowInContextMenu flag is set.
                    commands.ContextMenuSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, params1));
                }
            }
            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectsDisplayType, true));

            return commands;
        }

        /// <summary>
        /// Object table. One group is chosen by template flag, multi-selection and first object id.
        /// It goes to the second section when no detail is open, and to the context menu section
        /// when one is. The display-type toggle is added with false.
        /// </summary>
        private static CommandsWrapper CommandsForObjectsTableIndex(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();

            var helper = detailHelper as ObjectDetailPropertiesHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ObjectDetailPropertiesHelper>(detailHelper.ToString());
            }
            if (helper != null)
            {
                // Starts empty, so a single selection with first id 0 leaves it empty and nothing
                // is added below.
                CommandGroup newCommandGroup = new CommandGroup();
                if (helper.IsTemplate)
                {
                    if (helper.MultipleSelection)
                    {
                        // Template multi-selection builds two inline commands directly instead of
                        // a predefined group. Each one calls the page's objectCommands script on
                        // click.
                        newCommandGroup.Commands.Add(new Command(Localization.Remove, "", "", null, "", $"onclick=objectCommands.objectCommands('deleteTemplate');", new CommandIcon(null, "Delete")));
                        // The bool is lowered so the script receives a JavaScript literal:
                        // CommandsForDetail true renders as "objectCommands('moveTemplate',true)".
                        newCommandGroup.Commands.Add(new Command(Localization.Move, "", "", null, "", $"onclick=objectCommands.objectCommands('moveTemplate',{helper.CommandsForDetail.ToString().ToLower()});", new CommandIcon(null, "Move")));
                    }
                    else if (helper.ObjectIds.First() != 0)
                    {
                        newCommandGroup = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedObjectTemplateGroup, helper);
                    }
                }
                else
                {
                    if (helper.MultipleSelection)
                    {
                        newCommandGroup = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectsIndexBulkActions, helper);
                    }
                    else if (helper.ObjectIds.First() != 0)
                    {
                        newCommandGroup = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper);
                    }
                }

                // An empty group is never added, whichever section would have received it.
                if (newCommandGroup.Commands.Any())
                {
                    if (!helper.IsDetailOpened)
                    {
                        commands.SecondSection.Groups.Add(newCommandGroup);
                    }
                    else
                    {
                        commands.ContextMenuSection.Groups.Add(newCommandGroup);
                    }
                }
            }

            // The display-type toggle is hidden only for a non-template list flagged as a ticket
            // list.
            if (!helper.TicketList || helper.IsTemplate)
            {
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectsDisplayType, false));
            }

            return commands;
        }

        /// <summary>
        /// Object print preview. The send/print group receives confirmType unchanged.
        /// </summary>
        private static CommandsWrapper CommandsForObjectPrintPreview(object confirmType)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SendOrPrintObjectPreview, confirmType)
                    }
                }
            };
        }

        /// <summary>
        /// Applications list. The argument is a typed ApplicationsHelper or JSON read with
        /// Json.NET. New Application needs either the asset-management service-desk module or the
        /// external-apps module to be activated.
        /// </summary>
        private static CommandsWrapper CommandsForApplicationsIndex(object helperParam)
        {
            var helper = helperParam as ApplicationsHelper ?? JsonConvert.DeserializeObject<ApplicationsHelper>(helperParam.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (Activation.IsModuleActivated(ModuleInfo.ModuleId.SERVICE_DESK_AM) || Activation.IsModuleActivated(ModuleInfo.ModuleId.EXTERNAL_APPS))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewApplication));
            }

            // ApplicationId 0 means nothing is selected and hides the selection group;
            // import/export is still added, with 0.
            if (helper.ApplicationId != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApplicationSelected, helper));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ImportExportApplication, helper.ApplicationId));

            return commands;
        }

        /// <summary>
        /// Single application page. The selection group moves to the general section, and
        /// import/export gets an extra true argument.
        /// </summary>
        private static CommandsWrapper CommandsForApplicationIndex(object helperParam)
        {
            var helper = helperParam as ApplicationsHelper ?? JsonConvert.DeserializeObject<ApplicationsHelper>(helperParam.ToString());
            CommandsWrapper commands = new CommandsWrapper();
            if (helper.ApplicationId != 0)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ApplicationSelected, helper));
            }
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ImportExportApplication, helper.ApplicationId, true));

            return commands;
        }

        /// <summary>
        /// Scripts list. A non-zero id adds the selected-script group, which does not receive the
        /// id.
        /// </summary>
        private static CommandsWrapper CommandsForScriptsIndex(object id)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewScript));
            if (Command.GetIntFromObject(id) != 0)
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedScript));
            return commands;
        }

        /// <summary>
        /// Script edit page with only the edit group.
        /// </summary>
        private static CommandsWrapper CommandsForScriptEdit()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditScript)
                    }
                }
            };
        }

        /// <summary>
        /// Code editor. Save is always shown, and the results group appears when showExecute
        /// converts to true.
        /// </summary>
        private static CommandsWrapper CommandsForCodeEditor(object showExecute)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CodeEditorSave));
            if (Command.GetBoolFromObject(showExecute))
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CodeEditorResults));
            return commands;
        }

        /// <summary>
        /// SCCM connections list. A non-zero id adds edit/delete for it.
        /// </summary>
        private static CommandsWrapper CommandsForSccmConnectionsIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddSccmConnection));

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeleteSccmConnection, param1));
            }

            return commands;
        }

        /// <summary>
        /// Document folders list. The selection test uses param1, but the edit group receives
        /// param2.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentFoldersIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddDocumentFolder));

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDocumentFolder, param2));
            }

            return commands;
        }

        /// <summary>
        /// Document folder rights. It follows the same split as the folders list: param1 gates the
        /// group and param2 is passed to it.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentFolderRightsIndex(object param1, object param2)
        {
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddDocumentFolderRight));


            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeleteDocumentFolderRight, param2));
            }

            return commands;
        }

        /// <summary>
        /// Approvals tab of a ticket. param1 is the ticket id and param2 a TicketIndexHelper or its
        /// JSON. A person who can cancel approvals and has a selection gets Cancel plus ticket
        /// navigation; everyone else gets ticket navigation only.
        /// </summary>
        private static CommandsWrapper CommandsForTicketIndexApprovals(object param1, object param2)
        {
            var commands = new CommandsWrapper();
            int selectedTicketId = Command.GetIntFromObject(param1);

            // Asks the ticket layer whether this person may cancel approvals on the selected
            // ticket.
            bool canCancelApproval = tHdTicket.canPersonCancelApproval(selectedTicketId, PersonPrincipal.CurrentPersonId);

            Mimerex.API.SD.Ticket.GetById(selectedTicketId);

            TicketIndexHelper helper = param2 as TicketIndexHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<TicketIndexHelper>(param2.ToString());
            }

            // Both conditions are needed; a canceller with nothing selected falls to the plain
            // navigation branch.
            if (canCancelApproval && helper.SelectedCount > 0)
            {
                var commandForCancelApproval = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.CancelApprovalItem);
                // The cancel group is flagged so ContextMenuGroups includes it.
                commandForCancelApproval.ShowInContextMenu = true;
                commands.GeneralSection.Groups.Add(commandForCancelApproval);

                var group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, TicketDetailsModel.Get(selectedTicketId), helper.IsInDetail);
                // The navigation group is explicitly kept out of the context menu so that only
                // Cancel appears there.
                group.ShowInContextMenu = false;
                commands.SecondSection.Groups.Add(group);
            }
            else
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.TicketIndex, TicketDetailsModel.Get(selectedTicketId), helper.IsInDetail));
            }

            return commands;
        }

        /// <summary>
        /// Link types list. A non-zero id adds the selected-type group with the id and link
        /// behaviour id.
        /// </summary>
        private static CommandsWrapper CommandsForLinkTypesIndex(object id, object linkBehaviorId)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewLinkType));

            if (Command.GetIntFromObject(id) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedLinkType, id, linkBehaviorId));
            }

            return commands;
        }

        /// <summary>
        /// AM icons list. helperJson must be JSON text, since it is always deserialized from its
        /// string form. New Icon is always shown, and a selection adds the selected-icon group with
        /// a delete flag.
        /// </summary>
        private static CommandsWrapper CommandsForAMIconsIndex(object helperJson)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            AMIconsHelper helper = serializer.Deserialize<AMIconsHelper>(helperJson.ToString());

            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewAMIcon));

            if (helper.Multiselect || helper.IconId.HasValue)
            {
                // Multi-selection always allows delete. A single icon allows it only when it is
                // neither a system icon nor in use; for example a system icon gives false.
                var canDelete = (helper.Multiselect ||  (!helper.System && !helper.IsUsed)); 
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AMIconSelected, helper.Multiselect, canDelete));
            }

            return commands;
        }

        /// <summary>
        /// Property definitions list. helperJson must be JSON text. New is shown when the helper
        /// allows it, and selection commands appear for multi-selection or a known kind id.
        /// </summary>
        private static CommandsWrapper CommandsForPropertyDefinitions(object helperJson)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            PropertyDefinitionsHelper helper = serializer.Deserialize<PropertyDefinitionsHelper>(helperJson.ToString());

            CommandsWrapper commands = new CommandsWrapper();

            if (helper.ShowNewButton)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewProperty));
            }

            if (helper.Multiselect || helper.KindId.HasValue)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.PropertySelected, helper));
            }

            return commands;
        }

        /// <summary>
        /// Property security page. Both groups are always added, and the edit/delete group receives
        /// the selection count unchanged.
        /// </summary>
        private static CommandsWrapper CommandsForPropertySecurity(object countSelected)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddPropertySecurity)
                    }
                },
                SecondSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeletePropertySecurity, countSelected)
                    }
                }
            };
        }

        /// <summary>
        /// My assets page with only the display-mode toggle.
        /// </summary>
        private static CommandsWrapper CommandsForMyAssetIndex()
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ChangeMyAssetDisplayMode)
                    }
                }
            };
        }

        /// <summary>
        /// Single asset display. The group appears only when the person has Read on that node, and
        /// it receives the raw id.
        /// </summary>
        private static CommandsWrapper CommandsForMyAssetDisplay(object id)
        {
            var commands = new CommandsWrapper();
            var objectId = Command.GetIntFromObject(id);
            if (PersonPrincipal.CurrentPerson.HaveNodeRights(objectId, tPerson.NodeRights.Read))
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.MyAssetDisplay, id));
            }
            return commands;
        }

        /// <summary>
        /// Related-ticket rules list. A non-zero id adds edit/delete for it.
        /// </summary>
        private static CommandsWrapper CommandsForRelatedTicketRulesIndex(object param1)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewRelatedTicketRule));

            if (Command.GetIntFromObject(param1) != 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.EditDeleteRelatedTicketRule, param1));
            }

            return commands;
        }

        /// <summary>
        /// Child objects tab. The argument is a typed helper or its JSON. With a selection it adds
        /// two short navigation groups, one for the selected children and one for the parent.
        /// Without a selection it adds the full object group.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailChildOjects(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var helper = detailHelper as ObjectDetailChildObjectsHelper;

            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ObjectDetailChildObjectsHelper>(detailHelper.ToString());
            }

            if (helper.IsOnNewPage)
            {
                commands.GeneralSection.Groups.Add(
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                        helper.ObjectIds?.FirstOrDefault()));
            }

            if (helper.SelectedCount > 0)
            {
                // The selected children's ids and classes replace ObjectIds and ClassIds on the
                // result of Copy, and CommandsForDetail is turned on for it.
                var mappedHelper = helper.Copy();
                mappedHelper.ObjectIds = mappedHelper.SelectedObjectIds;
                mappedHelper.ClassIds = mappedHelper.SelectedClassIds;
                mappedHelper.CommandsForDetail = true;
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndexShort, mappedHelper, Localization.SelectedChildObjects));
                // The second short group is built from helper itself, labelled with the object's
                // name.
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndexShort, helper, helper.ObjectName));
            }
            else
            {
                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper));
            }
            return commands;
        }

        /// <summary>
        /// Object attachments tab. The argument is a typed helper or its JSON. The attachments
        /// group is kept only when non-empty, and ObjectIndex is always last.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailAttachments(object detailHelper)
        {
            CommandsWrapper commands = new CommandsWrapper();
            var helper = detailHelper as ObjectDetailAttachmentsHelper;
            if (helper == null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                helper = serializer.Deserialize<ObjectDetailAttachmentsHelper>(detailHelper.ToString());
            }

            if (helper.IsOnNewPage)
            {
                commands.GeneralSection.Groups.Add(
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                        helper.ObjectIds?.FirstOrDefault()));
            }

            CommandGroup group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectDetailAttachments, helper);
            if (group.Commands.Any())
            {
                commands.SecondSection.Groups.Add(group);
            }
            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper));

            return commands;
        }

        /// <summary>
        /// Documents list. The argument is a typed DocumentsHelper or its JSON. New Document needs
        /// both the helper flag and the right to change at least one document folder.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentsIndex(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DocumentsHelper documentsHelper = (helper is DocumentsHelper) ? (DocumentsHelper)helper : serializer.Deserialize<DocumentsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (documentsHelper.ShowNewButton && AMDocumentsController.UserCanChangeAnyDocumentFolder())
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewDocument));
            }

            if (documentsHelper.Selected)
            {
                // The selection group gets false as its extra argument; the detail-tab builders
                // below omit it.
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DocumentSelected, documentsHelper, false));
            }

            return commands;
        }

        /// <summary>
        /// Document attachments tab. Add Attachment and the document group are always shown.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentsDetailAttachments(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DocumentsHelper documentsHelper = (helper is DocumentsHelper) ? (DocumentsHelper)helper : serializer.Deserialize<DocumentsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddDocumentAttachment));
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DocumentSelected, documentsHelper));

            return commands;
        }

        /// <summary>
        /// Document objects tab. When the helper has an id it reloads from the database before any
        /// group is built, so both groups see the reloaded values.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentsDetailObjects(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DocumentsHelper documentsHelper = (helper is DocumentsHelper) ? (DocumentsHelper)helper : serializer.Deserialize<DocumentsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();
            if (documentsHelper.Id.HasValue)
                documentsHelper.LoadFromDB();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRemoveObjectDocument, documentsHelper.SelectedItem));
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DocumentSelected, documentsHelper));

            return commands;
        }

        /// <summary>
        /// Document licenses tab. It reloads the same way; the add/remove group additionally needs
        /// the right to modify some license.
        /// </summary>
        private static CommandsWrapper CommandsForDocumentsDetailLicenses(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DocumentsHelper documentsHelper = (helper is DocumentsHelper) ? (DocumentsHelper)helper : serializer.Deserialize<DocumentsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();
            if (documentsHelper.Id.HasValue)
                documentsHelper.LoadFromDB();

            ISoftwareLicenseService sLicenseService = new SoftwareLicenseService();

            if (PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses())
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddRemoveLicenseDocument, documentsHelper.SelectedItem));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DocumentSelected, documentsHelper));

            return commands;
        }

        /// <summary>
        /// Data queries list. The argument is a typed helper or its JSON. New is shown by the
        /// helper flag, and any selection adds the selection group.
        /// </summary>
        private static CommandsWrapper CommandsForDataQueriesIndex(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            DataQueriesHelper dataQueriesHelper = (helper is DataQueriesHelper) ? (DataQueriesHelper)helper : serializer.Deserialize<DataQueriesHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (dataQueriesHelper.ShowNew)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewDataQuery));
            }

            if (dataQueriesHelper.SelectedCount > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SelectedDataQuery, dataQueriesHelper));
            }

            return commands;
        }

        /// <summary>
        /// Data query permissions. Delete appears when selected converts to true.
        /// </summary>
        private static CommandsWrapper CommandsForDataQueryPermmissions(object selected)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.AddDataQueryPermission));
            if (Command.GetBoolFromObject(selected))
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteDataQueryPermission));

            return commands;
        }
        /// <summary>
        /// Data query result with only the result group built from both arguments.
        /// </summary>
        private static CommandsWrapper CommandsForDataQueryResult(object id, object queries)
        {
            CommandsWrapper commands = new CommandsWrapper();
            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DataQueryResult, id, queries));

            return commands;
        }
        /// <summary>
        /// Webhooks list. No id or a non-positive id gives an empty layout, because
        /// GetValueOrDefault(0) turns a null id into 0.
        /// </summary>
        private static CommandsWrapper CommandsForWebhooksIndex(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            WebhooksHelper whHelper = helper is WebhooksHelper ? (WebhooksHelper)helper : serializer.Deserialize<WebhooksHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (whHelper.WebhookId.GetValueOrDefault(0) > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.DeleteAndAllowOrForbidWebhook, whHelper));
            }

            return commands;
        }

        /// <summary>
        /// Advanced settings list. New is always shown, and any selection adds the manage group.
        /// </summary>
        private static CommandsWrapper CommandsForAdvancedIndex(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            AdvancedSettingsHelper advancedSettings = helper is AdvancedSettingsHelper ? (AdvancedSettingsHelper)helper : serializer.Deserialize<AdvancedSettingsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewAdvancedSetting));
            if (advancedSettings.SelectedCount > 0)
            {
                commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ManageAdvancedSettings, advancedSettings));
            }

            return commands;
        }

        /// <summary>
        /// Software licenses list. The argument is a typed helper or its JSON. Create needs
        /// license-modify rights, and the selection group appears only while no detail is displayed
        /// and it has commands.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicensesIndex(object helper)
        {
            CommandsWrapper commands = new CommandsWrapper();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareLicensesHelper shelper = helper is SoftwareLicensesHelper ? (SoftwareLicensesHelper)helper : serializer.Deserialize<SoftwareLicensesHelper>(helper.ToString());

            if (PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses())
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseCreate, shelper.ProductId));
            }

            if (!shelper.DetailIsDisplayed)
            {
                var group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, shelper);
                if (group.Commands.Any())
                {
                    commands.SecondSection.Groups.Add(group);
                }
            }

            // The filter group receives the original helper argument, not the parsed shelper.
            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.FilterLicenses, helper));

            return commands;
        }
        /// <summary>
        /// License detail with only the selected-license group.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseDetail(object helper)
        {
            return new CommandsWrapper()
            {
                GeneralSection =
                {
                    Groups =
                    {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, helper)
                    }
                }
            };
        }

        /// <summary>
        /// License attachments tab. CanModify gates both edit groups: Add needs folder-change
        /// permission and Remove needs a selection. The license group is added whatever the rights.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseDetailAttachments(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareLicensesDetailAttachmentsHelper shelper = helper is SoftwareLicensesDetailAttachmentsHelper ? (SoftwareLicensesDetailAttachmentsHelper)helper : serializer.Deserialize<SoftwareLicensesDetailAttachmentsHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (shelper.CanModify)
            {
                if (shelper.HasAnyDocumentFolderChangePermission)
                {
                    commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseAddDocument));
                }

                if (shelper.AnySelection)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseRemoveDocument));
                }
            }

            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, shelper));

            return commands;
        }

        /// <summary>
        /// License products tab. Without CanModify the layout is empty, including the license group
        /// that the attachments tab always shows.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseDetailProducts(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareLicensesHelper shelper = helper is SoftwareLicensesHelper ? (SoftwareLicensesHelper)helper : serializer.Deserialize<SoftwareLicensesHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (shelper.CanModify)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseAddProduct, shelper));

                if (shelper.SelectedCount > 0)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseAddProductSelected, shelper));
                }

                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, shelper));
            }

            return commands;
        }

        /// <summary>
        /// License assignment tab. It has the same CanModify gating as the products tab, with
        /// assign, selection and license groups.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseDetailAssignment(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareLicensesHelper shelper = helper is SoftwareLicensesHelper ? (SoftwareLicensesHelper)helper : serializer.Deserialize<SoftwareLicensesHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (shelper.CanModify)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseAssignLicense, shelper));

                if (shelper.SelectedCount > 0)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseAssignmentSelected, shelper));
                }

                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, shelper));
            }

            return commands;
        }

        /// <summary>
        /// Related licenses tab. It follows the same CanModify pattern, with new-relation,
        /// selection and license groups.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareLicenseDetailRelatedLicenses(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareLicensesHelper shelper = helper is SoftwareLicensesHelper ? (SoftwareLicensesHelper)helper : serializer.Deserialize<SoftwareLicensesHelper>(helper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (shelper.CanModify)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseNewRelation, shelper));

                if (shelper.SelectedCount > 0)
                {
                    commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseRelatedLicensesSelected, shelper));
                }

                commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenseSelected, shelper));
            }

            return commands;
        }

        /// <summary>
        /// Object software tab. The argument is a typed helper or its JSON. The software and object
        /// groups are always present.
        /// </summary>
        private static CommandsWrapper CommandsForObjectDetailSoftware(object detailHelper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ObjectDetailSoftwareHelper helper = detailHelper is ObjectDetailSoftwareHelper ? (ObjectDetailSoftwareHelper)detailHelper : serializer.Deserialize<ObjectDetailSoftwareHelper>(detailHelper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (helper.IsOnNewPage)
            {
                commands.GeneralSection.Groups.Add(
                    CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.NewTicket,
                        helper.ObjectIds?.FirstOrDefault()));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectDetailSoftware, helper));
            commands.OthersSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ObjectIndex, helper));

            return commands;
        }

        /// <summary>
        /// Software list. Filter and licenses groups get the raw helper argument. The product group
        /// appears only with no detail displayed, a non-zero selection, and a non-null group that
        /// has commands.
        /// </summary>
        private static CommandsWrapper CommandsForSoftwareIndex(object helper)
        {
            CommandsWrapper commands = new CommandsWrapper();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SoftwareHelper shelper = helper is SoftwareHelper ? (SoftwareHelper)helper : serializer.Deserialize<SoftwareHelper>(helper.ToString());

            commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.FilterSoftware, helper));
            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.SoftwareLicenses, helper, true));

            if (!shelper.DetailIsDisplayed && shelper.SelectedId != 0)
            {
                var group = CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductSelected, helper);
                if (group != null && group.Commands.Any())
                {
                    commands.OthersSection.Groups.Add(group);
                }
            }

            return commands;
        }

        /// <summary>
        /// Product objects tab. The objects group needs assign or unassign enabled together with
        /// CanModify; the product group is always shown.
        /// </summary>
        private static CommandsWrapper CommandsForProductDetailObjects(object detailHelper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ProductDetailObjectsHelper helper = detailHelper is ProductDetailObjectsHelper ? (ProductDetailObjectsHelper)detailHelper : serializer.Deserialize<ProductDetailObjectsHelper>(detailHelper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if ((helper.AssignLicense || helper.UnassignLicense) && helper.CanModify)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductDetailObjects, helper));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductSelected, helper));

            return commands;
        }

        private static CommandsWrapper CommandsForProductDetail(object helper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            if (!(helper is SoftwareHelper))
            {
                serializer.Deserialize<SoftwareHelper>(helper.ToString());
            }
            else
            {
                SoftwareHelper shelper = (SoftwareHelper)helper;
            }

            // The product group receives the raw helper argument.
            return new CommandsWrapper()
            {
                GeneralSection = { Groups = {
                        CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductSelected, helper)
                        }

                }
            };
        }

        /// <summary>
        /// Product components tab. The components group needs the certification flag to be false
        /// and CanModify to be true; the product group is always shown.
        /// </summary>
        private static CommandsWrapper CommandsForProductDetailComponents(object detailHelper)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ProductDetailComponentsHelper helper = detailHelper is ProductDetailComponentsHelper ? (ProductDetailComponentsHelper)detailHelper : serializer.Deserialize<ProductDetailComponentsHelper>(detailHelper.ToString());
            CommandsWrapper commands = new CommandsWrapper();

            if (!helper.IsCertifiedByMIMEREX && helper.CanModify)
            {
                commands.GeneralSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductDetailComponents, helper));
            }

            commands.SecondSection.Groups.Add(CommandGroup.GetPredefinedCommandGroup(CommandGroupPredefined.ProductSelected, helper));
            

            return commands;
        }
    }
}
