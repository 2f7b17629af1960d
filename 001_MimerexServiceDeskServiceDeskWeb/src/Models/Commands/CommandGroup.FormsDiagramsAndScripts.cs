/*
 * Builds the toolbar and context-menu command groups used by several screens: ticket state
 * changes, form editing, print report templates, software license rights, workflow views, asset
 * objects and link diagrams, applications and scripts, configuration manager connections, document
 * folders and approvals. Each static factory takes its inputs as plain objects, converts them with
 * GetIntFromObject, GetBoolFromObject or bool parsing, and returns a CommandGroup whose commands
 * carry either inline onclick JavaScript or a controller action and route values. Some factories
 * consult the current person's ticket or global roles, module activation, or database lookups
 * before adding a command. Chooser groups mark one option as selected and copy its text into
 * VariableText. A null result means the caller shows nothing.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Person = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Person;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// Returns a chooser of the states the ticket can move to, plus a "don't change" option, or
        /// null when the current person lacks every listed ticket role, an approval is running, or
        /// no state is available.
        /// </summary>
        public static CommandGroup MoveToStateChooserGroup(object actHelper)
        {
            // The caller must pass an ActNewHelper. The 'as' cast gives null for any other object,
            // and the next statement then throws on helper.TicketId.
            var helper = actHelper as ActNewHelper;

            bool isApprovalInProgress = Database.tHdTicket.ApprovalInProgress(helper.TicketId);
            // The last argument is true only when the selected act kind id equals 1. The approval
            // flag read just above is passed in and is also tested below.
            var helperParam = new MoveToNextStateHelper(helper.TicketId, isApprovalInProgress, helper.SelectedActKindId == 1);

            var group = new CommandChooserGroup("move-to-state-chooser-command", Localization.ChangeStatus, string.Empty, new CommandIcon(IconName: "NavigateForward"));

            bool isCurrentState = false;
            var pp = PersonPrincipal.Current.LocalIdentity.Details;

            // The three roles are combined into one flag value and checked against this ticket for
            // the current identity.
            if (pp.HaveTicketRole(helper.TicketId, roles: tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver)
                && !isApprovalInProgress
                && helperParam.AvailableStates.Any())
            {

                foreach (TicketState st in helperParam.AvailableStates)
                {
                    // A separator is drawn under the last state and under the state matching
                    // LastStateId when ShowSeparator is set. For example, with states 3, 5 and 8,
                    // LastStateId 5 and ShowSeparator true, separators appear under 5 and 8.
                    bool showSeparatorLine = helperParam.AvailableStates.Last().id == st.id || (st.id == helperParam.LastStateId && helperParam.ShowSeparator);

                    bool selected = helper.SelectedStateId == st.id;
                    // Stays true once any state matches the selected id. The "don't change" option
                    // below is preselected only when no state matched.
                    isCurrentState |= selected;

                    // The flag is passed to the client script for states whose behavior is
                    // AssignedTo.
                    bool isSecondState = st.TicketStateBehaviorId == (int)TicketStateBehavior.BehaviorId.AssignedTo;

                    // The chooser caption follows the selected state. It keeps its earlier value
                    // when no state matches.
                    group.VariableText = selected ? st.LocalizedState : group.VariableText;

                    // bool.ToString() yields "True" or "False", so it is lowered to produce a
                    // JavaScript literal. For example, state 7 with AssignedTo behavior yields
                    // newact('changeState',7, true).
                    group.Commands.Add(new CommandOption(st.LocalizedState, null, $"$('.act-action').newact('changeState',{st.id}, {isSecondState.ToString().ToLower()})", selected, showIcon: false, showSeparator: showSeparatorLine));
                }

                // State id 0 with false tells the client to leave the status as it is. This option
                // is selected when SelectedStateId is not among the available states.
                group.Commands.Add(new CommandOption(Localization.DontChangeState, null, "$('.act-action').newact('changeState',0, false)", !isCurrentState, false, string.Empty));

                return group;
            }

            return null; // dont show
        }

        /// <summary>
        /// A single command that clicks the hidden element #uploadPrintReportTemplates, so the
        /// upload goes through that element's own handler.
        /// </summary>
        public static CommandGroup UploadPrintReportTemplateGroup()
        {
            // The collection initializer adds to the Commands instance the constructor creates. It
            // relies on that collection already existing.
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.UploadTemplate, "", "", null, "", "onclick=$('#uploadPrintReportTemplates').click();", new CommandIcon(IconName: CommandIcon.CirclePlus), needPersons: true, needTicket: true)
                }
            };
        }

        /// <summary>
        /// Edit appears only for a positive template id and navigates to the PrintReportTemplate
        /// controller's Edit action with that id. Remove is always offered and runs
        /// deletePrintReportTemplates().
        /// </summary>
        public static CommandGroup EditDeletePrintReportTemplateGroup(object param1)
        {
            var group = new CommandGroup(true);

            var templateId = GetIntFromObject(param1);
            var commands = new List<Command>();

            if (templateId > 0)
            {
                commands.Add(new Command(Localization.Edit, "Edit", "PrintReportTemplate", new { id = templateId }, new CommandIcon(IconName: CommandIcon.Edit), needPersons: true, needTicket: true));
            }

            commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deletePrintReportTemplates();", new CommandIcon(IconName: CommandIcon.Delete)));

            // ToList copies the local list, so the group gets its own list, which replaces
            // whatever Commands the constructor created.
            group.Commands = commands.ToList();
            return group;
        }

        /// <summary>
        /// A single command that asks the form editor plugin on #new-form-editor to save and leave.
        /// </summary>
        public static CommandGroup SaveAndExitGroup()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command(Localization.SaveAndExit, "", "", null, null, "onclick=$('#new-form-editor').newFormEditor(null,'saveAndExit');", new CommandIcon(IconName: CommandIcon.Accept))
                }
            };
        }

        /// <summary>
        /// Clicks the editor's new-field button, so the button's own handler creates the field.
        /// </summary>
        public static CommandGroup NewFieldGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.AddField, "", "", null, "", "onclick=$('.new-form-editor-new-button').click();", new CommandIcon(IconName: CommandIcon.CirclePlus))
                }
            };
        }

        /// <summary>
        /// A single upload command that calls the client importSections().
        /// </summary>
        public static CommandGroup ImportSectionsGroup(object param1, object param2)
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.Upload, "", "", null, "", $"onclick=importSections();", new CommandIcon(IconName: CommandIcon.Import))
                }
            };
        }

        /// <summary>
        /// Offers one Add command that calls addSoftwareLicenseRight() in the page.
        /// </summary>
        public static CommandGroup AddSoftwareLicenseRightGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.Add, "", "", null,  "", "onclick = addSoftwareLicenseRight();", new CommandIcon(IconName: CommandIcon.CirclePlus), needPersons: true, needTicket: true)
                }
            };
        }

        /// <summary>
        /// This uses the same pattern as the print template group. Edit is added only for a
        /// positive rule id, and Delete is always added.
        /// </summary>
        public static CommandGroup EditDeleteSoftwareLicenseRightGroup(object param1)
        {
            CommandGroup group = new CommandGroup(true);

            var rightAllocationRuleId = GetIntFromObject(param1);
            var commands = new List<Command>();

            if (rightAllocationRuleId > 0)
            {
                commands.Add(new Command(Localization.Edit, "", "", null,  "", "onclick = editSoftwareLicenseRight();", new CommandIcon(IconName: CommandIcon.Edit), needPersons: true, needTicket: true));
            }

            commands.Add((new Command(Localization.Delete, "", "", null, "", $"onclick=removeSoftwareLicenseRights();", new CommandIcon(IconName: CommandIcon.Delete))));

            group.Commands = commands.ToList();
            return group;
        }

        /// <summary>
        /// Holds one command that loads the workflow diagram through loadWorkflowDiagram().
        /// </summary>
        public static CommandGroup ShowWorkflowDiagramGroup(object param1)
        {
            var group = new CommandGroup(true);

            GetIntFromObject(param1);

            group.Commands.Add(new Command(Localization.ShowDiagram, "", "", null, "", $"onclick=loadWorkflowDiagram();", new CommandIcon(IconName: CommandIcon.VisioDiagram)));

            return group;
        }

        /// <summary>
        /// Holds one command that switches to the workflow list through loadWorkflowList(). It uses
        /// a named icon rather than a CommandIcon constant.
        /// </summary>
        public static CommandGroup ShowWorkflowListGroup(object param1)
        {
            var group = new CommandGroup(true);

            GetIntFromObject(param1);

            group.Commands.Add(new Command(Localization.ShowList, "", "", null, "", $"onclick=loadWorkflowList();", new CommandIcon(IconName: "BulletedList2")));

            return group;
        }

        /// <summary>
        /// Returns null unless param2 converts to true. Otherwise it returns a group, which may be
        /// empty, holding a Remove command when the ticket has object nodes or its user person has
        /// a node.
        /// </summary>
        public static CommandGroup ManageTicketObjects(object param1, object param2)
        {
            var hasTicketObjectNodes = GetBoolFromObject(param2);

            // Returning early here skips the node lookup when there is neither a ticket id nor a
            // node flag.
            if (param1 == null && !hasTicketObjectNodes)
            {
                return null;
            }

            CommandGroup group = new CommandGroup(true);
            var ticketId = GetIntFromObject(param1);

            var nodes = TicketNode.GetNodes(ticketId);

            if (!hasTicketObjectNodes)
            {
                return null;
            }

            // With nodes present, Remove is added directly. Otherwise the ticket is loaded, and
            // Remove is added only if its user person maps to a non-zero node id.
            if (nodes.Count() > 0)
            {
                // Returning false from the inline handler stops the browser's default action for
                // the click.
                group.Commands.Add(new Command(Localization.RemoveObject, "", "", null, "", $"onclick=removeObjects();return(false);", new CommandIcon(IconName: CommandIcon.Delete)));

            }
            else
            {
                var ticket = Database.tHdTicket.Get(ticketId);

                // default(int) is 0, so any non-zero node id for the ticket's user person enables
                // removal.
                if (Person.GetUserNodeId(ticket.liHdTicketUserPersonId) != default(int))
                {
                    group.Commands.Add(new Command(Localization.RemoveObject, "", "", null, "", $"onclick=removeObjects();return(false);", new CommandIcon(IconName: CommandIcon.Delete)));
                }
            }

            return group;
        }

        /// <summary>
        /// Builds a two-option chooser between the built-in form editor and a custom form URL,
        /// selected according to isEditorShown.
        /// </summary>
        public static CommandGroup FormKindChooserGroup(object isEditorShown)
        {
            // bool.Parse accepts only "True" or "False" in any letter case. Any other text throws
            // FormatException, and a null argument throws on ToString().
            var helperOnePar = bool.Parse(isEditorShown.ToString());

            var group = new CommandChooserGroup("act-kind-chooser-command", string.Empty, string.Empty, new CommandIcon(IconName: CommandIcon.ContextMenu));

            group.Commands.Add(new CommandOption(Localization.FormEditor, new CommandIcon(IconName: CommandIcon.ContextMenu), $"$('#new-form-editor').newFormEditor(true,'changeType');", helperOnePar));
            group.Commands.Add(new CommandOption(Localization.CustomFormURL, new CommandIcon(IconName: CommandIcon.ContextMenu), $"$('#new-form-editor').newFormEditor(false,'changeType');", !helperOnePar));

            // The two options are complementary, so exactly one is selected and VariableText
            // always receives its text here.
            if (group.Commands.Any(x => ((CommandOption)x).Selected))
            {
                group.VariableText = group.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
            }

            return group;
        }

        /// <summary>
        /// When the editor is shown, the default-template command is always added. The Javascript
        /// command is added only for a non-zero step type and when either activation holds. The
        /// Process command depends only on a non-zero step type.
        /// </summary>
        public static CommandGroup NewFormEditorOthersGroup(object typeId, object isEditorShown)
        {
            var group = new CommandGroup(true);
            var newStepTypeId = GetIntFromObject(typeId);

            if (bool.Parse(isEditorShown.ToString()))
            {
                // The object initializer sets a tooltip on this command only.
                group.Commands.Add(new Command(Localization.DefaultTemplate, "", "", null, "", $"onclick=$('#new-form-editor').newFormEditor(null,'setTicketTemplateShowModal');", new CommandIcon(IconName: CommandIcon.ChartTemplate))
                {
                    Tooltip = Localization.SetDefaultValues
                });

                if (newStepTypeId != 0)
                {
                    if (ActivationHelper.IsSdCustomAppsActivated || ActivationHelper.IsSDAdvancedWorkflowActivated)
                    {
                        group.Commands.Add(new Command(Localization.Javascript, "", "", null, "", $"onclick=$('#new-form-editor').newFormEditor(null,'openJavascriptPopup');", new CommandIcon(IconName: CommandIcon.ChartTemplate)));
                    }
                }
            }

            if (newStepTypeId != 0)
            {
                // The command targets the Process controller's Index action with the step type id.
                // Its click handler carries a '#placeholder#' token and is flagged with
                // putUrlIntoJSFunction.
                group.Commands.Add(new Command(Localization.Process, "Index", "Process", new { id = GetIntFromObject(newStepTypeId) }, null, $"openPopup(event, '#placeholder#',false);", new CommandIcon(IconName: CommandIcon.VisioDiagram), putUrlIntoJSFunction: true));
            }

            group.VisibleCommandsCount = 0;

            return group;
        }

        /// <summary>
        /// Always holds one command calling tabDetailHelper.editPropertyValue(). Neither parameter
        /// changes the result.
        /// </summary>
        public static CommandGroup EditPropertyValueGroup(object param1, object param2)
        {
            var group = new CommandGroup(true);

            group.Commands.Add(new Command(Localization.EditValue, "", "", null, "", $"onclick=tabDetailHelper.editPropertyValue()", new CommandIcon(IconName: CommandIcon.CodeEdit)));

            return group;
        }

        /// <summary>
        /// Adds one command that links a ticket to the object through
        /// tabDetailHelper.addTicketRelation().
        /// </summary>
        public static CommandGroup AddObjectTicketRelationGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.AddTicket, "", "", null, "", $"onclick=tabDetailHelper.addTicketRelation();", new CommandIcon(IconName: CommandIcon.Link))
                }
            };
        }

        /// <summary>
        /// Holds one command that removes the selected ticket relation through
        /// tabDetailHelper.removeTicketRelation().
        /// </summary>
        public static CommandGroup RemoveObjectTicketRelationGroup()
        {
            var group = new CommandGroup(true);

            group.Commands.Add(new Command(Localization.RemoveRequest, "", "", null, "", $"onclick=tabDetailHelper.removeTicketRelation();", new CommandIcon(IconName: CommandIcon.Delete)));

            return group;
        }

        /// <summary>
        /// Opens the templates related to the object through tabDetailHelper.relatedTemplates().
        /// </summary>
        public static CommandGroup RelatedTemplatesToObjectGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.RelatedTemplates, "", "", null, "", $"onclick=tabDetailHelper.relatedTemplates();", new CommandIcon(IconName: CommandIcon.ChartTemplate))
                }
            };
        }

        /// <summary>
        /// optionModel must be a NewTicketObjectsViewModel. Otherwise the cast yields null and
        /// reading ObjectId throws. The same model is handed to the partial view that renders the
        /// options, and the toolbar entry is hidden for persons who are only requesters.
        /// </summary>
        public static CommandGroup NewTicketObjectRelationSectionListGroup(object optionModel)
        {
            var viewmodel = optionModel as NewTicketObjectsViewModel;

            return new CommandWithCustomOption(Localization.NewTicket, new CommandIcon(IconName: CommandIcon.AddTo), "New", "Ticket", new { objects = viewmodel.ObjectId }, "~/Views/AM/Object/_NewTicketCommandSectionList.cshtml", optionModel,
                showCommandInToolBar: !Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPerson.IsOnlyRequester());
        }

        /// <summary>
        /// Starts a new ticket for the object through tabDetailHelper.newTicket().
        /// </summary>
        public static CommandGroup NewTicketObjectRelationGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.NewTicket, "", "", null, "", $"onclick=tabDetailHelper.newTicket();", new CommandIcon(IconName: CommandIcon.AddTo))
                }
            };
        }

        /// <summary>
        /// Opens a diary attachment through tabDetailHelper.openAttachment().
        /// </summary>
        public static CommandGroup OpenObjectDiaryAttachmentsGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.OpenAttachment, "", "", null, "", $"onclick=tabDetailHelper.openAttachment();", new CommandIcon(IconName: CommandIcon.Attach))
                }
            };
        }

        /// <summary>
        /// Each call creates an ObjectRelationService and loads the relation types as the model for
        /// the _RelationTypes partial view.
        /// </summary>
        public static CommandGroup ShowRelationsGroup()
        {
            return new CommandWithCustomOption(Localization.RelationTypes, new CommandIcon(IconName: CommandIcon.View), "", "", null,
                    "~/Views/AM/LinkDiagram/_RelationTypes.cshtml", new ObjectRelationService().GetRelationTypes());
        }


        /// <summary>
        /// Asks the linkDiagram plugin on #cy to export the diagram as an image.
        /// </summary>
        public static CommandGroup SaveAsImageGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.SaveAsImage, "", "", null, "", $"onclick=$('#cy').linkDiagram('saveAsImage');", new CommandIcon(IconName: CommandIcon.Save))
                }
            };
        }

        /// <summary>
        /// Add-object and add-relation commands, and the context-menu flag, are given only to asset
        /// management admins or holders of the AssetRelationsManagers global role. Anyone else gets
        /// an empty group.
        /// </summary>
        public static CommandGroup LinkDiagramObjectSelectedGroup(object objectId)
        {
            CommandGroup group = new CommandGroup();

            if (PersonPrincipal.CurrentPerson.IsAMAdmin() || Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRoles(tPerson.GlobalRoles.AssetRelationsManagers))
            {
                group.Commands.Add(new Command(Localization.AddObject, "", "", null, "", $"onclick=$('#cy').linkDiagram('createRelation');", new CommandIcon(IconName: CommandIcon.CirclePlus)));
                group.Commands.Add(new Command(Localization.AddRelation, "", "", null, "", $"onclick=$('#cy').linkDiagram('drawRelation');", new CommandIcon(IconName: CommandIcon.AddLink)));

                group.ShowInContextMenu = true;
            }

            return group;
        }

        /// <summary>
        /// The edge id must parse as an integer. For example, "17" passes and "e17" yields an empty
        /// group. A null edgeId throws on ToString().
        /// </summary>
        public static CommandGroup LinkDiagramEdgeSelectedGroup(object edgeId)
        {
            CommandGroup group = new CommandGroup();

            int edgeIdInt;
            if (int.TryParse(edgeId.ToString(), out edgeIdInt))
            {
                // This applies the same role check as for selected objects before offering edit
                // and remove for the relation.
                if (PersonPrincipal.CurrentPerson.IsAMAdmin() || Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRoles(tPerson.GlobalRoles.AssetRelationsManagers))
                {
                    group.Commands.Add(new Command(Localization.Edit, "", "", null, "", $"onclick=$('#cy').linkDiagram('editRelation');", new CommandIcon(IconName: CommandIcon.Edit)));
                    group.Commands.Add(new Command(Localization.Remove, "", "", null, "", $"onclick=$('#cy').linkDiagram('removeRelation');", new CommandIcon(IconName: CommandIcon.Delete)));

                    group.ShowInContextMenu = true;
                }
            }

            return group;
        }

        /// <summary>
        /// Adds one command that starts a new application through gridHelper.newApplication().
        /// </summary>
        public static CommandGroup NewApplicationGroup()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command(Localization.NewApplication, "", "", null, "", $"onclick=gridHelper.newApplication()", new CommandIcon(IconName: CommandIcon.CirclePlus))
                }
            };
        }

        /// <summary>
        /// Falls back to a fresh ApplicationsHelper when the parameter is not one, so its default
        /// property values decide the commands.
        /// </summary>
        public static CommandGroup ApplicationSelectedGroup(object helperParam)
        {
            var helper = helperParam as ApplicationsHelper ?? new ApplicationsHelper();

            CommandGroup group = new CommandGroup(true);

            // Uncertified applications get an Edit entry that expands into Properties and Scripts.
            // Certified ones get no edit entry at all.
            if (!helper.IsCertified)
            {
                var commands = new List<Command>();

                commands.Add(new Command(Localization.Properties, "", "", null, "", $"onclick=gridHelper.editApplication()", new CommandIcon(IconName: CommandIcon.Edit)));
                commands.Add(new Command(Localization.Scripts, "", "", null, "", $"onclick=onclick=gridHelper.editScriptsApplication()", new CommandIcon(IconName: CommandIcon.Edit)));

                group.Commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(IconName: CommandIcon.Edit), commands));
            }

            // Remove is offered in every case.
            group.Commands.Add(new Command(Localization.Remove, "", "", null, "", $"onclick=gridHelper.deleteApplication()", new CommandIcon(IconName: CommandIcon.Delete)));

            // An enabled application gets Forbid. A disabled one gets Allow only if either module
            // is activated or the application is certified, so a disabled certified application
            // always gets Allow.
            if (helper.IsEnabled)
            {
                group.Commands.Add(new Command(Localization.Forbid, "", "", null, "", $"onclick=gridHelper.allowApplication(false)", new CommandIcon(IconName: CommandIcon.Blocked)));
            }
            else if (Mimerex.API.Common.Activation.IsModuleActivated(Mimerex.Global.ModuleInfo.ModuleId.ServiceDeskCustomApps) || Mimerex.API.Common.Activation.IsModuleActivated(Global.ModuleInfo.ModuleId.ServiceDeskCapability) || helper.IsCertified)
            {
                group.Commands.Add(new Command(Localization.Allow, "", "", null, "", $"onclick=gridHelper.allowApplication(true)", new CommandIcon(IconName: CommandIcon.Completed)));
            }

            return group;
        }

        /// <summary>
        /// Adds one command that creates a script through gridHelper.newScript().
        /// </summary>
        public static CommandGroup NewScriptGroup()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command (Localization.NewScript, "", "", null, "", $"onclick=gridHelper.newScript()", new CommandIcon(IconName: CommandIcon.CirclePlus))
                }
            };
        }

        /// <summary>
        /// Holds edit and remove commands for the selected script in the grid.
        /// </summary>
        public static CommandGroup SelectedScriptGroup()
        {
            return new CommandGroup(true)  
            {
                Commands =
                {
                    new Command (Localization.Edit, "", "", null, "", $"onclick=gridHelper.editScript()", new CommandIcon(IconName: CommandIcon.Edit)),
                    new Command (Localization.Remove, "", "", null, "", $"onclick=gridHelper.deleteScript()", new CommandIcon(IconName: CommandIcon.Delete))
                }
            };
        }

        /// <summary>
        /// Holds compile-and-save plus rename for the open script. The save command carries the
        /// "save-loader" CSS class.
        /// </summary>
        public static CommandGroup EditScriptGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.CompileAndSave, "", "", null, "", $"onclick=editHelper.saveScript()", new CommandIcon(IconName: CommandIcon.CheckMark)) { Class="save-loader" },
                    new Command(Localization.Rename, "", "", null, "", $"onclick=editHelper.renameScript()", new CommandIcon(IconName: CommandIcon.Edit))
                }
            };
        }

        /// <summary>
        /// Adds one save command, with the same "save-loader" class, that calls a page-level
        /// saveScript().
        /// </summary>
        public static CommandGroup CodeEditorSaveGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.Save, "", "", null, "", $"onclick=saveScript()", new CommandIcon(IconName: CommandIcon.CheckMark)) { Class="save-loader" }
                }
            };
        }

        /// <summary>
        /// Adds one command that creates a connection through gridHelper.newSccmConnection().
        /// </summary>
        public static CommandGroup AddSccmConnectionGroup()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command(Localization.NewConnection, "", "", null, "", $"onclick = gridHelper.newSccmConnection();", new CommandIcon(IconName: CommandIcon.CirclePlus), needPersons: true, needTicket: true)
                }
            };
        }

        /// <summary>
        /// Edit is offered only for a positive connection id. Remove, which calls
        /// deleteSccmConnections(), is always offered.
        /// </summary>
        public static CommandGroup EditDeleteSccmConnectionGroup(object param1)
        {
            CommandGroup group = new CommandGroup(true);

            var connectionId = GetIntFromObject(param1);
            var commands = new List<Command>();

            if (connectionId > 0)
            {
                commands.Add(new Command(Localization.Edit, "", "", null, "", $"onclick = gridHelper.editSccmConnection();", new CommandIcon(IconName: CommandIcon.Edit), needPersons: true, needTicket: true));
            }

            commands.Add((new Command(Localization.Remove, "", "", null, "", $"onclick = gridHelper.deleteSccmConnections();", new CommandIcon(IconName: CommandIcon.Delete))));

            group.Commands = commands.ToList();
            return group;
        }

        /// <summary>
        /// Builds one combined entry that has a default new-object command and a drop-down with new
        /// object and CSV import, all aimed at the assetObjectsTree plugin on .treeContainer.
        /// </summary>
        public static CommandGroup NewObjectGroup()
        {
            var group = new CommandGroup(true);
            var commands = new List<Command>();

            var defaultCommand = new Command(Localization.NewObject, "", "", null, "", $"$('.treeContainer').assetObjectsTree('NewObject');", new CommandIcon(IconName: CommandIcon.CirclePlus));

            commands.Add(new Command(Localization.NewObject, "", "", null, "", $"onclick=$('.treeContainer').assetObjectsTree('NewObject');", new CommandIcon(IconName: CommandIcon.CirclePlus)));
            commands.Add(new Command(Localization.LoadCSV, "", "", null, "", $"onclick=$('.treeContainer').assetObjectsTree('ImportCSV');", new CommandIcon(IconName: CommandIcon.CirclePlus)));

            group.Commands.Add(new RollableAndClickableCommand(Localization.NewObject, new CommandIcon(IconName: CommandIcon.CirclePlus), commands, defaultCommand, Localization.NewObject, null));

            return group;
        }

        /// <summary>
        /// Adds one command that asks the assetObjectsTree plugin to create a template.
        /// </summary>
        public static CommandGroup CreateTemplate()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command(Localization.NewTemplate, "", "", null, "", $"onclick=$('.treeContainer').assetObjectsTree('NewTemplate');", new CommandIcon(IconName: CommandIcon.CirclePlus))
                }
            };
        }

        /// <summary>
        /// A null or empty table name gives an empty CommandGroup instead of a chooser.
        /// </summary>
        public static CommandGroup ToggleTicketsDisplayModeGroup(object tableName)
        {
            if (tableName != null)
            {
                string gridTableName = tableName.ToString();
                if (!String.IsNullOrEmpty(gridTableName))
                {
                    var group = new CommandChooserGroup("display-type-chooser-command", string.Empty, string.Empty, new CommandIcon(IconName: CommandIcon.IntersectShape));

                    // The stored setting is a nullable bool, and a missing value falls back to
                    // false, which selects the table view.
                    var isTiles = TableViewSettings.GetDisplaySettings(gridTableName) ?? false;

                    // Interpolating a bool writes "True" or "False", so the client receives
                    // toggleTicketsDisplayMode('True') or toggleTicketsDisplayMode('False') as
                    // strings.
                    group.Commands.Add(new CommandOption(Localization.Tiles, onClick: $"onclick=toggleTicketsDisplayMode('{true}');", selected: isTiles, showIcon: true));
                    group.Commands.Add(new CommandOption(Localization.Table, onClick: $"onclick=toggleTicketsDisplayMode('{false}');", selected: !isTiles, showIcon: true));

                    // Tiles and Table are complementary, so one is always selected and its text
                    // becomes the chooser caption.
                    if (group.Commands.Any(x => ((CommandOption)x).Selected))
                    {
                        group.VariableText = group.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
                    }

                    return group;
                }
            }
            return new CommandGroup();
        }

        /// <summary>
        /// Adds one command that creates a folder through gridHelper.addDocumentFolder().
        /// </summary>
        public static CommandGroup AddDocumentFolder()
        {
            return new CommandGroup  
            {
                Commands =
                {
                    new Command(Localization.NewFolder, "", "", null, "", $"onclick=gridHelper.addDocumentFolder();", new CommandIcon(IconName: CommandIcon.CirclePlus))
                }
            };
        }

        /// <summary>
        /// When param1 converts to 1, an Edit entry expands into Properties and Security. Remove is
        /// added in every case.
        /// </summary>
        public static CommandGroup EditDocumentFolder(object param1)
        {
            CommandGroup group = new CommandGroup(true);
            var commands = new List<Command>();

            var commandsRight = new List<Command>();
            if (GetIntFromObject(param1) == 1)
            {
                commandsRight.Add(new Command(Localization.Properties, "", "", null, "", $"onclick=gridHelper.editDocumentFolder();"));
                commandsRight.Add(new Command(Localization.Security, "", "", null, "", $"onclick=gridHelper.documentFolderRights();", needTicket: true));

                commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(IconName: CommandIcon.Edit), commandsRight));
            }

            commands.Add(new Command(Localization.Remove, "", "", null, "", $"onclick=gridHelper.deleteDocumentFolder();", new CommandIcon(IconName: CommandIcon.Delete)));

            group.Commands = commands.ToList();

            return group;
        }

        /// <summary>
        /// Holds one command that creates a folder right through gridHelper.createFolderRight().
        /// </summary>
        public static CommandGroup AddDocumentFolderRightGorup()
        {
            var group = new CommandGroup(true);

            group.Commands.Add(new Command(Localization.NewRight, "", "", null, "", $"onclick=gridHelper.createFolderRight();", new CommandIcon(IconName: CommandIcon.CirclePlus)));

            return group;
        }

        /// <summary>
        /// Only link type 1 gets an Edit command. Remove is always present.
        /// </summary>
        public static CommandGroup EditDeleteDocumentFolderRightGroup(object param1)
        {
            Int32 linkType = CommandGroup.GetIntFromObject(param1);

            CommandGroup group = new CommandGroup(true);

            if (linkType == 1)
            {
                group.Commands.Add(new Command(Localization.Edit, "", "", null, "", $"onclick=gridHelper.editFolderRight();", new CommandIcon(IconName: CommandIcon.Edit)));
            }

            group.Commands.Add(new Command(Localization.Remove, "", "", null, "", $"onclick=gridHelper.deleteFolderRight();", new CommandIcon(IconName: CommandIcon.Delete)));

            return group;
        }

        /// <summary>
        /// Holds one command that cancels the selected approval items.
        /// </summary>
        public static CommandGroup EditApprovalItemGroup()
        {
            return new CommandGroup(true)  
            {
                Commands =
                {
                    new Command(Localization.CancelApproval, "", "", null, "", $"onclick=cancelApprovalItems();", new CommandIcon(IconName: CommandIcon.UserRemove))
                }
            };
        }

        /// <summary>
        /// Export appears for a non-zero application id. Upload appears unless inDetail parses as
        /// true.
        /// </summary>
        public static CommandGroup ImportExportApplication(object appId, object inDetail)
        {
            CommandGroup group = new CommandGroup(true);

            if (CommandGroup.GetIntFromObject(appId) != 0)
            {
                group.Commands.Add(new Command(Localization.Export, "", "", null, "", $"onclick=gridHelper.exportApplication();", new CommandIcon(IconName: CommandIcon.Export)));
            }

            // A null inDetail gives a null string, so TryParse fails and leaves the flag false.
            // Text such as "yes" also fails to parse, so Upload is shown in both cases, while
            // "True" hides it.
            Boolean.TryParse(inDetail?.ToString(), out Boolean ifInDetail);
            if (!ifInDetail)
                group.Commands.Add(new Command(Localization.Upload, "", "", null, "", $"onclick=gridHelper.importApplication();", new CommandIcon(IconName: CommandIcon.Import)));

            return group;
        }
    }
}
