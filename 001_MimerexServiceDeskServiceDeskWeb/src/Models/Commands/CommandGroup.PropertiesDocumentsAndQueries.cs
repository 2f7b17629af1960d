/*
 * Builds the command groups, meaning buttons and drop-down entries, for the asset-management grids
 * and detail pages: link types, icons, object print previews, bulk object actions, object
 * properties and attachments, property definitions and their security, documents and data queries.
 * Each static factory creates a new group on every call, adds commands and returns it, so the
 * methods share no state. A command either carries an onClickFce string that calls a client-side
 * script helper, or an action and controller pair with route values that targets a server action.
 * Parameters arrive as object and are converted per method through GetIntFromObject,
 * GetBoolFromObject, Convert.ToBoolean, direct casts or JSON deserialization. Role and permission
 * checks read the current person from PersonPrincipal, and the chooser groups mark one option as
 * Selected.
 */
using Mimerex.API.AM.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{

    /// <summary>
    /// A composity command which contains at least one child command.
    /// When rendered, it shows a dropdown which contains its child commands.
    /// </summary>
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// Builds the commands for a selected link type: nothing when the id is not positive, Edit
        /// for any positive id, and Remove only when linkBehaviorId converts to exactly 1. For
        /// example, id 7 with behavior 2 yields Edit alone.
        /// </summary>
        private static CommandGroup SelectedLinkTypeGroup(object id, object linkBehaviorId)
        {
            CommandGroup commands = new CommandGroup(true);
            if (GetIntFromObject(id) > 0)
            {
                commands.Commands.Add(new Command(Localization.Edit, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=gridHelper.editLinkType();"));
                if (1 == GetIntFromObject(linkBehaviorId))
                    commands.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deleteLinkType();"));
            }
            return commands;
        }

        /// <summary>
        /// A single New link type command that runs the grid helper's create script; it takes no
        /// parameters, so its result never varies.
        /// </summary>
        private static CommandGroup NewLinkTypeGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.NewLinkType, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick = gridHelper.createNewLinkType();")
                }
            };
            return commands;
        }

        /// <summary>
        /// A single New icon command bound to the grid helper's newIcon script.
        /// </summary>
        private static CommandGroup NewAMIconGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.NewIcon, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick = gridHelper.newIcon();")
                }
            };
            return commands;
        }

        /// <summary>
        /// Chooses one button label and icon from the transfer confirmation type: Web gives Send,
        /// ElectronicPen gives Save, and any other value gives Print. All three buttons call the
        /// same SavePrintPreview script, so only the label differs.
        /// </summary>
        private static CommandGroup SendOrPrintObjectPreviewGroup(object confirmType)
        {
            CommandGroup commands = new CommandGroup();
            // The unboxing cast expects a boxed value of the TransferConfirmType enum or of its
            // underlying type; any other boxed type throws InvalidCastException before any command
            // is added.
            if ((ObjectsPrintModel.TransferConfirmType)confirmType == ObjectsPrintModel.TransferConfirmType.Web)
            {
                commands.Commands.Add(new Command(Localization.Send, commandIcon: new CommandIcon(null, "Send", ""), onClickFce: "onclick = SavePrintPreview();"));
            }
            else if ((ObjectsPrintModel.TransferConfirmType)confirmType == ObjectsPrintModel.TransferConfirmType.ElectronicPen)
            {
                commands.Commands.Add(new Command(Localization.Save, commandIcon: new CommandIcon(null, "Save", ""), onClickFce: "onclick = SavePrintPreview();"));
            }
            else
            {
                commands.Commands.Add(new Command(Localization.Print, commandIcon: new CommandIcon(null, "Print", ""), onClickFce: "onclick = SavePrintPreview();"));
            }
            return commands;
        }

        /// <summary>
        /// Bulk actions for the objects index. The group stays empty unless several objects are
        /// selected, and templates and ordinary objects get different command sets. Every command
        /// calls objectCommands.objectCommands with an action name that the script dispatches on.
        /// </summary>
        public static CommandGroup ObjectsIndexBulkActionsGroup(object detailHelper)
        {
            CommandGroup result = new CommandGroup(true);

            // The argument may be the helper instance itself or any value whose ToString() yields
            // JSON for one. The JSON is deserialized with JavaScriptSerializer.
            ObjectDetailPropertiesHelper helper = detailHelper as ObjectDetailPropertiesHelper;
            if(helper == null)
            {
                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                helper = jss.Deserialize<ObjectDetailPropertiesHelper>(detailHelper.ToString());
            }

            // With a single selection, or none, the empty group from above is returned.
            if (!helper.MultipleSelection)
                return result;

            // Special objects
            bool haveSpecial = false;
            // Both flags are ORed across every selected class id, so one matching class is enough
            // to set each one. An empty ClassIds leaves both false.
            bool anyComputerSystem = false;
            foreach (int classId in helper.ClassIds)
            {
                haveSpecial |= ObjectClass.IsSpecial(classId);
                // anyComputerSystem is set when any selected class id equals 31. The flag later
                // blocks the change-type command.
                anyComputerSystem |= classId == 31;
            }

            // Move is offered only when no selected class is special, with the script action
            // moveTemplate for templates and move otherwise.
            if (!haveSpecial)
            {          
                if (helper.IsTemplate)
                {
                    result.Commands.Add(new Command(Localization.Move, commandIcon: new CommandIcon(null, "Move", ""), onClickFce: "onclick=objectCommands.objectCommands('moveTemplate');"));
                }
                else
                {
                    result.Commands.Add(new Command(Localization.Move, commandIcon: new CommandIcon(null, "Move", ""), onClickFce: "onclick=objectCommands.objectCommands('move');"));
                }
            }

            // Adding a property in bulk is limited to templates and to a person who is an AM
            // admin, an admin or a settings manager.
            if (helper.IsTemplate 
                && (  PersonPrincipal.CurrentPerson.IsAMAdmin()
                    || PersonPrincipal.CurrentPerson.IsAdmin()
                    || PersonPrincipal.CurrentPerson.IsSettingsManager()))
            {
                result.Commands.Add(new Command(Localization.AddProperty, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=objectCommands.objectCommands('addProperty');"));
            }

            if (!helper.IsTemplate)
            {
                // Print is the one command every non-template multi-selection gets, whatever its
                // classes or roles.
                result.Commands.Add(new Command(Localization.Print, commandIcon: new CommandIcon(null, "Print", ""), onClickFce: "onclick=objectCommands.objectCommands('print');"));
                // Stores how many commands exist at this point: Move, if added, plus Print, so 1
                // or 2. The optional commands added below come after that count.
                result.VisibleCommandsCount = result.Commands.Count;

                // Add document appears only when the user can read at least one document folder,
                // as reported by the documents controller.
                if (AMDocumentsController.UserCanReadAnyDocumentFolder())
                    result.Commands.Add(new Command(Localization.AddDocument, commandIcon: new CommandIcon(null, "DocumentSet", ""), onClickFce: "onclick=objectCommands.objectCommands('addDocument');"));

                // License and installation commands need the combined AssetAdministrators and
                // SoftwareLicenseManagers global-role flags, then at least one qualifying object.
                if (PersonPrincipal.CurrentPerson.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators | tPerson.GlobalRoles.SoftwareLicenseManagers))
                {
                    IObjectService service = new ObjectService();
                    bool canAssign = false;
                    // canAssign becomes true when at least one selected object is a computer or
                    // computer set. The service is queried once for each selected id, and an empty
                    // ObjectIds leaves canAssign false.
                    foreach (int objectId in helper.ObjectIds)
                    {
                        canAssign |= service.IsComputerOrComputerSet(objectId);
                    }
                    if (canAssign)
                    {
                        result.Commands.Add(new Command(Localization.AssignLicense, commandIcon: new CommandIcon(null, "CheckMark", ""), onClickFce: "onclick=objectCommands.objectCommands('assignLicense');"));
                        result.Commands.Add(new Command(Localization.AddInstallation, commandIcon: new CommandIcon(null, "Installation", ""), onClickFce: "onclick=objectCommands.objectCommands('addInstallation');"));
                    }
                }

                // Changing the object type requires that no selected class is special and none has
                // id 31, plus a global AM administrator or AM operator role.
                if (!haveSpecial && !anyComputerSystem && (
                    PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(RoleBehavior.BehaviorId.AMAdministrator) ||
                    PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(RoleBehavior.BehaviorId.AMOperator)))
                {
                    // CommandsForDetail is turned into text and lowercased before it is inserted
                    // as the script's second argument, so True becomes true in the generated
                    // JavaScript.
                    result.Commands.Add(new Command(Localization.ChangeObjectType, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=objectCommands.objectCommands('changeType'," + helper.CommandsForDetail.ToString().ToLower() + ");"));
                }

                // Removal of ordinary objects is withheld when any special class is selected, the
                // same rule that governs Move.
                if (!haveSpecial)
                {
                    result.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=objectCommands.objectCommands('remove');"));
                }
            }
            else
            {
                // Templates always get a Remove entry, but it calls the deleteTemplate action
                // instead of remove, and the special-class check does not apply to it.
                result.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=objectCommands.objectCommands('deleteTemplate');"));
            }
            return result;
        }

        /// <summary>
        /// Commands for selected icons. Convert.ToBoolean turns a null argument into false. Edit
        /// appears only for a single selection, Remove only when showDelete is true, and Download
        /// is always present.
        /// </summary>
        private static CommandGroup AMIconSelectedGroup(object multiselect, object showDelete)
        {
            CommandGroup cg = new CommandGroup(true);

            if (!Convert.ToBoolean(multiselect))
            {
                cg.Commands.Add(new Command(Localization.Edit, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=gridHelper.editIcon();"));
            }

            if (Convert.ToBoolean(showDelete))
            {
                cg.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deleteIcons();"));
            }
            // Download is added unconditionally, so the group is never empty. For example,
            // multiselect true and showDelete false give Download alone.
            cg.Commands.Add(new Command(Localization.Download, commandIcon: new CommandIcon(null, "Download", ""), onClickFce: "onclick=gridHelper.downloadIcons();"));
            return cg;
        }

        /// <summary>
        /// Always holds the Add property command. param1 is not read.
        /// </summary>
        public static CommandGroup AddPropertyGroup(object param1, object hideCommand)
        {
            CommandGroup commands = new CommandGroup(true);
            commands.Commands.Add(new Command(Localization.AddProperty, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=objectCommands.objectCommands('addProperty');"));

            // When hideCommand is true, the visible count is set to 0 while the command stays in
            // the list.
            if (Convert.ToBoolean(hideCommand))
                commands.VisibleCommandsCount = 0;

            return commands;
        }

        /// <summary>
        /// A fixed pair of Edit property and Remove property commands bound to tabDetailHelper.
        /// param1 is not read.
        /// </summary>
        public static CommandGroup ManagePropertyGroup(object param1)
        {
            return new CommandGroup(true)
            {
                Commands = {
                    new Command(Localization.EditProperty, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=tabDetailHelper.editProperty()"),
                    new Command(Localization.RemoveProperty, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=tabDetailHelper.removeProperty()")
                }
            };
        }

        /// <summary>
        /// A chooser with Tiles and Table options for the My assets display. The option whose type
        /// matches the stored display type is marked Selected.
        /// </summary>
        private static CommandGroup ChangeMyAssetDisplayModeGroup()
        {
            var displayType = PersonAssetTabModel.GetMyAssetDisplayType();
            CommandChooserGroup myAssetDisplayMode = new CommandChooserGroup(
                    "display-type-chooser-command",
                    string.Empty, 
                    string.Empty,
                    new CommandIcon(null, "IntersectShape", ""));

            // Each option's script receives the enum's integer value as text, so the script gets a
            // number and not a name.
            myAssetDisplayMode.Commands.Add(new CommandOption(Localization.Tiles, null, "onclick=changeMyAssetDisplayMode("
                + ((int)MyAssetDisplayModel.Type.Tiles).ToString() + ");", displayType == (int)MyAssetDisplayModel.Type.Tiles));

            myAssetDisplayMode.Commands.Add(new CommandOption(Localization.Table, null, "onclick=changeMyAssetDisplayMode("
                + ((int)MyAssetDisplayModel.Type.Grid).ToString() + ");", displayType == (int)MyAssetDisplayModel.Type.Grid));

            // The caption copies the text of the selected option. If the stored type matches
            // neither option, VariableText keeps the value given by the constructor.
            if(myAssetDisplayMode.Commands.Any(x => ((CommandOption)x).Selected))
                myAssetDisplayMode.VariableText = myAssetDisplayMode.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
            return myAssetDisplayMode;
        }

        /// <summary>
        /// Returns a single icon-only command that links to the Index action, on ObjectTemplates
        /// when isTemplate converts to true and on Objects otherwise, with objectId as the route
        /// id. It is returned as a CommandGroup, so CommandJustIcon derives from it.
        /// </summary>
        private static CommandGroup ObjectDetailShowTreeGroup(object objectId, object isTemplate)
        {
            bool template = GetBoolFromObject(isTemplate);
            return new CommandJustIcon(Localization.ShowTree, new CommandIcon(null, "ChevronLeft", ""),
                "Index", (template ? "ObjectTemplates" : "Objects"), new { id = objectId });
        }

        /// <summary>
        /// A single New rule command bound to the grid helper's newRule script.
        /// </summary>
        private static CommandGroup NewRelatedTicketRuleGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.NewRule, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick = gridHelper.newRule();")
                }
            };
            return commands;
        }

        /// <summary>
        /// Remove is always present. Edit is added before it only when param1 converts to a
        /// positive integer, so 0 yields Remove alone.
        /// </summary>
        private static CommandGroup EditDeleteRelatedTicketRuleGroup(object param1)
        {
            CommandGroup commands = new CommandGroup(true);

            if (GetIntFromObject(param1) > 0)
                commands.Commands.Add(new Command(Localization.Edit, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=gridHelper.editRule();"));

            commands.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deleteRules();"));
            return commands;
        }

        /// <summary>
        /// New property goes to the Edit action of PropertyDefinition with no route values, with
        /// paging and sorting set on the command.
        /// </summary>
        private static CommandGroup NewPropertyGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.NewProperty, "Edit", "PropertyDefinition", null, new CommandIcon(null, "CirclePlus", "")) { WithPaging = true, WithSorting = true }
                }
            };
            return commands;
        }

        /// <summary>
        /// The argument must already be a PropertyDefinitionsHelper. Unlike the object helpers, no
        /// JSON fallback exists, so another type throws InvalidCastException.
        /// </summary>
        private static CommandGroup PropertySelectedGroup(object helperClass)
        {
            PropertyDefinitionsHelper helper = (PropertyDefinitionsHelper)helperClass;

            CommandGroup commands = new CommandGroup(true);
            // The Edit drop-down exists only for a single selection. Its entries all pass
            // helper.KindId as the route id.
            if (!helper.Multiselect)
            {
                var editSubCommands = new List<Command>();
                // The Properties entry depends on ShowEditProperties, while Value list, Value
                // check and Security are always in the drop-down.
                if (helper.ShowEditProperties)
                {
                    editSubCommands.Add(new Command(Localization.Properties, "Edit", "PropertyDefinition", new { id = helper.KindId }, new CommandIcon(null, "Edit", ""), true, true));
                }
                editSubCommands.Add(new Command(Localization.ValueList, "ValueList", "PropertyDefinition", new { id = helper.KindId }, new CommandIcon(null, "Edit", ""), true, true));
                editSubCommands.Add(new Command(Localization.ValueCheck, "ValueCheck", "PropertyDefinition", new { id = helper.KindId }, new CommandIcon(null, "Edit", ""), true, true));
                editSubCommands.Add(new Command(Localization.Security, "Security", "PropertyDefinition", new { id = helper.KindId }, new CommandIcon(null, "Edit", ""), true, true));

                commands.Commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(null, "Edit", ""), editSubCommands));
            }
            // Remove is offered for non-System properties whether one or several are selected, so
            // a multi-selection of non-System properties yields Remove alone.
            if (!helper.System)
            {
                commands.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deleteProperty();"));
            }
            return commands;
        }

        /// <summary>
        /// A single Add command that calls the security helper's addRight script.
        /// </summary>
        private static CommandGroup AddPropertySecurityGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.Add, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=propertyDefinitionSecurityHelper.addRight();")
                }
            };
            return commands;
        }

        /// <summary>
        /// Depends only on the selected count: 1 gives Edit and Remove, 2 or more give Remove
        /// alone, and 0 or a negative count gives an empty group.
        /// </summary>
        private static CommandGroup EditDeletePropertySecurityGroup(object count)
        {
            CommandGroup commands = new CommandGroup();

            int selectedCount = GetIntFromObject(count);

            if (selectedCount == 1)
            {
                commands.Commands.Add(new Command(Localization.Edit, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=propertyDefinitionSecurityHelper.editRight();"));
            }

            if (selectedCount > 0)
            {
                commands.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=propertyDefinitionSecurityHelper.deleteRight();"));
            }
            return commands;
        }

        /// <summary>
        /// New document goes to the Edit action of AMDocument with an empty objectIds list as its
        /// route value.
        /// </summary>
        private static CommandGroup NewDocumentGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.NewDocument, "Edit", "AMDocument", new { objectIds = new List<int>() }, new CommandIcon(null, "CirclePlus", "")) { WithPaging = true, WithSorting = true }
                }
            };
            return commands;
        }

        /// <summary>
        /// The argument must be a DocumentsHelper, because it is cast directly. The sub-commands
        /// are chosen from its permission and removal flags.
        /// </summary>
        private static CommandGroup DocumentSelectedGroup(object helperClass)
        {
            DocumentsHelper helper = (DocumentsHelper)helperClass;

            CommandGroup commands = new CommandGroup(true);
            var subCommands = new List<Command>();

            if (helper.ChangePermissions)
                subCommands.Add(new Command(Localization.Edit, commandIcon: new CommandIcon(null, "Edit", ""), onClickFce: "onclick=documentsHelper.edit();"));

            // Remove and Restore exclude each other through Removed. A removed document can only
            // be restored, and that needs ChangePermissions instead of RemovePermissions.
            if (helper.RemovePermissions && !helper.Removed)
                subCommands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=documentsHelper.delete();"));

            if (helper.ChangePermissions && helper.Removed)
                subCommands.Add(new Command(Localization.RestoreRemoved, commandIcon: new CommandIcon(null, "RemoveFromTrash", ""), onClickFce: "onclick=documentsHelper.restoreDeleted();"));

            // With a selected item and at least one sub-command, the entries are nested under a
            // drop-down titled with the document's Name. Otherwise the list itself becomes
            // Commands, which may be empty.
            if (helper.SelectedItem && subCommands.Any())
                commands.Commands.Add(new RollableCommand(helper.Name, new CommandIcon(null, "Edit", ""), subCommands));
            else
                commands.Commands = subCommands;

            return commands;
        }

        /// <summary>
        /// Two fixed commands: Add file triggers a click on the hidden upload-documentAttachment
        /// element, and Add link calls documentsHelper.addLink.
        /// </summary>
        private static CommandGroup AddDocumentAttachmentGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.AddFile, commandIcon: new CommandIcon(null, "Attach", ""), onClickFce: "onclick=$('#upload-documentAttachment').click();"),
                    new Command(Localization.AddLink, commandIcon: new CommandIcon(null, "Link", ""), onClickFce: "onclick=documentsHelper.addLink();")
                }
            };
            return commands;
        }

        /// <summary>
        /// Add object is always present. Remove object follows only when selected converts to true,
        /// and a null argument converts to false.
        /// </summary>
        private static CommandGroup AddRemoveObjectDocumentGroup(object selected)
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.AddObject, commandIcon: new CommandIcon(null, "ServerProcesses", ""), onClickFce: "onclick=documentsHelper.addObject();")
                }
            };
            if (Convert.ToBoolean(selected))
            {
                commands.Commands.Add(new Command(Localization.RemoveObject, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=documentsHelper.deleteObject();"));
            }
            return commands;
        }

        /// <summary>
        /// The same pattern for licenses: Add license always, and Remove license only when selected
        /// converts to true.
        /// </summary>
        private static CommandGroup AddRemoveLicenseDocumentGroup(object selected)
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.AddLicense, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=documentsHelper.addLicense();")
                }
            };
            if (Convert.ToBoolean(selected))
            {
                commands.Commands.Add(new Command(Localization.RemoveLicense, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=documentsHelper.deleteLicense();"));
            }
            return commands;
        }

        /// <summary>
        /// Attachment commands for an object detail page. Like the bulk-actions group, it accepts
        /// the helper or JSON text for one, and the group stays empty without object change
        /// permission.
        /// </summary>
        public static CommandGroup ObjectDetailAttachmentsGroup(object detailHelper)
        {
            CommandGroup commands = new CommandGroup(true);

            ObjectDetailAttachmentsHelper helper = detailHelper as ObjectDetailAttachmentsHelper;
            if (helper == null)
            {
                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                helper = jss.Deserialize<ObjectDetailAttachmentsHelper>(detailHelper.ToString());
            }

            if (helper.HasObjectChangePermission)
            {
                var subCommands = new List<Command>();
                // The direct-click command for the combined Add file button, kept apart from the
                // drop-down entries built below.
                var clickCommand = new Command(Localization.AddFile, commandIcon: new CommandIcon(null, "Link", ""), onClickFce: "$('#upload-objectAttachment').click();");

                subCommands.Add(new Command(Localization.AddFile, commandIcon: new CommandIcon(null, "Link", ""), onClickFce: "onclick=$('#upload-objectAttachment').click();"));
                subCommands.Add(new Command(Localization.AddLink, commandIcon: new CommandIcon(null, "Link", ""), onClickFce: "onclick=tabDetailHelper.addLink();"));

                // Add document joins the drop-down only when HasAnyDocumentFolderChangePermission
                // is true. It passes the lowercased CommandsForDetail as its second script
                // argument.
                if (helper.HasAnyDocumentFolderChangePermission == true)
                {
                    subCommands.Add(new Command(Localization.AddDocument, commandIcon: new CommandIcon(null, "Link", ""), onClickFce: "onclick=objectCommands.objectCommands('addDocument'," + helper.CommandsForDetail.ToString().ToLower() + ");"));
                }
                // Combines the two or three drop-down entries and the separate click command into
                // one Add file control.
                commands.Commands.Add(new RollableAndClickableCommand(Localization.AddFile, new CommandIcon(null, "Link", ""), subCommands, clickCommand, Localization.AddFile));

                // Remove attachment appears only when something is selected.
                if (helper.AnySelection)
                {
                    commands.Commands.Add(new Command(Localization.RemoveAttachment, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=tabDetailHelper.removeAttachment();"));
                }
            }
            return commands;
        }

        /// <summary>
        /// One control for new data queries. Its drop-down holds the blank New data query entry
        /// plus four entries that call createExample with a named example.
        /// </summary>
        private static CommandGroup NewDataQueryGroup()
        {
            CommandGroup cg = new CommandGroup();
            var ms = new List<Command>();

            ms.Add(new Command(Localization.NewDataQuery, "Edit", "DataQuery", null, new CommandIcon(null, "CirclePlus", ""), true, true));
            ms.Add(new Command(Localization.NewSigninLogName, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=createExample('SigninLogExample');"));
            ms.Add(new Command(Localization.NewSecurityChangeLogName, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=createExample('SecurityChangeLogExample');"));
            ms.Add(new Command(Localization.NewDiagnosticsLogName, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=createExample('DiagnosticsLogExample');"));
            ms.Add(new Command(Localization.NewApplicationPerformanceName, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=createExample('ApplicationPerformanceExample');"));

            // ms.First() is the New data query entry, so that command is both the direct-click
            // action and the first drop-down item.
            cg.Commands.Add(new RollableAndClickableCommand(Localization.NewDataQuery, new CommandIcon(null, "CirclePlus", ""), ms, ms.First(), Localization.NewDataQuery));

            return cg;
        }

        private static CommandGroup SelectedDataQueryGroup(object helperClass)
        {
            // The argument must be a DataQueriesHelper, and a direct cast means another type
            // throws.
            DataQueriesHelper helper = (DataQueriesHelper)helperClass;

            CommandGroup commands = new CommandGroup(true);

            // The Edit drop-down, with Properties, Permissions and possibly Question, all passing
            // QueryId, exists only when exactly one query is selected.
            if (helper.SelectedCount == 1)
            {
                var editSubCommands = new List<Command>();

                editSubCommands.Add(new Command(Localization.Properties, "Edit", "DataQuery", new { id = helper.QueryId }, new CommandIcon(null, "Edit", ""), true, true));
                // Question is shown only to admins, and only when SaaS_HideSettings is off.
                if (PersonPrincipal.CurrentPerson.IsAdmin() && !API.Common.DbProperty.SaaS_HideSettings)
                    editSubCommands.Add(new Command(Localization.Question, "Query", "DataQuery", new { id = helper.QueryId }, new CommandIcon(null, "Edit", ""), true, true));
                editSubCommands.Add(new Command(Localization.Permissions, "Permissions", "DataQuery", new { id = helper.QueryId }, new CommandIcon(null, "Edit", ""), true, true));

                commands.Commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(null, "Edit", ""), editSubCommands));
            }

            // The enable toggle is added for any selected count, even 0. Enabled shows Forbid,
            // which passes false to the script, and disabled shows Turn on, which passes true.
            if (helper.Enabled)
                commands.Commands.Add(new Command(Localization.Forbid, commandIcon: new CommandIcon(null, "StatusCircleBlock", ""), onClickFce: "onclick=gridHelper.enableDataQuery(false);"));
            else
                commands.Commands.Add(new Command(Localization.TurnOn, commandIcon: new CommandIcon(null, "Completed", ""), onClickFce: "onclick=gridHelper.enableDataQuery(true);"));

            // For example, two enabled queries give Forbid and Remove, with no Edit and no User
            // view.
            if (helper.SelectedCount > 0)
                commands.Commands.Add(new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deleteQuery();"));

            // User view links to the Result action and needs a single selection of an enabled
            // query.
            if (helper.SelectedCount == 1 && helper.Enabled)
                commands.Commands.Add(new Command(Localization.UserView, "Result", "DataQuery", new { id = helper.QueryId }, new CommandIcon(null, "UserWindow", ""), true));


            return commands;
        }

        /// <summary>
        /// A single Execute command that runs the page's executeScript function.
        /// </summary>
        private static CommandGroup CodeEditorResultsGroup()
        {
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.Execute, commandIcon: new CommandIcon(null, "Play", ""), onClickFce: "onclick=executeScript();")
                }
            };
            return commands;
        }

        /**
         * New commands for DataQueuePermissions.
         */
        public static CommandGroup AddDataQueryPermissionGroup()
        {
            // A single Add command bound to the grid helper's addPermission script.
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.Add, commandIcon: new CommandIcon(null, "CirclePlus", ""), onClickFce: "onclick=gridHelper.addPermission();")
                }
            };
            return commands;
        }

        /**
         * New commands for DataQueuePermissions.
         */
        public static CommandGroup DeleteDataQueryPermissionGroup()
        {
            // A single Remove command bound to the grid helper's deletePermission script.
            CommandGroup commands = new CommandGroup
            {
                Commands = {
                    new Command(Localization.Remove, commandIcon: new CommandIcon(null, "Delete", ""), onClickFce: "onclick=gridHelper.deletePermission();")
                }
            };
            return commands;
        }

        /// <summary>
        /// Get list of queries for DataQueryCatalog.
        /// </summary>
        /// <param name="selectedId">DataQuery id</param>
        /// <param name="queriesList">List of DataQuery</param>
        public static CommandGroup DataQueryResultGroup(object selectedId, object queriesList)
        {
            // The list argument must be a sequence whose elements are all DataQuery. Cast throws
            // on any other element, and on a null list.
            int id = GetIntFromObject(selectedId);
            List<API.Common.Model.Database.DataQuery> queries = ((IEnumerable<object>)queriesList).Cast<API.Common.Model.Database.DataQuery>().ToList();

            // An empty list returns a plain empty CommandGroup instead of a chooser.
            if (queries.Any())
            {
                CommandChooserGroup resultMode = new CommandChooserGroup(
                        "display-type-chooser-command",
                        string.Empty,
                        queries.Any(x => x.id == id) ? queries.First(x => x.id == id).Name : "Empty",
                        new CommandIcon(null, "IntersectShape", ""));

                // Hidden queries are left out of the options. If the selected id belongs to a
                // hidden query, the caption shows its name but no option is marked Selected.
                foreach (API.Common.Model.Database.DataQuery quary in queries.Where(x => x.Hidden == false))
                {
                    resultMode.Commands.Add(new CommandOption(quary.Name, null, "Result", "DataQuery", new { id = quary.id }, quary.id == id));
                }
                return resultMode;
            }
            return new CommandGroup();
        }
    }
}
