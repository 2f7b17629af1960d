/*
 * Builds the command groups (toolbar buttons, rollable menus and option choosers) that the Service
 * Desk web pages show for section administration, rights, tickets, objects, forms, knowledge,
 * news, attachments and attendance. Every method is a static factory that returns a fresh
 * CommandGroup filled with Command objects. A command either routes to a controller action with
 * route values or carries an inline onclick JavaScript handler. Parameters arrive untyped: as
 * helper objects, JSON strings from the client, booleans or ids. Which commands appear depends on
 * the helper's flags, on the current person's roles and on the AdminSectionShowedAsGrid user
 * setting. Many methods hand the choice to Command.GetCommandFor with a CommandsFor key, and
 * several drop its "FILLER" markers.
 */
using Mimerex.API.AM.Model;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// param1 goes through JavaScriptStringEncode before it is placed inside the single-quoted
        /// JavaScript literal, so quotes or backslashes in the value cannot end the string early
        /// and break the handler. A null param1 throws when ToString is called.
        /// </summary>
        public static CommandGroup DeleteSectionSlasRightsGroup(object param1)
        {
            return new CommandGroup(true)
            {
                Commands = 
                {
                    new Command(ServiceDeskWebApp.Resources.Localization.Delete, "", "", null, "", "onclick=removeSectionSlasRights('" + HttpUtility.JavaScriptStringEncode(param1.ToString()) + "');", new CommandIcon(null, "Delete")),
                }
            };
        }

        /// <summary>
        /// Export routes to the ExportLanguages action of the Settings controller, while import is
        /// handled on the client by importLanguage(). Both commands pass the same
        /// "dont-show-shimmer" string argument.
        /// </summary>
        public static CommandGroup ImportOrExportLanguageGroup()
        {
            return new CommandGroup()
            {
                Commands = 
                {
                    new Command(ServiceDeskWebApp.Resources.Localization.DownloadDocumentForTranslation, "ExportLanguages", "Settings", null, "dont-show-shimmer", "", new CommandIcon(null, "Export")),
                    new Command(ServiceDeskWebApp.Resources.Localization.ImportTranslation, "", "", null, "dont-show-shimmer", "onclick=importLanguage();", new CommandIcon(null, "Import")),
                }
            };
        }

        /// <summary>
        /// One command that calls the client-side restoreDefaultTextFont() handler; no server route
        /// is involved.
        /// </summary>
        public static CommandGroup DefaultHtmlFontTypeGroup()
        {
            return new CommandGroup()
            {
                Commands =
                {
                    new Command(ServiceDeskWebApp.Resources.Localization.RestoreDefaultTextFont, "", "", null, "", "onclick=restoreDefaultTextFont();", new CommandIcon(null, "Settings")),
                }
            };
        }

        
        /// <summary>
        /// param1 must be a SectionsHelper. The as-cast gives null for any other type, and the
        /// first property read then throws a NullReferenceException.
        /// </summary>
        public static CommandGroup SelectedSectionGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup(true);
            SectionsHelper sectionHelper = param1 as SectionsHelper;
            List<Command> list = new List<Command>();
            // A section with a positive TargetSectionId that is not the home page gets a single
            // Edit command routed to Section/Edit. Every other case builds the rollable Edit menu
            // in the else branch.
            if (sectionHelper.TargetSectionId > 0 && !sectionHelper.HomePage)
            {
                list.Add(new Command(ServiceDeskWebApp.Resources.Localization.Edit, "Edit", "Section", new { id = sectionHelper.SelectedSectionId }, new CommandIcon(null, "Edit"), true, true));
            }
            else
            {
                // The rollable sub-menu is assembled here. For example, a home page that is not a
                // folder gets FormForNewTicket, ServiceRequesters and ServiceTeam but no
                // Properties.
                List<Command> list2 = new List<Command>();
                if (!sectionHelper.HomePage)
                {
                    list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.Properties, "Edit", "Section", new { id = sectionHelper.SelectedSectionId }, new CommandIcon(null, "Edit"), true, true));
                }
                // Folders get no new-ticket form command. Non-folders route to
                // EditFieldsForNewTicketFormInit with processId fixed at -1.
                if (!sectionHelper.Folder)
                {
                    list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.FormForNewTicket, "EditFieldsForNewTicketFormInit", "Section", new { sectionId = sectionHelper.SelectedSectionId, processId = -1 }, new CommandIcon(null, "Edit"), true, true));
                }
                // ServiceRequesters and ServiceTeam are added on every path through this branch,
                // so the rollable menu always has at least these two entries.
                list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.ServiceRequesters, "SectionSlas", "Slas", new { sectionId = sectionHelper.SelectedSectionId }, new CommandIcon(null, "Edit"), true, true));
                list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.ServiceTeam, "SectionRights", "Rights", new { sectionId = sectionHelper.SelectedSectionId }, new CommandIcon(null, "Edit"), true, true));
                list.Add(new RollableCommand(ServiceDeskWebApp.Resources.Localization.Edit, new CommandIcon(null, "Edit"), list2));
            }
            // The home page never gets Restore or Remove. A removed home page fails this test,
            // falls into the admin branch, and is then stopped by the inner HomePage check.
            if (sectionHelper.SectionRemoved && !sectionHelper.HomePage)
            {
                // Restore and Remove call the same removeOrRecoverSection handler: false is passed
                // here and true in the Remove command below.
                list.Add(new Command(ServiceDeskWebApp.Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=removeOrRecoverSection(" + sectionHelper.SelectedSectionId + ",false);", new CommandIcon(null, "RemoveFromTrash")));
            }
            else if (PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
            {
                if (!sectionHelper.HomePage)
                {
                    // Remove is offered only to admins or settings managers, and only for sections
                    // that are not flagged as removed.
                    list.Add(new Command(ServiceDeskWebApp.Resources.Localization.Remove, "", "", null, "", "onclick=removeOrRecoverSection(" + sectionHelper.SelectedSectionId + ",true);", new CommandIcon(null, "Delete")));
                }
            }
            commandGroup.Commands = list.ToList<Command>();
            return commandGroup;
        }

        /// <summary>
        /// param1 is a JSON string. It is deserialized into a SectionsHelper and then serialized
        /// again, so the four rights and requesters handlers below get the serializer's own output
        /// as an inline object literal instead of the raw input text.
        /// </summary>
        public static CommandGroup MultiSelectedSectionGroup(object param1)
        {
            JavaScriptSerializer jsonDeserializer = new JavaScriptSerializer();
            var sectionHelper = jsonDeserializer.Deserialize<SectionsHelper>(param1.ToString());
            string sectionHelperJson = jsonDeserializer.Serialize(sectionHelper);

            CommandGroup commandGroup = new CommandGroup(true);
            bool folderSelected = false;
            // Each selected id is checked with tHdSection.IsItSectionFolder. The loop does not
            // break, so every id is checked even after a folder has been found. A null SelectedIds
            // throws here.
            foreach (int id in sectionHelper.SelectedIds)
            {
                if (tHdSection.IsItSectionFolder(id))
                {
                    folderSelected = true;
                }
            }
            // If any selected section is a folder, only a plain multi-edit is offered. This
            // matches the single-selection rule that folders get no new-ticket form command.
            if (folderSelected)
            {
                commandGroup.Commands.Add(new Command(ServiceDeskWebApp.Resources.Localization.Edit, "", "", null, "", "onclick=sectionHelper.editMultiple();", new CommandIcon(null, "Edit")));
            }
            else
            {
                List<Command> list2 = new List<Command>();
                list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.Edit, "", "", null, "", "onclick=sectionHelper.editMultiple();", new CommandIcon(null, "Edit")));
                list2.Add(new Command(ServiceDeskWebApp.Resources.Localization.FormForNewTicket, "", "", null, "", "onclick=sectionHelper.editFieldsForNewTicketForm();", new CommandIcon(null, "Edit")));
                commandGroup.Commands.Add(new RollableCommand(ServiceDeskWebApp.Resources.Localization.Edit, new CommandIcon(null, "Edit"), list2));
            }
            // The four rights and requesters commands are added whatever was selected, each
            // embedding the re-serialized helper JSON as the handler argument.
            commandGroup.Commands.Add(new Command(ServiceDeskWebApp.Resources.Localization.RewriteRights, "", "", null, "", "onclick=replaceMultipleSectionsRights(" + sectionHelperJson + ");", new CommandIcon(null, "Shield")));
            commandGroup.Commands.Add(new Command(ServiceDeskWebApp.Resources.Localization.DeleteRights, "", "", null, "", "onclick=removeMultipleSectionsRightsForSection(" + sectionHelperJson + ");", new CommandIcon(null, "BlockedSite")));
            commandGroup.Commands.Add(new Command(ServiceDeskWebApp.Resources.Localization.RewriteRequesters, "", "", null, "", "onclick=replaceSlasRightsForSection(" + sectionHelperJson + ");", new CommandIcon(null, "Contact")));
            commandGroup.Commands.Add(new Command(ServiceDeskWebApp.Resources.Localization.RemoveRequesters, "", "", null, "", "onclick=removeSlasRightsForSection(" + sectionHelperJson + ");", new CommandIcon(null, "UserRemove")));
            // Both branches add exactly one Edit entry before the four commands above, so the five
            // set here equals the total command count.
            commandGroup.VisibleCommandsCount = 5;

            return commandGroup;
        }

        /// <summary>
        /// Accepts either an ObjectDetailPropertiesHelper or its JSON string. If the as-cast fails,
        /// the argument's ToString() text is deserialized instead.
        /// </summary>
        public static CommandGroup CopyObjectGroup(object detailHelper)
        {
            CommandGroup group = new CommandGroup(true);
            ObjectDetailPropertiesHelper helper = detailHelper as ObjectDetailPropertiesHelper;
            if (helper == null)
            {
                JavaScriptSerializer jsonDeserializer = new JavaScriptSerializer();
                helper = jsonDeserializer.Deserialize<ObjectDetailPropertiesHelper>(detailHelper.ToString()); //when it comes from js as a stringified object
            }

            // With multiple objects selected, the group is returned empty and no right check is
            // made.
            if (helper.MultipleSelection)
                return group;

            // Only the first class id and the first object id are used. FirstOrDefault yields 0 on
            // an empty list, so with no object ids OId is 0 and Copy is not offered.
            bool isSpecial = ObjectClass.IsSpecial(helper.ClassIds.FirstOrDefault());
            bool isSection = (helper.ClassIds.FirstOrDefault() == 2); 
            int OId = helper.ObjectIds.FirstOrDefault();
            // The Paste right is checked against OId even when it is 0, before any of the Paste
            // conditions below are tested.
            bool findRight = API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, OId, API.AM.Model.ObjectRight.Right.Paste);
            
            // Copy requires a positive object id whose first class is not special according to
            // ObjectClass.IsSpecial.
            if (OId > 0 && !isSpecial) 
            {
                group.Commands.Add(new Command(Resources.Localization.CopySection, "", "", null, "", "onclick=$('.treeContainer').assetObjectsTree('CopyObject');", new Models.Commands.CommandIcon(null, "Copy")));
            }
            // Paste requires three things: the Paste right, a non-null CopiedObjectId, and a first
            // class id other than 2.
            if (findRight)
            {
                if (helper.CopiedObjectId != null)
                {
                    if (!isSection)
                    {
                        group.Commands.Add(new Command(Resources.Localization.Paste, "", "", null, "", "onclick=$('.treeContainer').assetObjectsTree('PasteObject');", new Models.Commands.CommandIcon(null, "Paste")));
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Same helper-or-JSON input handling as CopyObjectGroup. Multiple selection gives an empty
        /// group.
        /// </summary>
        public static CommandGroup EditObjectTemplateGroup(object detailHelper)
        {
            CommandGroup group = new CommandGroup(true);
            ObjectDetailPropertiesHelper helper = detailHelper as ObjectDetailPropertiesHelper;
            if (helper == null)
            {
                JavaScriptSerializer jsonDeserializer = new JavaScriptSerializer();
                helper = jsonDeserializer.Deserialize<ObjectDetailPropertiesHelper>(detailHelper.ToString()); //when it comes from js as a stringified object
            }

            if (helper.MultipleSelection)
                return group;
            
            // The Edit template command appears when at least one object id is present. A null
            // ObjectIds list throws here.
            if (helper.ObjectIds.Count > 0)
            {
                group.Commands.Add(new Command(Resources.Localization.Edit, "", "", null, "", "onclick=objectCommands.objectCommands('editTemplate');", new Models.Commands.CommandIcon(null, "Edit")));
            }
                
            return group;
        }

        public static CommandGroup AddUserOrRoleRightGroup()
        {
            return new CommandGroup
            {
                Commands = 
                {
                    new Command(Resources.Localization.Add, "", "", null, "", "onclick=createUserOrRoleRight();", new Models.Commands.CommandIcon(null, "CirclePlus"))
                }
            };
        }

        /// <summary>
        /// param1 is converted with Command.GetIntFromObject. Only a positive id produces the
        /// Delete command, and that id is written straight into the removeUserOrRoleRight call.
        /// </summary>
        public static CommandGroup SelectedUserOrRoleRightGroup(object param1)
        {
            CommandGroup group = new CommandGroup(true);
            int id = Command.GetIntFromObject(param1);
            if (id > 0)
            {
                group.Commands.Add(new Command(Resources.Localization.Delete, "", "", null, "", "onclick=removeUserOrRoleRight(" + id + ");", new CommandIcon(null, "Delete")));
            }
            return group;
        }

        public static CommandGroup MultiSelectedUserOrRoleRightsGroup()
        {
            return new CommandGroup
            {
                Commands = 
                {
                    new Command(Resources.Localization.Delete, "", "", null, "", "onclick=removeMultipleRights();", new CommandIcon(null, "Delete")),
                }
            };
        }
        
        /// <summary>
        /// Builds a chooser with two options, Tree and Table. The option whose value matches
        /// AdminSectionShowedAsGrid is marked Selected.
        /// </summary>
        public static CommandGroup ShowAsTreeOrGridGroup(object param1)
        {
            CommandChooserGroup commandChooserGroup = new CommandChooserGroup("display-type-chooser-command",
                string.Empty,
                string.Empty,
                new CommandIcon(null, "IntersectShape"));
            bool getFromParam1;
            // TryParse leaves getFromParam1 false for text that is not a boolean. "True" and
            // "true" both parse as true.
            bool.TryParse(param1.ToString(), out getFromParam1);
            // A true param1 forces the grid setting on. Nothing in this method ever sets it back
            // to false.
            if (getFromParam1 && CurrentUserSettings.AdminSectionShowedAsGrid.Value != true)
            {
                CurrentUserSettings.AdminSectionShowedAsGrid.Value = true;
            }

            // string.Format writes the boolean as "False" or "True", so the client receives
            // showAsTreeOrGrid(null,'False') or showAsTreeOrGrid(null,'True') as a string
            // argument.
            commandChooserGroup.Commands.Add(new CommandOption(Resources.Localization.Tree, null,
                string.Format("onclick=showAsTreeOrGrid(null,'{0}');", false), CurrentUserSettings.AdminSectionShowedAsGrid.Value == false, true));
            commandChooserGroup.Commands.Add(new CommandOption(Resources.Localization.Table, null,
                string.Format("onclick=showAsTreeOrGrid(null,'{0}');", true), CurrentUserSettings.AdminSectionShowedAsGrid.Value == true, true));
            // The chooser's VariableText becomes the text of the first selected option. If no
            // option is selected, VariableText is left as it was.
            if (commandChooserGroup.Commands.Any(x => ((CommandOption)x).Selected))
            {
                commandChooserGroup.VariableText = commandChooserGroup.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
            }
            return commandChooserGroup;
        }

        /// <summary>
        /// Builds its command only when the grid setting is true; the double negation reads as
        /// Value == true. Otherwise an empty group is returned.
        /// </summary>
        public static CommandGroup ControlHiddenSectionGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup();
            if (!(CurrentUserSettings.AdminSectionShowedAsGrid.Value != true))
            {
                bool getFromParam1;
                bool.TryParse(param1.ToString(), out getFromParam1);
                // A true param1 gives the ShowRemoved label and a false or unparsable one gives
                // HideRemoved. Both call showRemoved(), so the client handler does the toggling.
                if (getFromParam1)
                {
                    commandGroup.Commands.Add(new Command(Resources.Localization.ShowRemoved, "", "", null, "", "onclick=showRemoved();", new CommandIcon(null, "Hide2")));
                }
                else
                {
                    commandGroup.Commands.Add(new Command(Resources.Localization.HideRemoved, "", "", null, "", "onclick=showRemoved();", new CommandIcon(null, "Hide3")));
                }
            }
            return commandGroup;
        }

        /// <summary>
        /// Commands appear only in grid mode. ShowInContextMenu is still set to true when the group
        /// is empty. param1 is read as a SectionsHelper only in grid mode, so a wrong type throws
        /// only then.
        /// </summary>
        public static CommandGroup CopySectionGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup();
            if (!(CurrentUserSettings.AdminSectionShowedAsGrid.Value != true))
            {
                SectionsHelper sectionHelper = param1 as SectionsHelper;
                // Copy needs exactly one selected section that is not removed.
                if (!sectionHelper.SectionRemoved && sectionHelper.SelectedCount == 1)
                {
                    commandGroup.Commands.Add(new Command(Resources.Localization.CopySection, "", "", null, "", "onclick=copySection();", new CommandIcon(null, "Copy")));
                }
                // Paste is allowed when no section is selected or the selected one is not removed,
                // and only if the helper's Paste flag is set.
                if (sectionHelper.SelectedSectionId == null || !sectionHelper.SectionRemoved)
                {
                    if (sectionHelper.Paste)
                    {
                        commandGroup.Commands.Add(new Command(Resources.Localization.Paste, "", "", null, "", "onclick=pasteSection();", new CommandIcon(null, "Paste")));
                    }
                }
            }
            commandGroup.ShowInContextMenu = true;
            return commandGroup;
        }

        /// <summary>
        /// Export and Upload are offered only when zero or one section is selected; larger
        /// selections give an empty group. It is still flagged to show in the context menu.
        /// </summary>
        public static CommandGroup DownloadAndUploadSectionSectionGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup();
            SectionsHelper sectionHelper = param1 as SectionsHelper;
            if (sectionHelper.SelectedCount == 0 || sectionHelper.SelectedCount == 1)
            {
                commandGroup.Commands.Add(new Command(Resources.Localization.Export, "", "", null, "", "onclick=downloadSection();", new CommandIcon(null, "Export")));
                commandGroup.Commands.Add(new Command(Resources.Localization.Upload, "", "", null, "", "onclick=uploadSection();", new CommandIcon(null, "Import")));

            }
            commandGroup.ShowInContextMenu = true;
            return commandGroup;
        }

        /// <summary>
        /// Commands from GetCommandFor may contain "FILLER" markers. They are removed from the
        /// list, and the number of commands before the first marker becomes VisibleCommandsCount.
        /// For example, [A, B, FILLER, C] gives Commands [A, B, C] with VisibleCommandsCount 2;
        /// with no marker, every command counts as visible.
        /// </summary>
        public static CommandGroup TicketIndexGroup(object param1, object param2)
        {
            CommandGroup commandGroup = new CommandGroup(true);
            List<Command> tmpCommands = Command.GetCommandFor(Command.CommandsFor.TicketIndex, param1, param2).ToList();
            commandGroup.Commands = tmpCommands.Where(coms => coms.Action != "FILLER").ToList();
            commandGroup.VisibleCommandsCount = tmpCommands.TakeWhile(com => com.Action != "FILLER").Count();

            return commandGroup;
        }

        /// <summary>
        /// param1 must be a TicketIndexHelper. The ticket details are loaded by TicketId, and that
        /// model, not the helper, is what GetCommandFor receives.
        /// </summary>
        public static CommandGroup TicketIndexGroupShort(object param1, object param2)
        {
			var detailHelper = (param1 as TicketIndexHelper);
			var ticketDetail = TicketDetailsModel.Get(detailHelper.TicketId);
            string text = Resources.Localization.ThisRequest;
			// The IsInObjects check runs second, so it overrides the relation-ticket text when
			// both flags are set.
			if(detailHelper.IsRelationTicket)
            {
				text = Resources.Localization.SelectedLinkedTickets;
			}
			if (detailHelper.IsInObjects)
			{
				text = Resources.Localization.SelectedRequests;
			}

			var icon = new CommandIcon(null, "ContextMenu");
			// Only relation tickets switch the menu icon from ContextMenu to CheckList.
			if (detailHelper.IsRelationTicket)
            {
				icon.FabricIconName = "CheckList";
			}
			var main = new Command(text, icon, false);
			var commandGroup = new CommandGroup(CommandGroupType.Rollable, main, false);
            List<Command> tmpCommands = Command.GetCommandFor(Command.CommandsFor.TicketIndex, ticketDetail, param2).ToList();
            // "FILLER" markers are removed, but unlike TicketIndexGroup no VisibleCommandsCount is
            // set here.
            commandGroup.Commands = tmpCommands.Where(coms => coms.Action != "FILLER").ToList();
			// Only menus that are not for relation tickets get the relation-tab-main-ticket-menu
			// class.
			if (!detailHelper.IsRelationTicket)
			{
				commandGroup.Class = "relation-tab-main-ticket-menu";
			}
			return commandGroup;
        }

        public static CommandGroup TicketsIndexGroupShort(object param1, object param2)
        {
            // param2 is unboxed to bool: true shows SelectedRequests and false shows
            // SelectedLinkedTickets. A null param2 or one that is not a boxed bool throws.
            var main = new Command((bool)param2 ? Resources.Localization.SelectedRequests : Resources.Localization.SelectedLinkedTickets, new CommandIcon(null, "CheckList"), false);
            return new CommandGroup(CommandGroupType.Rollable, main, true)
            {
                Commands = Command.GetCommandFor(Command.CommandsFor.CommandsForActions, param1, null).ToList()
            };
        }

        /// <summary>
        /// VisibleCommandsCount is the smaller of the command count and 4. For example, 6 commands
        /// give 4, and 3 commands give 3.
        /// </summary>
        public static CommandGroup TicketsIndexGroup()
        {
            CommandGroup commandGroup = new CommandGroup(true);
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.CommandsForActions, null, null).ToList();
            commandGroup.VisibleCommandsCount = commandGroup.Commands.Count < 4 ? commandGroup.Commands.Count : 4;
            return commandGroup;
        }

        /// <summary>
        /// The relation, submit, edit, manage and search groups that follow only take their
        /// commands from GetCommandFor with the matching CommandsFor key, passing their parameters
        /// through.
        /// </summary>
        public static CommandGroup AddRelationGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.AddTicketRelations, null, null).ToList();
            return commandGroup;
        }

		/// <summary>
		/// Unlike AddRelationGroup, this group is built with the true constructor argument.
		/// </summary>
		public static CommandGroup EditRelationGroup()
		{
			CommandGroup commandGroup = new CommandGroup(true);
			commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.EditTicketRelations, null, null).ToList();
			return commandGroup;
		}

		public static CommandGroup SubmitOkGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitOk, null, null).ToList();
            return commandGroup;
        }

        public static CommandGroup SubmitOkAndCancelGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            // Union drops any Cancel command that compares equal to an OK command already taken,
            // using Command's equality. The OK commands keep their places ahead of Cancel.
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitOk, null, null)
                .Union(Command.GetCommandFor(Command.CommandsFor.Cancel, null, null)).ToList();

            return commandGroup;
        }

        public static CommandGroup SubmitSendGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitSend, null, null).ToList();
            return commandGroup;
        }

        public static CommandGroup SubmitEditGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitEdit, null, null).ToList();
            return commandGroup;
        }

        public static CommandGroup SubmitCreateGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitCreate, null, null).ToList();
            return commandGroup;
        }

        /// <summary>
        /// param is forwarded as the first parameter of GetCommandFor for ActEdit.
        /// </summary>
        public static CommandGroup ActEditGroup(object param)
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.ActEdit, param, null).ToList();
            return commandGroup;
        }

        public static CommandGroup SubmitSaveGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitSave, null, null).ToList();
            return commandGroup;
        }

        public static CommandGroup SubmitApproveOrRejectGroup()
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.SubmitApproveOrReject, null, null).ToList();
            return commandGroup;
        }

        public static CommandGroup ManageGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.Manage, param1, null).ToList();
            return commandGroup;
        }

        public static CommandGroup AdvancedSearchGroup(object param1)
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.AdvancedSearch, param1, null).ToList();
            return commandGroup;
        }

        /// <summary>
        /// Both parameters are forwarded to GetCommandFor, and the group is built with the true
        /// constructor argument.
        /// </summary>
        public static CommandGroup EditAndDeleteGroup(object param1, object param2)
        {
            var group = new CommandGroup(true);
            group.Commands = Command.GetCommandFor(Command.CommandsFor.EditAndDelete, param1, param2).ToList();
            return group;
        }

        public static CommandGroup EditAndSendAndHideGroup(object param1, object param2)
        {
            CommandGroup commandGroup = new CommandGroup();
            commandGroup.Commands = Command.GetCommandFor(Command.CommandsFor.EditAndSendAndHide, param1, param2).ToList();
            return commandGroup;
        }
        /// <summary>
        /// Routes to the New action of the Knowledge controller. It has no onclick handler.
        /// </summary>
        public static CommandGroup NewKnowledgeGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewKnowledge, "New", "Knowledge", null, "", "", new CommandIcon(null,"CirclePlus"), true, true)
                }
            };
        }

        /// <summary>
        /// Routes to the New action of the News controller through the shorter Command constructor.
        /// </summary>
        public static CommandGroup NewNewsPostGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewNewsPost, "New", "News", null, new CommandIcon(null, "CirclePlus"), true)
                }
            };
        }

        /// <summary>
        /// The cloud-link option appears only when SharePoint links are enabled and the current
        /// person IsFromAad. Otherwise a single Attachment button opens the file picker directly.
        /// </summary>
        public static CommandGroup AttachmentGroup()
        {
            CommandGroup group = new CommandGroup();

            if (DbProperty.SharepointLinksEnabled && PersonPrincipal.CurrentPerson.IsFromAad)
            {
                List<Command> commands = new List<Command>();
                // Browsing clicks the hidden input inside .fileinput-button, the same input the
                // plain Attachment button uses. Both sub-commands keep their icons in the
                // collapsed state.
                commands.Add(new Command(Resources.Localization.BrowseThisComputer, "", "", null, "", "onclick=$('.fileinput-button').children('input').click();", new CommandIcon(null, "Devices3", "collapsed-command-fabric")) { ShowIconInCollapsedState = true });
                commands.Add(new Command(Resources.Localization.InsertLinkToCloudFile, "", "", null, "", "onclick=$('.insert-link-command').click();", new CommandIcon(null, "Cloud", "collapsed-command-fabric")) { ShowIconInCollapsedState = true });

                group.Commands.Add(new RollableCommand(Resources.Localization.Attachment, new CommandIcon(null, "Attach"), commands));
            }
            else
            {
                group.Commands.Add(new Command(Resources.Localization.Attachment, "", "", null, "", "onclick=$('.fileinput-button').children('input').click();", new CommandIcon(null, "Attach")));
            }

            return group;
        }

        public static CommandGroup AttendanceInsertWorkAndTimeOffGroup(object param)
        {
            CommandGroup commandGroup = new CommandGroup(true);
            // The explicit cast throws for a non-AttendanceModel argument. A null argument passes
            // the cast and gives an empty group.
            AttendanceModel attendance = (AttendanceModel)param;

            if (attendance != null)
            {
                // Insert work and insert time off are each checked separately for
                // attendance.personId, so either, both or neither may appear.
                if (AttendanceModel.CanInsertWork(attendance.personId))
                {
                    commandGroup.Commands.Add(new Command(Resources.Localization.InsertWork, "", "", null, "", "onclick=insertWork();", new CommandIcon(null, "CirclePlus")));
                }

                if (AttendanceModel.CanInsertTimeOff(attendance.personId))
                {
                    commandGroup.Commands.Add(new Command(Resources.Localization.InsertTimeOff, "", "", null, "", "onclick=insertDayOff();", new CommandIcon(null, "CirclePlus")));
                }
            }

            return commandGroup;

        }
        public static CommandGroup AttendanceDisposedOvertimesGroup(object param)
        {
            CommandGroup commandGroup = new CommandGroup();
            // Same cast and null handling as the group above. The command appears only when
            // CanSeeOvertimeDisposal allows it.
            AttendanceModel attendance = (AttendanceModel)param;

            if (attendance != null)
            {
                if (attendance.CanSeeOvertimeDisposal())
                {
                    // Routes to Attendance/OvertimeDisposal with the attendance's personId, month
                    // and year as route values.
                    commandGroup.Commands.Add(new Command(Resources.Localization.OvertimeCorrection, "OvertimeDisposal", "Attendance", new { personId = attendance.personId, month = attendance.month, year = attendance.year }, new CommandIcon(null, "TimeEntry")));
                }
            }

            return commandGroup;
        }

        public static CommandGroup AddToServicesGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(ServiceDeskWebApp.Resources.Localization.AssignToServices, "", "", null, "", "onclick=GetKnowledgeSections();return false;", new CommandIcon(null,"ReleaseGate"))
                }
            };
        }

        public static CommandGroup AddOvertimeGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.Add, "", "", null, "", "onclick=addOvertime();", new CommandIcon(null,"CirclePlus"))
                }
            };

        }

        public static CommandGroup EditOrRemoveOvertimeGroup()
        {
            // Edit and Remove call editOvertime() and removeOvertime() without any id, so they act
            // on whatever the client side has selected.
            return new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Resources.Localization.Edit, "", "", null, "", "onclick=editOvertime();", new CommandIcon(null,"Edit")),
                    new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeOvertime();", new CommandIcon(null,"Delete"))
                }
            };
        }


        //accepts detailHelper = ObjectDetailHelper object or its serialized string version(in Json format)
        public static CommandGroup ObjectIndexGroup(object detailHelper)
        {
            // The existing comment covers the accepted input types. The JSON path deserializes the
            // argument's ToString() text.
            ObjectDetailHelper helper = detailHelper as ObjectDetailHelper;
            if (helper == null)
            {
                JavaScriptSerializer jsonDeserializer = new JavaScriptSerializer();
                helper = jsonDeserializer.Deserialize<ObjectDetailHelper>(detailHelper.ToString()); //when it comes from js as a stringified object
            }
            // The boolean constructor argument comes from the helper's ShowCommandsInContextMenu
            // instead of being a constant.
            CommandGroup commandGroup = new CommandGroup(helper.ShowCommandsInContextMenu);
            List<Command> tmpCommands = Command.GetCommandFor(Command.CommandsFor.CommandsForObjectIndex, helper, null).ToList();
            // Same FILLER handling as TicketIndexGroup. For example, [A, FILLER, B, C] gives three
            // commands with one visible.
            commandGroup.Commands = tmpCommands.Where(coms => coms.Action != "FILLER").ToList();
            commandGroup.VisibleCommandsCount = tmpCommands.TakeWhile(com => com.Action != "FILLER").Count();

            return commandGroup;
        }

        private static CommandGroup ObjectIndexShortGroup(object detailHelper, object name)
        {
            // The name is HTML-decoded twice, so doubly encoded text is restored. For example,
            // "&amp;amp;" becomes "&amp;" after the first decode and "&" after the second. FILLER
            // markers are removed and no visible count is set.
            var main = new Command(HttpUtility.HtmlDecode(HttpUtility.HtmlDecode(name.ToString())), new CommandIcon(null, "Devices4"), false);
            return new CommandGroup(CommandGroupType.Rollable, main, false)
            {
                Commands = Command.GetCommandFor(Command.CommandsFor.CommandsForObjectIndex, detailHelper, null).ToList()
                                  .Where(coms => coms.Action != "FILLER").ToList()
            };
        }
    }
}
