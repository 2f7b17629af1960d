/*
 * Builds the toolbar and context-menu command groups for software profiles, products, diary acts,
 * servers, scan ranges, node security rights, detect profiles, workloads, periodic alerts and two
 * option choosers. Every factory is static and independent: it creates a CommandGroup or
 * CommandChooserGroup, fills its Commands list and returns it, with no state shared between calls.
 * Most entries either name a controller action with typed route parameters or carry an inline
 * onclick script. Ids and flags arrive as untyped objects and are read through GetIntFromObject or
 * casts. Lists taken from Command.GetCommandFor are filtered to drop entries whose Action is
 * "FILLER". ActFromDiary is the involved one: it parses JSON diary parameters, loads the act and
 * picks reply, copy, read-state and delete commands by act kind and user role.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// Command group for one selected software profile. A rollable Edit menu holds Properties
        /// and Products, both routed to the SWProfile controller with the same profile id. A Remove
        /// entry beside it calls the page's deleteSWProfile script.
        /// </summary>
        public static CommandGroup SelectedSWProfileGroup(object param)
        {
            var result = new CommandGroup(showMultiChoice: true);
            int swProfileId = GetIntFromObject(param);

            var commands = new List<Command>();
            var rollableCommandsCommands = new List<Command>();
            rollableCommandsCommands.Add(new Command(Localization.Properties, "Edit", "SWProfile", new PramIdType<int>(swProfileId), new CommandIcon(null, "Edit"), true, true, false));
            rollableCommandsCommands.Add(new Command(Localization.Products, "Products", "SWProfile", new PramIdType<int>(swProfileId), new CommandIcon(null, "Edit"), true, true, false));

            commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(null, "Edit"), rollableCommandsCommands));
            commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteSWProfile();", new CommandIcon(null, "Delete"),false, false, false, false));

            // Assigning a copied list replaces whatever list the constructor set up, rather than
            // appending to it.
            result.Commands = commands.ToList();

            return result;
        }

        /// <summary>
        /// Variant used when several profiles are selected. No single id exists, so only the
        /// script-driven Remove is offered and the Edit menu is left out.
        /// </summary>
        public static CommandGroup MultiSelectedSWProfileGroup()
        {
            var result = new CommandGroup(showMultiChoice: true);
            // Appending straight to Commands relies on the constructor having created the list.
            result.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteSWProfile();", new CommandIcon(null, "Delete"), false, false, false, false));
            return result;
        }

        public static CommandGroup NewSWProfileGroup()
        {
            var result = new CommandGroup();
            // Routes to SWProfile/Create with no route parameters, because a new profile has no id
            // yet.
            result.Commands.Add(new Command(Localization.NewProfile, "Create", "SWProfile", null, new CommandIcon(null, "CirclePlus"), true, true, false, false));

            return result;
        }

        /// <summary>
        /// Both entries run page scripts and do not navigate, which is why controller and action
        /// are empty strings.
        /// </summary>
        public static CommandGroup AddProductOrProfileGroup()
        {
            var result = new CommandGroup();
            result.Commands.Add(new Command(Localization.Add, "", "", null, "", "onclick=addProduct();", new CommandIcon(null, "CirclePlus"), false, false, false, false));
            result.Commands.Add(new Command(Localization.Subprofiles, "", "", null, "", "onclick=manageSubprofiles();", new CommandIcon(null, "DatabaseView"), false, false, false, false));

            return result;
        }

        public static CommandGroup EditProductGroup()
        {
            // This command is only the header of the rollable menu. The selectable entries come
            // from the ProductPresenceChange command set.
            var rollableCommand = new Command(Localization.ChangeProductPresence, new CommandIcon(null, "Edit"));

            // ShowInContextMenu lets the same entries appear in the right-click menu as well as
            // the toolbar. Placeholder entries with Action "FILLER" are removed before display.
            var result = new CommandGroup(CommandGroupType.Rollable, rollableCommand)
            {
                ShowInContextMenu = true,
                Commands = Command.GetCommandFor(Command.CommandsFor.ProductPresenceChange).
                    Where(coms => coms.Action != "FILLER").ToList()
            };

            return result;
        }


        public static CommandGroup RemoveProductGroup()
        {
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Delete, "", "", null, "", "onclick=removeProduct();", new CommandIcon(null, "Delete"), false, false, false, false));

            return result;
        }


        public static CommandGroup TicketIndexGroupAct(object param1, object param2)
        {
            // param1 must be a TicketDetailsModel. With any other type, the as cast yields null
            // and reading sHdTicketMessageTag throws, so the menu header text is the ticket's
            // message tag.
            var rollableCommand = new Command((param1 as TicketDetailsModel).sHdTicketMessageTag, new CommandIcon(null, "ContextMenu"));

            var result = new CommandGroup(CommandGroupType.Rollable, rollableCommand)
            {
                Commands = Command.GetCommandFor(Command.CommandsFor.TicketActIndex, param1, param2).ToList().
                    Where(coms => coms.Action != "FILLER").ToList()
            };

            return result;
        }



        /// <summary>
        /// Builds the command strip for one diary row. param1's text is JSON that is deserialised
        /// into DiaryParams. The row's item id and act type are resolved, and the act model is
        /// loaded for them. Then edit and read-state commands, a combined reply/copy button and, if
        /// permitted, a delete command are added in that order.
        /// </summary>
        public static CommandGroup ActFromDiary(object param1)
        {
            Command commandNewAct = null;

            var result = new CommandGroup(showMultiChoice:true);
            var rollableCommandsCommands = new List<Command>();
            var commands = new List<Command>();
            #region Rollable move command
            
            JavaScriptSerializer js = new JavaScriptSerializer();
            // param1.ToString() must produce JSON whose property names match DiaryParams.
            // Otherwise JavaScriptSerializer throws or leaves the fields at their defaults.
            DiaryParams diaryParams = (DiaryParams)js.Deserialize(param1.ToString(), typeof(DiaryParams));

            #region prepare common parameters
            // Defaults apply when no id is present: item 0 of type Act. The if/else chain takes
            // the first non-null id in the order act, approval, approval item, ticket change, SLA
            // alert, relation, ticket node. For example, with both actId 5 and approvalId 9 set,
            // item 5 is loaded as an Act.
            int itemId = 0;
            ActDetailModel.ActType actType = ActDetailModel.ActType.Act;
            if (diaryParams.actId != null)
            {
                itemId = diaryParams.actId.Value;
            }
            else if (diaryParams.approvalId != null)
            {
                itemId = diaryParams.approvalId.Value;
                actType = ActDetailModel.ActType.Approval;
            }
            else if (diaryParams.approvalItemId != null)
            {
                itemId = diaryParams.approvalItemId.Value;
                actType = ActDetailModel.ActType.ApprovalItem;
            }
            else if (diaryParams.ticketChangeId != null)
            {
                itemId = diaryParams.ticketChangeId.Value;
                actType = ActDetailModel.ActType.TicketChange;
            }
            else if (diaryParams.slaAlertId != null)
            {
                itemId = diaryParams.slaAlertId.Value;
                actType = ActDetailModel.ActType.SlaAlert;
            }
            else if (diaryParams.relationId != null)
            {
                itemId = diaryParams.relationId.Value;
                // Relation and ticket-node rows share one id field each. A separate boolean flag
                // chooses between the Removed and Created act types.
                actType = diaryParams.relationRemoved ? ActDetailModel.ActType.RelationRemoved : ActDetailModel.ActType.RelationCreated;
            }
            else if (diaryParams.ticketNodeId != null)
            {
                itemId = diaryParams.ticketNodeId.Value;
                actType = diaryParams.ticketNodeRemoved ? ActDetailModel.ActType.TicketNodeRemoved : ActDetailModel.ActType.TicketNodeCreated;
            }

            // ticketId must be set. Reading Value on a null Nullable<int> throws
            // InvalidOperationException.
            var model = ActDetailModel.LoadAct(itemId, actType, diaryParams.ticketId.Value);

            // The requester-only flag is read once. It later decides both the reply mode and
            // whether system messages can be answered.
            var isOnlyRequester = PersonPrincipal.Current.LocalIdentity.Details.IsOnlyRequester();
            #endregion
            #region ticketI.ashx
            // Edit and read-state commands exist only for rows backed by a real act id. Approvals,
            // alerts, relations and the other item kinds get none.
            if (diaryParams.actId != null)
            {
                // The boolean passed with the act id goes into the Act/Edit route parameters.
                commands.Add(new Command(Localization.Edit, "Edit", "Act", new PramActEditorType<int, bool>(diaryParams.actId.Value, true), new CommandIcon(null, "Edit"), true, true, false, false));

                // Read-state toggles are offered only when personId differs from personCreateId.
                if (diaryParams.personId != diaryParams.personCreateId)
                {
                    // The row's CSS class carries the unread state. If it contains
                    // "grid-ticket-unread", ignoring case, the row offers Mark as read; otherwise
                    // it offers Mark as unread.
                    if (diaryParams.rowClass.ContainsIgnoreCase("grid-ticket-unread"))
                    {
                        commands.Add(new Command(Localization.MarkAsRead, "", "", null, "", "onclick=markAsRead();", new CommandIcon(null, "Read"), false, false, false, false));
                    }
                    else
                    {
                        commands.Add(new Command(Localization.MarkAsUnRead, "", "", null, "", "onclick=markAsUnRead();", new CommandIcon(null, "Mail"), false, false, false, false));
                    }
                }
            }
            #endregion
            #region Act/Index.cshtml
            // Ordinary acts with an id get a Reply that opens Act/New as an email. Requester-only
            // users get ReplyMessage mode and everyone else gets ReplyToAll.
            if (model.liActKindId != (int)tActKind.ActKind.SystemMessage && model.liActKindId != (int)tActKind.ActKind.SystemEvent && model.iActId != null)
            {
                // Same Reply command in both branches. Only the SendingModes value passed to
                // Act/New differs.
                if (isOnlyRequester)
                {
                    commandNewAct = new Command(Localization.Reply, "New", "Act", new PramActNewType<int?, tActKind.ActKind, ActNewModel.SendingModes, bool>(model.iActId, tActKind.ActKind.Email, ActNewModel.SendingModes.ReplyMessage, true), new CommandIcon(null, "Reply"), true, true, false, false);
                }
                else
                {
                    commandNewAct = new Command(Localization.Reply, "New", "Act", new PramActNewType<int?, tActKind.ActKind, ActNewModel.SendingModes, bool>(model.iActId, tActKind.ActKind.Email, ActNewModel.SendingModes.ReplyToAll, true), new CommandIcon(null, "Reply"), true, true, false, false);
                }
            }
            #endregion
            #region act/index.cshtml
            else if (!isOnlyRequester && model.liActKindId == (int)tActKind.ActKind.SystemMessage && 
                (model.ActOperationId == (int)tActOperation.ActOperation.Delete || model.ActOperationId == (int)tActOperation.ActOperation.Diary || model.ActOperationId == (int)tActOperation.ActOperation.DiaryIncident))
            {
                commandNewAct = new Command(Localization.Reply, "New", "Act", new PramActNewType<int?, tActKind.ActKind, ActNewModel.SendingModes, bool>(model.iActId, tActKind.ActKind.Email, ActNewModel.SendingModes.ReplyToAll, true), new CommandIcon(null, "Reply"), true, true, false, false);
            }
            #endregion
            // Commands in this group open their targets in a popup.
            result.OpenInPopup = true;
            // commandNewAct can still be null here, so it is added only when set.
            // Without it the copy commands that follow lead the list.
            if (commandNewAct != null)
            {
                rollableCommandsCommands.Add(commandNewAct);
            }

            // Copy commands for the act come from the ActDiary command set, built from the loaded
            // model. FILLER placeholders are removed before they join the Reply entry.
            var copyCommand = Command.GetCommandFor(Command.CommandsFor.ActDiary, model).ToList();
            rollableCommandsCommands.AddRange(copyCommand.Where(coms => coms.Action != "FILLER").ToList());

            // A non-empty list becomes one split button labelled Reply. Its icon, its default
            // click and its click text all come from the first entry. When a Reply exists that
            // entry is Reply; otherwise clicking runs the first copy command even though the label
            // still reads Reply.
            if (rollableCommandsCommands.FirstOrDefault() != null)
            {
                commands.Add(new RollableAndClickableCommand(
                    Localization.Reply,
                    rollableCommandsCommands.First().Icon,
                     rollableCommandsCommands,
                    rollableCommandsCommands.First(),
                    rollableCommandsCommands.First().Text, null, null));
            }
            else if (commandNewAct != null)
            {
                commands.Add(commandNewAct);
            }
            #endregion
            #region more actions
            // Delete is offered only for real acts, and only when DeleteActModel grants the right
            // for that act id.
            if (diaryParams.actId != null)
            {
                var caseAct = new DeleteActModel(diaryParams.actId.Value);
                if (caseAct.HasRightToDelete())
                {
                    // The act id is written into the script call together with
                    // deleteSucceededCallback and a true flag, e.g.
                    // "onclick=deleteAct(42,deleteSucceededCallback,true);".
                    commands.Add(new Command(Localization.RemoveAct, "", "", null, "", string.Format("onclick=deleteAct({0},deleteSucceededCallback,true);", diaryParams.actId), new CommandIcon(null, "Delete"), false, false, false, false));
                    // The visible count is one less than the total, so the delete command, being
                    // last, is the one beyond it. For example, Edit, Mark as read, Reply and
                    // Remove give four commands and a visible count of 3.
                    result.VisibleCommandsCount = commands.Count - 1;
                }
            } 
            #endregion

            result.Commands = commands.ToList();

            return result;
        }


        public static CommandGroup NewServerGroup()
        {
            var result = new CommandGroup();

            // Routes to Server/New without parameters.
            result.Commands.Add(new Command(Localization.NewServer, "New", "Server", null, new CommandIcon(null, "CirclePlus"), true, true, false, false));

            return result;
        }

        /// <summary>
        /// param2 is the selected server id and param1 an integer permission code. A zero server id
        /// means no single server is targeted, so the Edit menu is skipped and only list-level
        /// script commands remain.
        /// </summary>
        public static CommandGroup AllowForbidDeleteServersGroup(object param1, object param2)
        {
            var result = new CommandGroup(showMultiChoice: true);

            int serverId = GetIntFromObject(param2);
            var commands = new List<Command>();
            var rollableCommandsCommands = new List<Command>();
            // Properties and NetScan both route to the Server controller with the same id and are
            // grouped under one rollable Edit entry.
            if (serverId != 0)
            {
                rollableCommandsCommands.Add(new Command(Localization.Properties, "Edit", "Server", new PramIdType<int>(serverId), new CommandIcon(null, "Edit"), true, true, false, false));

                rollableCommandsCommands.Add(new Command(Localization.NetScan, "NetScan", "Server", new PramIdType<int>(serverId), new CommandIcon(null, "Edit"), true, true, false, false));
                commands.Add(new RollableCommand(Localization.Edit, new CommandIcon(null, "Edit"), rollableCommandsCommands));
            }
            commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeServers();", new CommandIcon(null, "Delete"),false,false,false,false));

            // Allow and Forbid are chosen by the code: 2 gives Allow only, 1 gives Forbid only, 3
            // gives both, and any other value gives neither.
            var permission = GetIntFromObject(param1);
            if (permission == 2 || permission == 3)
            {
                commands.Add(new Command(Localization.Allow, "", "", null, "", "onclick=allowServers();", new CommandIcon(null, "Completed"), false, false, false, false));
            }
            if (permission == 1 || permission == 3)
            {
                commands.Add(new Command(Localization.Forbid, "", "", null, "", "onclick=forbidServers();", new CommandIcon(null, "StatusCircleBlock"), false, false, false, false));
            }

            result.Commands = commands.ToList();
            return result;
        }

        /// <summary>
        /// A single Settings entry that calls netScanHelper.settings(). No server-specific data is
        /// put into the command.
        /// </summary>
        public static CommandGroup SetNetScanGroup(object serverId)
        {

            var result = new CommandGroup();
            result.Commands.Add(new Command(Localization.Settings, "", "", null, "", "onclick=netScanHelper.settings();", new CommandIcon(null, "Settings"), false, false, false, false));
            return result;
        }

        public static CommandGroup NewRangeGroup()
        {
            var result = new CommandGroup();
            // Adding a range is handled by netScanHelper on the page, so no controller route is
            // set. The group is created without multi-choice, unlike the edit and delete range
            // groups.
            result.Commands.Add(new Command(Localization.NewRange, "", "", null, "", "onclick=netScanHelper.addRange();", new CommandIcon(null, "CirclePlus"), false, false, false, false));

            return result;
        }

        public static CommandGroup EditRangeGroup()
        {
            // The edit and delete variants enable multi-choice, so they act on rows selected in
            // the range grid.
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Edit, "", "", null, "", "onclick=netScanHelper.editRange();", new CommandIcon(null, "Edit"), false, false, false, false));
            return result;
        }

        public static CommandGroup DeleteRangeGroup()
        {
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=netScanHelper.deleteRange();", new CommandIcon(null, "Delete"), false, false, false, false));
            return result;
        }

        public static CommandGroup AddNodeSecurityRight()
        {
            var result = new CommandGroup();
            // Node security rights follow the same pattern as scan ranges: add without
            // multi-choice, edit and delete with it. All three are handled by nodeSecurityHelper
            // scripts.
            result.Commands.Add(new Command(Localization.Add, "", "", null, "", "onclick=nodeSecurityHelper.addRight();", new CommandIcon(null, "CirclePlus"), false, false, false, false));

            return result;
        }

        public static CommandGroup EditNodeSecurityRight()
        {
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Edit, "", "", null, "", "onclick=nodeSecurityHelper.editRight();", new CommandIcon(null, "Edit"), false, false, false, false));
            return result;
        }

        public static CommandGroup DeleteNodeSecurityRight()
        {
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Delete, "", "", null, "", "onclick=nodeSecurityHelper.deleteRight();", new CommandIcon(null, "Delete"), false, false, false, false));
            return result;
        }

        public static CommandGroup AddObjectGroup()
        {
            var result = new CommandGroup();
            // The trailing return(false) in the inline handler cancels the element's default
            // browser action after addObject runs.
            result.Commands.Add(new Command(Localization.AddObject, "", "", null, "", "onclick=addObject();return(false);", new CommandIcon(null, "ServerProcesses"), false, false, false, false));

            return result;
        }

        public static CommandGroup AssetCheckSettingsIndexGroup()
        {
            // The header text is the restore-default label. Its entries are the
            // InventoryRestoreText command set with FILLER placeholders removed.
            var rollableCommand = new Command(Localization.RestoreDefaultText, new CommandIcon(null, "Settings"));

            var result = new CommandGroup(CommandGroupType.Rollable, rollableCommand)
            {
                Commands = Command.GetCommandFor(Command.CommandsFor.InventoryRestoreText).
                    Where(coms => coms.Action != "FILLER").ToList()
            };

            return result;
        }

        public static CommandGroup AssetCheckViewGroup()
        {
            var result = new CommandGroup();
            // Routes to SettingsAM/WebBasedAssignedAssetCheck, passing true as the single event
            // parameter.
            result.Commands.Add(new Command(Localization.EditNotification, "WebBasedAssignedAssetCheck", "SettingsAM", new PramEventType<bool>(true), new CommandIcon(null, "Edit"), false, false, false, false));

            return result;
        }

        public static CommandGroup NewDetectProfileGroup()
        {
            var result = new CommandGroup();

            // Routes to DetectProfile/Create with no id.
            result.Commands.Add(new Command(Localization.NewProfile, "Create", "DetectProfile", null, new CommandIcon(null, "CirclePlus"), true, true, false));

            return result;
        }

        /// <summary>
        /// param1 is the detect profile id and is used for the Edit route. Remove is added only
        /// when DetectProfile.IsDefaultProfile reports that the id is not the default profile, so
        /// the default one can be edited but not deleted from here.
        /// </summary>
        public static CommandGroup EditAndDeleteDetectProfileGroup(object param1)
        {
            var result = new CommandGroup(showMultiChoice: true);
            int detectProfileId = GetIntFromObject(param1);

            result.Commands.Add(new Command(Localization.Edit, "Edit", "DetectProfile", new PramIdType<int>(detectProfileId), new CommandIcon(null, "Edit"), true, true, false, false));

            if (!DetectProfile.IsDefaultProfile(detectProfileId))
            {
                result.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteDetectProfile();", new CommandIcon(null, "Delete"), false, false, false, false));
            }

            return result;
        }

        public static CommandGroup AddWorkLoadGroup()
        {
            var result = new CommandGroup();
            // Workload commands are handled entirely by the page's workLoadsHelper script object,
            // so none of them set a controller route.
            result.Commands.Add(new Command(Localization.AddWorkLoad, "", "", null, "", "onclick=workLoadsHelper.addWorkLoad();", new CommandIcon(null, "CirclePlus"), false, false, false, false));
            return result;
        }

        public static CommandGroup EditAndDeleteWorkLoadGroup()
        {
            var result = new CommandGroup(showMultiChoice: true);
            result.Commands.Add(new Command(Localization.Edit, "", "", null, "", "onclick=workLoadsHelper.editWorkLoad();", new CommandIcon(null, "Edit"), false, false, false, false));
            result.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=workLoadsHelper.deleteWorkLoad();", new CommandIcon(null, "Delete"), false, false, false, false));
            return result;
        }

        /// <summary>
        /// Four create entries share PeriodicAlert/Create. The first passes no parameters; the
        /// other three pass an example name that preloads a template.
        /// </summary>
        public static CommandGroup CreatePeriodicAlertGroup()
        {
            var result = new CommandGroup();
            var rollableCommandsCommands = new List<Command>();
            rollableCommandsCommands.Add(new Command(Localization.NewPeriodicAlert, "Create", "PeriodicAlert", null, new CommandIcon(null, "CirclePlus"), true, true, false, false));
            rollableCommandsCommands.Add(new Command(Localization.NewDevicesWarrantyExpiration, "Create", "PeriodicAlert", new PramPeriodicAlertCreatePeriodicAlertType<string>("DeviceWarantyExample"), new CommandIcon(null, "CirclePlus"), true, true, false, false));
            rollableCommandsCommands.Add(new Command(Localization.NewSoftwareLicensesValidityExpiration, "Create", "PeriodicAlert", new PramPeriodicAlertCreatePeriodicAlertType<string>("LicenseValidityExample"), new CommandIcon(null, "CirclePlus"), true, true, false, false));
            rollableCommandsCommands.Add(new Command(Localization.NewConfigurationAndOperationIssues, "Create", "PeriodicAlert", new PramPeriodicAlertCreatePeriodicAlertType<string>("ConfigurationAndOperationIssuesExample"), new CommandIcon(null, "CirclePlus"), true, true, false, false));
            // The split button's default click is the first, plain New periodic alert entry. The
            // three templates are reached through the dropdown.
            result.Commands.Add(new RollableAndClickableCommand(
                Localization.NewPeriodicAlert,
                new CommandIcon(null, "CirclePlus"),
                rollableCommandsCommands,
                rollableCommandsCommands.First(),
                Localization.NewPeriodicAlert, null, null));

            return result;
        }

        /// <summary>
        /// param1 is the alert id and param2 must be a boxed bool, otherwise the cast throws. With
        /// a positive id and param2 true, the scripts target that one alert, e.g. id 7 gives
        /// "onclick=deletePeriodicAlert(7);". In every other case the plural scripts act on the
        /// grid selection.
        /// </summary>
        public static CommandGroup EditDeleteAndAllowOrForbidPeriodicAlertGroup(object param1, object param2)
        {
            var result = new CommandGroup(showMultiChoice: true);
            int periodicAlertId = GetIntFromObject(param1);
            bool showMultiChoice = (bool)param2;
            // The single & evaluates both operands, which gives the same result as && here because
            // both are plain comparisons.
            var deleteAction = periodicAlertId > 0 & showMultiChoice ? string.Format("onclick=deletePeriodicAlert({0});", periodicAlertId) : "onclick=deletePeriodicAlerts();";
            var allowAction = periodicAlertId > 0 & showMultiChoice ? string.Format("onclick=allowPeriodicAlert({0});", periodicAlertId) : "onclick=allowPeriodicAlerts();";
            var forbidAction = periodicAlertId > 0 & showMultiChoice ? string.Format("onclick=forbidPeriodicAlert({0});", periodicAlertId) : "onclick=forbidPeriodicAlerts();";

            var commands = new List<Command>();

            if (periodicAlertId > 0)
            {
                // Edit needs a concrete alert, so it is skipped for zero or negative ids.
                commands.Add(new Command(Localization.Edit, "Edit", "PeriodicAlert", new PramIdType<int>(periodicAlertId), new CommandIcon(null, "Edit"), true, true, false, false));
            }
            commands.Add(new Command(Localization.Remove, "", "", null, "", deleteAction, new CommandIcon(null, "Delete"),false, false, false, false));
            bool hasDefinedCommands = false;

            // The null-conditional treats an alert that GetById does not return the same as a
            // disabled one.
            bool periodicAlertEnabled = PeriodicAlert.GetById(periodicAlertId)?.IsEnabled == true;
            // Allow appears for a negative id or for an alert that is not enabled.
            if (periodicAlertId < 0 || periodicAlertEnabled == false)
            {
                hasDefinedCommands = true;
            }
            // Forbid appears when Allow does not, or for any negative id. A negative id gives
            // both; an enabled alert gives Forbid only; a disabled or missing alert with a
            // non-negative id gives Allow only.
            var forbid = !hasDefinedCommands || periodicAlertId < 0;

            if (hasDefinedCommands)
            {
                commands.Add(new Command(Localization.Allow, "", "", null, "", allowAction, new CommandIcon(null, "Completed"), false, false, false, false));
            }
            if (forbid)
            {
                commands.Add(new Command(Localization.Forbid, "", "", null, "", forbidAction, new CommandIcon(null, "StatusCircleBlock"), false, false, false, false));
            }

            result.Commands = commands.ToList();
            return result;
        }

        public static CommandGroup ObjectsDisplayTypeGroup(object selectTreeObject)
        {
            // Chooser that switches the objects view between tree and table.
            var result = new CommandChooserGroup("display-type-chooser-command", string.Empty, string.Empty, new CommandIcon(null, "IntersectShape"));
            bool selectedTree = false;
            // selectTreeObject is turned into text and parsed. On text that is not a boolean,
            // TryParse leaves false, so the Table option is marked selected. A null argument
            // throws on ToString.
            bool.TryParse(selectTreeObject.ToString(), out selectedTree);
            result.Commands.Add(new CommandOption(Localization.Tree, null, "onclick=objectCommands.objectCommands('showTreeOrGrid', true);", selectedTree, true));
            result.Commands.Add(new CommandOption(Localization.Table, null, "onclick=objectCommands.objectCommands('showTreeOrGrid', false);", !selectedTree, true));

            // By construction one of the two options is marked selected. Its text becomes the
            // chooser's visible label.
            if (result.Commands.Any(x => ((CommandOption)x).Selected))
            {
                result.VariableText = result.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
            }
            return result;
        }

        public static CommandGroup ActKindChooserGroup(object helper)
        {
            // helper must be an ActNewHelper, or the cast throws. Its SelectedActKindId is cast to
            // the act-kind enum to mark the matching option as selected.
            var newActHelper = (ActNewHelper)helper;
            tActKind.ActKind selectedActKindEnum = (tActKind.ActKind)newActHelper.SelectedActKindId;
            var result = new CommandChooserGroup("act-kind-chooser-command", string.Empty, string.Empty, new CommandIcon(null, "CategoryClassification"));

            // Note and Message are always offered. Each option's script calls the page's newact
            // jQuery plugin with 'changeActKind' and the numeric act kind.
            result.Commands.Add(new CommandOption(
                    Localization.Note, new CommandIcon(null, "QuickNote", "collapsed-command-fabric__green"),
                    string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.Note), selectedActKindEnum == tActKind.ActKind.Note, true));
            // For a bulk action only Note and Message remain. The meeting, phone, letter, voice,
            // written and other kinds are added only when BulkAction is false.
            if (!newActHelper.BulkAction)
            {
                result.Commands.Add(new CommandOption(
                        Localization.Meeting, new CommandIcon(null, "Cafe", "collapsed-command-fabric__red"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.Meeting), selectedActKindEnum == tActKind.ActKind.Meeting, true));
                result.Commands.Add(new CommandOption(
                        Localization.PhoneCall, new CommandIcon(null, "Phone", "collapsed-command-fabric__blue"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.PhoneCall), selectedActKindEnum == tActKind.ActKind.PhoneCall, true));
                result.Commands.Add(new CommandOption(
                        Localization.Letter, new CommandIcon(null, "EditMail", "collapsed-command-fabric__yellow"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.Letter), selectedActKindEnum == tActKind.ActKind.Letter, true));
                result.Commands.Add(new CommandOption(
                        Localization.VoiceMessage, new CommandIcon(null, "Microphone", "collapsed-command-fabric"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.VoiceMessage), selectedActKindEnum == tActKind.ActKind.VoiceMessage, true));
                // The WrittenMessage label maps to the PaperNote act kind.
                result.Commands.Add(new CommandOption(
                        Localization.WrittenMessage, new CommandIcon(null, "PenWorkspace", "collapsed-command-fabric"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.PaperNote), selectedActKindEnum == tActKind.ActKind.PaperNote, true));
                result.Commands.Add(new CommandOption(
                        Localization.Other, new CommandIcon(null, "Chat", "collapsed-command-fabric__blue"),
                        string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.Other), selectedActKindEnum == tActKind.ActKind.Other, true));
            }
            result.Commands.Add(new CommandOption(
                    Localization.Message, new CommandIcon(null, "Mail", "collapsed-command-fabric"),
                    string.Format("$('.act-action').newact('changeActKind',{0});", (int)tActKind.ActKind.Email), selectedActKindEnum == tActKind.ActKind.Email, true));

            // If the preselected kind is not among the options built, for example Meeting during a
            // bulk action, nothing is marked selected and VariableText is left unset.
            if (result.Commands.Any(x => ((CommandOption)x).Selected))
            {
                result.VariableText = result.Commands.FirstOrDefault(x => ((CommandOption)x).Selected).Text;
            }
            return result;
        }

    }

}
