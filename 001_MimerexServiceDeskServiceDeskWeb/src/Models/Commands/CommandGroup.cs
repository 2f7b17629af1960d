/*
 * Models a group of UI commands as a Command that holds a list of other commands, with settings
 * for how many show at once and whether the group also appears in a row context menu. Most callers
 * obtain a ready-made group through the static GetPredefinedCommandGroup. It dispatches on a
 * CommandGroupPredefined value to a builder method and passes up to two untyped parameters, which
 * each builder reads in its own way. The builders here build Command objects with text, action,
 * controller, route values and icon. NewTicketGroup picks its route from the current person's
 * section rights. RequesterTicketsGroup runs a Dapper count query to label its button.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// Raw value given to the VisibleCommandsCount setter. The getter clamps it, so this field
        /// can hold a number larger than the list. The parameterless constructor sets it to 4,
        /// while the copying constructor leaves it at the int default of 0.
        /// </summary>
        private int _visibleCommandsCount;

        #region Properties

        /// <summary>
        /// Buttons of the group. Each constructor creates an empty list. Object initializers
        /// written as "Commands = { ... }" add to that list, but "Commands = new List..." replaces
        /// it. Because the setter is public, a caller can also set it to null, and the
        /// VisibleCommandsCount getter would then throw.
        /// </summary>
        public ICollection<Command> Commands { get; set; }

        /// <summary>
        /// Set by the bool and copying constructors; the parameterless constructor leaves it false.
        /// </summary>
        public bool ShowInContextMenu { get; set; }

        /// <summary>
        /// Only the copying constructor assigns this, with a default of an empty string there;
        /// groups built with the parameterless constructor keep null.
        /// </summary>
        public string NameForContextMenu { get; set; }
        /// <summary>
        /// Assigned only through the last parameter of the copying constructor, so it is null for
        /// every group built by the other constructors.
        /// </summary>
        public Command FirstCommand { get; set; } //first command from group, mainly important for when there are too many commands to fit on the screen

        /// <summary>
        /// Number of commands to show, never more than the number in Commands. Example: with the
        /// default 4 and 2 commands the getter returns 2, and with 6 commands it returns 4. A
        /// negative stored value is returned unchanged, because it is smaller than any count.
        /// </summary>
        public int VisibleCommandsCount
        {
            // Reads Commands.Count on each call, so the result follows later additions or removals
            // in the list rather than the count at the time of setting.
            get { return (_visibleCommandsCount > Commands.Count) ? Commands.Count : _visibleCommandsCount; }
            // Stores the value without checks; clamping happens only when the value is read.
            set { _visibleCommandsCount = value; }
        }

        /// <summary>
        /// Kind of group; Normal unless the copying constructor is given another type.
        /// </summary>
        public CommandGroupType Type { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Defaults used by most builders: an empty list, type Normal and up to 4 visible commands.
        /// </summary>
        public CommandGroup()
        {
            // Created before VisibleCommandsCount is set, although the setter alone does not read
            // the list; only the getter needs it.
            Commands = new List<Command>();
            Type = CommandGroupType.Normal;
            VisibleCommandsCount = 4;
        }

        /// <summary>
        /// showMultiChoice: the group also shows in the context menu of the selected rows.
        /// </summary>
        public CommandGroup(bool showMultiChoice)
            : this()
        {
            // Runs after this() has set the defaults, so this group keeps Normal type and 4
            // visible commands and only adds the context menu flag.
            ShowInContextMenu = showMultiChoice;
        }

        /// <summary>
        /// Turns a single command into a group that shows with that command's text, function, icon,
        /// controller, action and route values. It does not chain to the parameterless constructor,
        /// so it creates its own list and leaves the visible count field at 0. A null command
        /// throws at the first property read.
        /// </summary>
        public CommandGroup(CommandGroupType type, Command command, bool showInContextMenu = false, string nameForContextMenu = "", Command firstCommand = null)
        {
            // Needed here because this constructor skips this(); without it Commands would stay
            // null and both adding buttons and reading VisibleCommandsCount would fail.
            Commands = new List<Command>();
            // Only these six members are taken from command; other state on the passed command is
            // not transferred to the group.
            base.Text = command.Text;
            base.Function = command.Function;
            base.Icon = command.Icon;
            base.Controller = command.Controller;
            base.Action = command.Action;
            base.RouteVariables = command.RouteVariables;
            // Type comes from the argument here instead of the Normal default used by the other
            // constructors.
            Type = type;
            ShowInContextMenu = showInContextMenu;
            NameForContextMenu = nameForContextMenu;
            FirstCommand = firstCommand;
        }

        #endregion Constructors

        #region GetPredefinedCommandGroup

        /// <summary>
        /// For some predefined commands do not have to set object over and over again
        /// </summary>
        /// <param name="group">Predefined group of commands</param>
        /// <param name="param1">Parameter for some group of commands where is needed (for example object)</param>
        /// <param name="param2">Parameter for some group of commands where is needed (for example section right with form)</param>
        /// <returns></returns>
        public static CommandGroup GetPredefinedCommandGroup(CommandGroupPredefined group, object param1 = null, object param2 = null)
        {
            // Each case calls exactly one builder and returns its group. param1 and param2 are
            // passed through untouched, and many builders take none, one or both of them. Any
            // value without a case, including one added to the enum later, falls to the default
            // and yields an empty group with the parameterless defaults.
            switch (group)
            {
                // Takes no parameters; the route depends on the rights of the current person, read
                // inside the builder.
                case CommandGroupPredefined.NewTicket:
                    return NewTicketGroup();

                case CommandGroupPredefined.SubmitOkAndCancel:
                    return SubmitOkAndCancelGroup();

                // The two TicketIndex variants and TicketsIndexShort forward both parameters,
                // while TicketsIndex below takes none.
                case CommandGroupPredefined.TicketIndex:
                    return TicketIndexGroup(param1, param2);

                case CommandGroupPredefined.TicketIndexShort:
                    return TicketIndexGroupShort(param1, param2);

                case CommandGroupPredefined.TicketsIndexShort:
                    return TicketsIndexGroupShort(param1, param2);

                case CommandGroupPredefined.TicketsIndex:
                    return TicketsIndexGroup();

                case CommandGroupPredefined.AddRelation:
                    return AddRelationGroup();

                case CommandGroupPredefined.EditRelation:
                    return EditRelationGroup();

                case CommandGroupPredefined.Attachment:
                    return AttachmentGroup();

                case CommandGroupPredefined.SubmitOk:
                    return SubmitOkGroup();

                case CommandGroupPredefined.SubmitSend:
                    return SubmitSendGroup();

                // Only param1 is forwarded; any param2 given by the caller is ignored for this
                // group.
                case CommandGroupPredefined.ActEdit:
                    return ActEditGroup(param1);

                case CommandGroupPredefined.SubmitSave:
                    return SubmitSaveGroup();

                case CommandGroupPredefined.Manage:
                    return ManageGroup(param1);

                case CommandGroupPredefined.AdvancedSearch:
                    return AdvancedSearchGroup(param1);

                case CommandGroupPredefined.EditAndDelete:
                    return EditAndDeleteGroup(param1, param2);

                case CommandGroupPredefined.NewKnowledge:
                    return NewKnowledgeGroup();

                case CommandGroupPredefined.NewNewsPost:
                    return NewNewsPostGroup();

                case CommandGroupPredefined.AddToServices:
                    return AddToServicesGroup();

                case CommandGroupPredefined.EditAndSendAndHide:
                    return EditAndSendAndHideGroup(param1, param2);

                case CommandGroupPredefined.AttendanceInsertWorkAndTimeOff:
                    return AttendanceInsertWorkAndTimeOffGroup(param1);

                case CommandGroupPredefined.AttendanceDisposedOvertimes:
                    return AttendanceDisposedOvertimesGroup(param1);

                case CommandGroupPredefined.AddOvertime:
                    return AddOvertimeGroup();

                case CommandGroupPredefined.EditOrRemoveOvertime:
                    return EditOrRemoveOvertimeGroup();

                case CommandGroupPredefined.ObjectIndex:
                    return ObjectIndexGroup(param1);

                case CommandGroupPredefined.AddPerson:
                    return AddPersonGroup();

                case CommandGroupPredefined.SubmitCreate:
                    return SubmitCreateGroup();

                case CommandGroupPredefined.SubmitEdit:
                    return SubmitEditGroup();

                case CommandGroupPredefined.AddSignature:
                    return AddSignatureGroup();

                // The builder name differs from the case name: ApproveOrReject is served by
                // SubmitApproveOrRejectGroup.
                case CommandGroupPredefined.ApproveOrReject:
                    return SubmitApproveOrRejectGroup();

                case CommandGroupPredefined.NewTicketTemplate:
                    return NewTicketTemplateGroup();

                case CommandGroupPredefined.ShowAndEditAndRemoveKnowledge:
                    return ShowAndEditAndRemoveKnowledgeGroup(param1, param2);

                case CommandGroupPredefined.EditAndScheduleAndRemoveTicketTemplate:
                    return EditAndScheduleAndRemoveTicketTemplateGroup(param1, param2);

                case CommandGroupPredefined.EditAndRemoveSignature:
                    return EditAndRemoveSignatureGroup(param1);

                case CommandGroupPredefined.SetOutOfOfficeForPerson:
                    return SetOutOfOfficeForPersonGroup(param1);

                case CommandGroupPredefined.EditSetPswrdAndRemovePerson:
                    return EditSetPswrdAndRemovePersonGroup(param1, param2);

                case CommandGroupPredefined.ShowAndEditAndSend:
                    return ShowAndEditAndSendGroup(param1, param2);

                // param1 selects the script the button runs; UseTemplateGroup compares it with the
                // string "newTicketTemplate".
                case CommandGroupPredefined.UseTemplate:
                    return UseTemplateGroup(param1);

                case CommandGroupPredefined.CopyValues:
                    return CopyValuesGroup();

                // param1 carries the person whose open tickets are counted; a value not above zero
                // yields an empty group.
                case CommandGroupPredefined.RequesterTickets:
                    return RequesterTicketsGroup(param1);

                case CommandGroupPredefined.AddUser:
                    return AddUserGroup();

                case CommandGroupPredefined.SelectedUser:
                    return SelectedUserGroup(param1, param2);

                case CommandGroupPredefined.MultiSelectedUser:
                    return MultiSelectedUserGroup(param1, param2);

                case CommandGroupPredefined.SectionRight:
                    return SectionRightGroup();

                case CommandGroupPredefined.SelectedSectionRight:
                    return SelectedSectionRightGroup(param1);

                case CommandGroupPredefined.MultiSelectedSectionRight:
                    return MultiSelectedSectionRightGroup();

                case CommandGroupPredefined.AddSection:
                    return AddSectionGroup(param1);

                case CommandGroupPredefined.SelectedSection:
                    return SelectedSectionGroup(param1);

                case CommandGroupPredefined.MultiSelectedSection:
                    return MultiSelectedSectionGroup(param1);

                case CommandGroupPredefined.SelectedGroup:
                    return SelectedGroup(param1);

                case CommandGroupPredefined.MultiSelectedGroup:
                    return MultiSelectedGroup();

                case CommandGroupPredefined.NewGroup:
                    return NewGroup();

                case CommandGroupPredefined.AddMember:
                    return AddMemberGroup();

                case CommandGroupPredefined.AddMembership:
                    return AddMembershipGroup(param1);

                case CommandGroupPredefined.DeleteMember:
                    return DeleteMemberGroup();

                case CommandGroupPredefined.AddUserOrRoleRight:
                    return AddUserOrRoleRightGroup();

                case CommandGroupPredefined.SelectedUserOrRoleRight:
                    return SelectedUserOrRoleRightGroup(param1);

                case CommandGroupPredefined.MultiSelectedUserOrRoleRights:
                    return MultiSelectedUserOrRoleRightsGroup();

                case CommandGroupPredefined.ShowAsTreeOrGrid:
                    return ShowAsTreeOrGridGroup(param1);

                case CommandGroupPredefined.ControlHiddenSection:
                    return ControlHiddenSectionGroup(param1);

                case CommandGroupPredefined.CopySection:
                    return CopySectionGroup(param1);

                case CommandGroupPredefined.AddOrganization:
                    return AddOrganizationGroup();

                // Served by OrganizationEditAndRecoverOrRemoveGroup, whose name adds the
                // Organization prefix missing from the case name.
                case CommandGroupPredefined.EditAndRecoverOrRemove:
                    return OrganizationEditAndRecoverOrRemoveGroup(param1, param2);

                case CommandGroupPredefined.AddOpeningHours:
                    return AddOpeningHoursGroup();

                case CommandGroupPredefined.AddWeekOpeningHours:
                    return AddWeekOpeningHoursGroup();

                case CommandGroupPredefined.AddOpeningHoursException:
                    return AddOpeningHoursExceptionGroup();

                case CommandGroupPredefined.EditWeekOpeningHours:
                    return EditWeekOpeningHoursGroup();

                case CommandGroupPredefined.EditOpeningHoursException:
                    return EditOpeningHoursExceptionGroup();

                case CommandGroupPredefined.DeleteWeekOpeningHours:
                    return DeleteWeekOpeningHoursGroup();

                case CommandGroupPredefined.DeleteOpeningHoursException:
                    return DeleteOpeningHoursExceptionGroup();

                case CommandGroupPredefined.AddProcess:
                    return AddProcessGroup();

                case CommandGroupPredefined.EditAndDeleteProcess:
                    return EditAndDeleteProcessGroup(param1);

                case CommandGroupPredefined.AddTicketColumn:
                    return AddTicketColumnGroup();

                case CommandGroupPredefined.DeleteTicketColumn:
                    return DeleteTicketColumnGroup();

                case CommandGroupPredefined.AddIntegratedAuthentication:
                    return AddIntegratedAuthenticationGroup();

                case CommandGroupPredefined.EditIntegratedAuthentication:
                    return EditIntegratedAuthenticationGroup();

                case CommandGroupPredefined.DeleteIntegratedAuthentication:
                    return DeleteIntegratedAuthenticationGroup();

                case CommandGroupPredefined.AddRecivedMessageRule:
                    return AddRecivedMessageRuleGroup();

                case CommandGroupPredefined.EditOrMoveOrRemoveReceivedMessageRule:
                    return EditOrMoveOrRemoveReceivedMessageRuleGroup(param1, param2);

                case CommandGroupPredefined.EditOrRemoveReceivedMessageRule:
                    return EditOrRemoveReceivedMessageRuleGroup(param1);

                case CommandGroupPredefined.RemoveReceivedMessageRules:
                    return RemoveReceivedMessageRulesGroup();

                case CommandGroupPredefined.CreateState:
                    return CreateStateGroup(param1);

                case CommandGroupPredefined.EditAndRemoveOpeningHours:
                    return EditAndRemoveOpeningHoursGroup(param1, param2);

                case CommandGroupPredefined.EnterActivationKey:
                    return EnterActivationKeyGroup();

                case CommandGroupPredefined.AddSla:
                    return AddSlaGroup();

                case CommandGroupPredefined.AddSlaAlertRule:
                    return AddSlaAlertRuleGroup();

                case CommandGroupPredefined.RemoveOrRecoverSla:
                    return RemoveOrRecoverSlaGroup(param1, param2);

                case CommandGroupPredefined.RemoveOrRecoverSlaMultiSelect:
                    return RemoveOrRecoverSlaMultiSelectGroup(param1, param2);

                case CommandGroupPredefined.EditOrRemoveSlaAlertRule:
                    return EditOrRemoveSlaAlertRuleGroup(param1);

                case CommandGroupPredefined.RemoveSlaAlertRulesMultiSelect:
                    return RemoveSlaAlertRulesMultiSelectGroup(param1);

                case CommandGroupPredefined.AddSlasRight:
                    return AddSlasRightGroup();

                case CommandGroupPredefined.DeleteSlasRights:
                    return DeleteSlasRightsGroup(param1);

                case CommandGroupPredefined.AddOrReplaceSectionSlasRight:
                    return AddOrReplaceSectionSlasRightGroup();

                case CommandGroupPredefined.EditOrDeleteSectionSlasRights:
                    return EditOrDeleteSectionSlasRightsGroup(param1);

                case CommandGroupPredefined.DeleteSectionSlasRights:
                    return DeleteSectionSlasRightsGroup(param1);

                case CommandGroupPredefined.ImportOrExportLanguage:
                    return ImportOrExportLanguageGroup();

                case CommandGroupPredefined.DefaultHtmlFontType:
                    return DefaultHtmlFontTypeGroup();

                case CommandGroupPredefined.AddApprovalScheme:
                    return AddApprovalSchemeGroup();

                case CommandGroupPredefined.ApprovalSchemeOperations:
                    return ApprovalSchemeOperationsGroup(param1, param2);

                case CommandGroupPredefined.ApprovalSchemeDetail:
                    return ApprovalSchemeDetailGroup(param1, param2);

                case CommandGroupPredefined.AddApprovalItem:
                    return AddApprovalItemGroup();

                case CommandGroupPredefined.ApprovalItemsOperations:
                    return ApprovalItemsOperationsGroup(param1);

                case CommandGroupPredefined.MoveApprovalItems:
                    return MoveApprovalItemsGroup(param1, param2);


                case CommandGroupPredefined.CreateCustomItem:
                    return CreateCustomItemGroup();

                case CommandGroupPredefined.DeleteCustomItem:
                    return DeleteCustomItemGroup(param1);

                case CommandGroupPredefined.EditAndDeleteCustomItem:
                    return EditAndDeleteCustomItemGroup(param1, param2);


                case CommandGroupPredefined.NewColumnVaue:
                    return NewColumnVaueGroup();

                case CommandGroupPredefined.EditAndRemoveColumnValue:
                    return EditAndRemoveColumnValueGroup();


                case CommandGroupPredefined.MoveColumnValue:
                    return MoveColumnValueGroup(param1);

                case CommandGroupPredefined.EditAct:
                    return EditActGroup(param1, param2);


                case CommandGroupPredefined.SelectedSWProfile:
                    return SelectedSWProfileGroup(param1);

                case CommandGroupPredefined.MultiSelectedSWProfile:
                    return MultiSelectedSWProfileGroup();

                case CommandGroupPredefined.NewSWProfile:
                    return NewSWProfileGroup();

                case CommandGroupPredefined.AddProductOrProfile:
                    return AddProductOrProfileGroup();

                case CommandGroupPredefined.EditProduct:
                    return EditProductGroup();

                case CommandGroupPredefined.RemoveProduct:
                    return RemoveProductGroup();


                case CommandGroupPredefined.NewServer:
                    return NewServerGroup();

                case CommandGroupPredefined.AllowForbidDeleteServers:
                    return AllowForbidDeleteServersGroup(param1, param2);


                case CommandGroupPredefined.SetNetScan:
                    return SetNetScanGroup(param1);

                case CommandGroupPredefined.NewRange:
                    return NewRangeGroup();

                case CommandGroupPredefined.EditRange:
                    return EditRangeGroup();

                case CommandGroupPredefined.DeleteRange:
                    return DeleteRangeGroup();

                // Case and builder names are ordered differently here: TicketActIndex maps to
                // TicketIndexGroupAct with both parameters.
                case CommandGroupPredefined.TicketActIndex:
                    return TicketIndexGroupAct(param1, param2);

                // ActDiary is served by ActFromDiary, which takes only param1.
                case CommandGroupPredefined.ActDiary:
                    return ActFromDiary(param1);

                case CommandGroupPredefined.AddNodeSecurityRight:
                    return AddNodeSecurityRight();

                case CommandGroupPredefined.EditNodeSecurityRight:
                    return EditNodeSecurityRight();

                case CommandGroupPredefined.DeleteNodeSecurityRight:
                    return DeleteNodeSecurityRight();

                case CommandGroupPredefined.AddObject:
                    return AddObjectGroup();

                case CommandGroupPredefined.AssetCheckSettingsIndex:
                    return AssetCheckSettingsIndexGroup();

                case CommandGroupPredefined.AssetCheckView:
                    return AssetCheckViewGroup();

                case CommandGroupPredefined.NewDetectProfile:
                    return NewDetectProfileGroup();

                case CommandGroupPredefined.EditAndDeleteDetectProfile:
                    return EditAndDeleteDetectProfileGroup(param1);

                case CommandGroupPredefined.AddWorkLoad:
                    return AddWorkLoadGroup();

                case CommandGroupPredefined.EditAndDeleteWorkLoad:
                    return EditAndDeleteWorkLoadGroup();

                case CommandGroupPredefined.CreatePeriodicAlert:
                    return CreatePeriodicAlertGroup();

                case CommandGroupPredefined.EditDeleteAndAllowOrForbidPeriodicAlert:
                    return EditDeleteAndAllowOrForbidPeriodicAlertGroup(param1, param2);

                case CommandGroupPredefined.ActKindChooser:
                    return ActKindChooserGroup(param1);

                case CommandGroupPredefined.MoveToStateChooser:
                    return MoveToStateChooserGroup(param1);

                case CommandGroupPredefined.UploadPrintReportTemplate:
                    return UploadPrintReportTemplateGroup();

                case CommandGroupPredefined.EditDeletePrintReportTemplate:
                    return EditDeletePrintReportTemplateGroup(param1);

                // The builder for DownloadAndUploadSection is named
                // DownloadAndUploadSectionSectionGroup.
                case CommandGroupPredefined.DownloadAndUploadSection:
                    return DownloadAndUploadSectionSectionGroup(param1);

                case CommandGroupPredefined.SaveAndExit:
                    return SaveAndExitGroup();

                case CommandGroupPredefined.NewField:
                    return NewFieldGroup();

                case CommandGroupPredefined.ImportSections:
                    return ImportSectionsGroup(param1, param2);

                case CommandGroupPredefined.RemoveAndRestoreTicketTemplate:
                    return RemoveAndRestoreTicketTemplateGroup(param1);

                case CommandGroupPredefined.AddSoftwareLicenseRight:
                    return AddSoftwareLicenseRightGroup();

                case CommandGroupPredefined.EditDeleteSoftwareLicenseRight:
                    return EditDeleteSoftwareLicenseRightGroup(param1);

                // ManageTicketObjects calls a builder of the same name without the Group suffix
                // and forwards both parameters.
                case CommandGroupPredefined.ManageTicketObjects:
                    return ManageTicketObjects(param1, param2);

                case CommandGroupPredefined.AddObjectTicketRelation:
                    return AddObjectTicketRelationGroup();

                case CommandGroupPredefined.RemoveObjectTicketRelation:
                    return RemoveObjectTicketRelationGroup();

                case CommandGroupPredefined.RelatedTemplatesToObject:
                    return RelatedTemplatesToObjectGroup();

                case CommandGroupPredefined.NewTicketObjectRelationSectionList:
                    return NewTicketObjectRelationSectionListGroup(param1);

                case CommandGroupPredefined.NewTicketObjectRelation:
                    return NewTicketObjectRelationGroup();

                case CommandGroupPredefined.OpenObjectDiaryAttachments:
                    return OpenObjectDiaryAttachmentsGroup();

                case CommandGroupPredefined.ShowRelations:
                    return ShowRelationsGroup();

                case CommandGroupPredefined.SaveAsImage:
                    return SaveAsImageGroup();

                case CommandGroupPredefined.LinkDiagramObjectSelected:
                    return LinkDiagramObjectSelectedGroup(param1);

                case CommandGroupPredefined.LinkDiagramEdgeSelected:
                    return LinkDiagramEdgeSelectedGroup(param1);

                case CommandGroupPredefined.ShowWorkflowDiagram:
                    return ShowWorkflowDiagramGroup(param1);

                case CommandGroupPredefined.ShowWorkflowList:
                    return ShowWorkflowListGroup(param1);

                case CommandGroupPredefined.FormKindChooser:
                    return FormKindChooserGroup(param1);
                case CommandGroupPredefined.NewFormEditorOthers:
                    return NewFormEditorOthersGroup(param1, param2);

                case CommandGroupPredefined.EditPropertyValue:
                    return EditPropertyValueGroup(param1, param2);
                case CommandGroupPredefined.CopyObject:
                    return CopyObjectGroup(param1);
                // SelectedObjectTemplateGroup maps to EditObjectTemplateGroup with param1.
                case CommandGroupPredefined.SelectedObjectTemplateGroup:
                    return EditObjectTemplateGroup(param1);

                case CommandGroupPredefined.NewApplication:
                    return NewApplicationGroup();

                case CommandGroupPredefined.ApplicationSelected:
                    return ApplicationSelectedGroup(param1);

                case CommandGroupPredefined.NewScript:
                    return NewScriptGroup();

                case CommandGroupPredefined.SelectedScript:
                    return SelectedScriptGroup();

                case CommandGroupPredefined.EditScript:
                    return EditScriptGroup();

                case CommandGroupPredefined.CodeEditorSave:
                    return CodeEditorSaveGroup();

                case CommandGroupPredefined.AddSccmConnection:
                    return AddSccmConnectionGroup();

                case CommandGroupPredefined.EditDeleteSccmConnection:
                    return EditDeleteSccmConnectionGroup(param1);

                // CreateObject is served by NewObjectGroup.
                case CommandGroupPredefined.CreateObject:
                    return NewObjectGroup();

                case CommandGroupPredefined.AddDocumentFolder:
                    return AddDocumentFolder();

                case CommandGroupPredefined.EditDocumentFolder:
                    return EditDocumentFolder(param1);

                case CommandGroupPredefined.AddDocumentFolderRight:
                    return AddDocumentFolderRightGorup();

                case CommandGroupPredefined.EditDeleteDocumentFolderRight:
                    return EditDeleteDocumentFolderRightGroup(param1);

                // CancelApprovalItem maps to EditApprovalItemGroup, which takes no parameters.
                case CommandGroupPredefined.CancelApprovalItem:
                    return EditApprovalItemGroup();

                case CommandGroupPredefined.ToggleTicketsDisplayMode:
                    return ToggleTicketsDisplayModeGroup(param1);

                case CommandGroupPredefined.ImportExportApplication:
                    return ImportExportApplication(param1, param2);

                case CommandGroupPredefined.NewLinkType:
                    return NewLinkTypeGroup();

                case CommandGroupPredefined.SelectedLinkType:
                    return SelectedLinkTypeGroup(param1, param2);

                case CommandGroupPredefined.NewProperty:
                    return NewPropertyGroup();

                case CommandGroupPredefined.PropertySelected:
                    return PropertySelectedGroup(param1);

                case CommandGroupPredefined.ObjectsIndexBulkActions:
                    return ObjectsIndexBulkActionsGroup(param1);

                case CommandGroupPredefined.SendOrPrintObjectPreview:
                    return SendOrPrintObjectPreviewGroup(param1);

                case CommandGroupPredefined.NewAMIcon:
                    return NewAMIconGroup();

                case CommandGroupPredefined.AMIconSelected:
                    return AMIconSelectedGroup(param1, param2);

                case CommandGroupPredefined.ObjectDetailShowTree:
                    return ObjectDetailShowTreeGroup(param1, param2);

                case CommandGroupPredefined.ChangeMyAssetDisplayMode:
                    return ChangeMyAssetDisplayModeGroup();

                case CommandGroupPredefined.NewRelatedTicketRule:
                    return NewRelatedTicketRuleGroup();

                case CommandGroupPredefined.EditDeleteRelatedTicketRule:
                    return EditDeleteRelatedTicketRuleGroup(param1);

                case CommandGroupPredefined.ObjectIndexShort:
                    return ObjectIndexShortGroup(param1, param2);

                case CommandGroupPredefined.ObjectsDisplayType:
                    return ObjectsDisplayTypeGroup(param1);

                case CommandGroupPredefined.AddPropertySecurity:
                    return AddPropertySecurityGroup();

                case CommandGroupPredefined.EditDeletePropertySecurity:
                    return EditDeletePropertySecurityGroup(param1);

                case CommandGroupPredefined.NewDocument:
                    return NewDocumentGroup();

                case CommandGroupPredefined.DocumentSelected:
                    return DocumentSelectedGroup(param1);

                case CommandGroupPredefined.AddDocumentAttachment:
                    return AddDocumentAttachmentGroup();

                case CommandGroupPredefined.AddRemoveObjectDocument:
                    return AddRemoveObjectDocumentGroup(param1);

                case CommandGroupPredefined.AddRemoveLicenseDocument:
                    return AddRemoveLicenseDocumentGroup(param1);

                case CommandGroupPredefined.ObjectDetailAttachments:
                    return ObjectDetailAttachmentsGroup(param1);

                case CommandGroupPredefined.NewDataQuery:
                    return NewDataQueryGroup();

                case CommandGroupPredefined.SelectedDataQuery:
                    return SelectedDataQueryGroup(param1);

                case CommandGroupPredefined.CodeEditorResults:
                    return CodeEditorResultsGroup();

                case CommandGroupPredefined.AddDataQueryPermission:
                    return AddDataQueryPermissionGroup();

                case CommandGroupPredefined.DeleteDataQueryPermission:
                    return DeleteDataQueryPermissionGroup();

                case CommandGroupPredefined.DataQueryResult:
                    return DataQueryResultGroup(param1, param2);

                case CommandGroupPredefined.MyAssetDisplay:
                    return MyAssetDisplayGroup(param1);

                case CommandGroupPredefined.SectionInheritance:
                    return SectionInheritance(param1);

                case CommandGroupPredefined.DeleteAndAllowOrForbidWebhook:
                    return DeleteAndAllowOrForbidWebhookGroup(param1);
                case CommandGroupPredefined.NewAdvancedSetting:
                    return NewAdvancedSettingGroup();
                case CommandGroupPredefined.ManageAdvancedSettings:
                    return ManageAdvancedSettingsGroup(param1);

                case CommandGroupPredefined.AddProperty:
                    return AddPropertyGroup(param1, param2);

                case CommandGroupPredefined.ManageProperty:
                    return ManagePropertyGroup(param1);

                case CommandGroupPredefined.CreateTemplate:
                    return CreateTemplate();

                case CommandGroupPredefined.FilterLicenses:
                    return FilterLicensesGroup(param1);

                case CommandGroupPredefined.SoftwareLicenseSelected:
                    return SoftwareLicenseSelectedGroup(param1);
                case CommandGroupPredefined.SoftwareLicenseAddDocument:
                    return SoftwareLicenseAddDocumentGroup();

                case CommandGroupPredefined.SoftwareLicenseRemoveDocument:
                    return SoftwareLicenseRemoveDocumentGroup();

                case CommandGroupPredefined.SoftwareLicenseAddProduct:
                    return SoftwareLicenseAddProductGroup();

                case CommandGroupPredefined.SoftwareLicenseAddProductSelected:
                    return SoftwareLicenseAddProductSelectedGroup(param1);

                case CommandGroupPredefined.SoftwareLicenseNewRelation:
                    return SoftwareLicenseNewRelationGroup(param1);

                case CommandGroupPredefined.SoftwareLicenseRelatedLicensesSelected:
                    return SoftwareLicenseRelatedLicensesSelectedGroup(param1);
                case CommandGroupPredefined.ObjectDetailSoftware:
                    return ObjectDetailSoftwareGroup(param1);

                case CommandGroupPredefined.SoftwareLicenseCreate:
                    return SoftwareLicenseCreateGroup(param1);

                case CommandGroupPredefined.SoftwareLicenseAssignLicense:
                    return SoftwareLicenseAssignLicenseGroup();

                case CommandGroupPredefined.SoftwareLicenseAssignmentSelected:
                    return SoftwareLicenseAssignmentSelectedGroup(param1);

                case CommandGroupPredefined.SoftwareLicenses:
                    return SoftwareLicensesGroup(param1, param2);

                case CommandGroupPredefined.FilterSoftware:
                    return FilterSoftwareGroup(param1);

                case CommandGroupPredefined.AddNewApplicationAccount:
                    return AddNewApplicationAccountGroup();

                case CommandGroupPredefined.ProductDetailObjects:
                    return ProductDetailObjectsGroup(param1);

                case CommandGroupPredefined.ProductDetailComponents:
                    return ProductDetailComponentsGroup(param1);

                case CommandGroupPredefined.ProductSelected:
                    return ProductSelectedGroup(param1);

                // Fallback for unmatched values: the caller gets a usable but empty group instead
                // of null, so rendering code can still read Commands and VisibleCommandsCount.
                default:
                    return new CommandGroup();
            }
        }

        #endregion GetPredefinedCommandGroup

        #region Predefined command group

        /// <summary>
        /// Builds a group with a single primary "new ticket" button. People who are solver team
        /// members in any section, or who hold the solver team manager role in any section, get the
        /// New action on the Ticket controller. Everyone else gets the SectionCatalog action on the
        /// NewTicket controller.
        /// </summary>
        public static CommandGroup NewTicketGroup()
        {
            CommandGroup result = new CommandGroup();
            // This first Command is always replaced by one of the two branches below, so its own
            // settings never reach the result.
            Command commandAdd = new Command();
            // Both checks use PersonPrincipal.CurrentPersonId, so the result depends on who is
            // signed in and cannot be cached across users.
            if (PersonRights.IsAnySectionSolverTeamMember(PersonPrincipal.CurrentPersonId)
                || PersonRights.IsAnySectionRoleMember(PersonPrincipal.CurrentPersonId, PersonRights.SectionRoles.rsrSectionSolverTeamManager)
                )
            {
                //controlers/action for team member
                commandAdd = new Command(Localization.NewTicket, "New", "Ticket", null, new CommandIcon(null, "CirclePlus", ""));
            }
            else
            {
                //controlers/action for requester
                commandAdd = new Command(Localization.NewTicket, "SectionCatalog", "NewTicket", null, new CommandIcon(null, "CirclePlus", ""));
            }
            // Set after the branch so both route choices are marked as the primary command.
            commandAdd.PrimaryCommand = true;
            // Replaces the CirclePlus icon given to the constructor in both branches, so every new
            // ticket button ends with the Add icon.
            commandAdd.Icon = new CommandIcon(null, "Add", "");

            result.Commands.Add(commandAdd);
            return result;
        }

        /// <summary>
        /// Builds the button row for a custom form from the first button of two other builders.
        /// param1 is the person id passed on to RequesterTicketsGroup, and param2 supplies the
        /// Class value through ToString, so a null param2 throws. No case of the switch above calls
        /// this method.
        /// </summary>
        public static CommandGroup CustomFormBaseGroup(object param1, object param2)
        {
            // Commands is replaced here by a new list, so the list created by the parameterless
            // constructor is discarded. When RequesterTicketsGroup yields no button,
            // FirstOrDefault returns null and that entry is left out of the list.
            return new CommandGroup
            {
                Commands = new List<Command>
                {
                    UseTemplateGroup(string.Empty).Commands.FirstOrDefault(),
                    RequesterTicketsGroup(param1).Commands.FirstOrDefault(),
                }.Where(c => c != null).ToList(),
                Class = param2.ToString(),
            };
        }

        /// <summary>
        /// Returns a group with one Use template button whose onclick script depends on param1. The
        /// action and controller are empty, so the button carries its behaviour only in the onclick
        /// string.
        /// </summary>
        public static CommandGroup UseTemplateGroup(object param1)
        {
            CommandGroup result = new CommandGroup();
            // String.Equals with an object argument is true only when param1 is a string equal in
            // value. For example, "newTicketTemplate" takes the else branch, while null, an empty
            // string or any non-string value takes this branch.
            if (!"newTicketTemplate".Equals(param1))
            {
                // Used for the general case, including the empty string passed by
                // CustomFormBaseGroup; it calls selectTemplate() with no arguments.
                result.Commands.Add(new Command(Localization.UseTemplate, "", "", null, "usetemplatesbutton", "onclick=selectTemplate();", new CommandIcon(null, "ChartTemplate", "")));
            }
            else
            {
                // Only the exact value "newTicketTemplate" reaches this call, which passes two
                // nulls to selectTicketTemplate.
                result.Commands.Add(new Command(Localization.UseTemplate, "", "", null, "usetemplatesbutton", "onclick=selectTicketTemplate(null,null);", new CommandIcon(null, "ChartTemplate", "")));
            }
            return result;
        }

        /// <summary>
        /// The collection initializer adds to the list the constructor created, so the defaults
        /// (Normal type, 4 visible) stay in place.
        /// </summary>
        public static CommandGroup CopyValuesGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.CopyValues, "", "", null, "", "onclick=copyValues();", new CommandIcon(null, "Copy", ""))
                }
            };
        }

        /// <summary>
        /// Returns a group with one button that shows how many open tickets the person has, or an
        /// empty group when the id from param is not above zero. The count is read from the
        /// database on every call.
        /// </summary>
        public static CommandGroup RequesterTicketsGroup(object param)
        {
            CommandGroup result = new CommandGroup();
            // Stays 0 if the query returns no row, which gives a label ending in " (0)".
            int ticketsCount = 0;
            // Guards both the query and the button, so an id of 0 or less adds nothing.
            // CustomFormBaseGroup then drops the missing entry through FirstOrDefault and its null
            // filter.
            if (GetIntFromObject(param) > 0)
            {
                // The scope is disposed at the end of the using block, right after the single
                // query, so it is not held while the button is built.
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    // Counts distinct tickets that are neither resolved nor removed, where the
                    // person is either the ticket's user or a request participant. UNION drops
                    // duplicate ids, so a ticket where the person is both user and participant is
                    // counted once. The outer count(*) then runs over that merged set.
                    var queryCount = @"
                        select count(*) from (
                            select iHdTicketId
                            from tHdTicket THD
                            where THD.liHdTicketUserPersonId = @personId and THD.dHdTicketResolved is null and THD.dHdTicketRemoved is null
                            UNION 
                            select iHdTicketId
                            from TicketRequestParticipant TRP
                            join tHdTicket THD on TRP.TicketId = THD.iHdTicketId
                            where TRP.PersonId = @personId and THD.dHdTicketResolved is null and THD.dHdTicketRemoved is null
                        ) cnt";
                    // Dapper binds personId as a parameter and runs within the scope's
                    // transaction. FirstOrDefault gives 0 if no row comes back, although count(*)
                    // normally returns exactly one row.
                    ticketsCount = scope.Connection.Query<int>(queryCount, new { personId = GetIntFromObject(param) }, scope.Transaction).FirstOrDefault();
                }

                // The label appends the count in brackets, for example "… (4)". The route passes
                // the same person id as id to the RequesterTickets action of the Tickets
                // controller, and showForSolver lets solvers see the button.
                result.Commands.Add(new Command(Localization.RequesterTickets + " (" + ticketsCount.ToString() + ")", "RequesterTickets", "Tickets", new { id = GetIntFromObject(param) }, "requesterticketsbutton", "", new CommandIcon(null, "ContactInfo", ""), showForSolver: true));
            }
            // Without a positive id the group has no commands but still carries the constructor
            // defaults.
            return result;
        }

        /// <summary>
        /// One button for the Create action on the User controller. Setting both ShowForSolver and
        /// ShowForAdmin marks it for solvers and admins, unlike most builders here, which leave
        /// those flags as the Command defaults.
        /// </summary>
        public static CommandGroup AddUserGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.NewUser, "Create", "User", null, new CommandIcon(null, "CirclePlus", "")) { ShowForSolver = true, ShowForAdmin = true }
                }
            };
        }

        /// <summary>
        /// Same shape as AddUserGroup, but it points to the CreateApplicationAccount action on the
        /// User controller. The same two visibility flags are set.
        /// </summary>
        public static CommandGroup AddNewApplicationAccountGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.NewApplicationAccount, "CreateApplicationAccount", "User", null, new CommandIcon(null, "CirclePlus", "")) { ShowForSolver = true, ShowForAdmin = true }
                }
            };
        }

        #endregion Predefined command group
    }
}
