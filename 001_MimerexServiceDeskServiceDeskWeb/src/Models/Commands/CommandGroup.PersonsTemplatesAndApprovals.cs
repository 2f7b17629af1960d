/*
 * Builds the menus of labelled, iconed commands shown on screens for persons, signatures, ticket
 * templates, acts, knowledge articles, news, organizations, opening hours, ticket columns, states,
 * licence keys, approval schemes and items, and custom items. Each static factory creates a new
 * CommandGroup and reads its loosely typed object arguments by casting, string comparison or
 * GetIntFromObject. It then appends Command objects that either target a controller action with
 * route values or carry an inline onclick script. Some factories also check the current person
 * through PersonPrincipal, or ask DeleteActModel and ApprovalSchemeModel, to decide which commands
 * appear. The factories share no state, and each returns its own group whose Commands list holds
 * the commands in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CustomItems;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        #region Persons

        //Method generates command group for Person > List
        public static CommandGroup AddPersonGroup()
        {
            // A single Create command on the Person controller, with no route values and with show
            // set to true.
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewUser, "Create", "Person", null, new CommandIcon(null, "CirclePlus"), show:true)
                }
            };
        }

        /// <summary>
        /// Offers one Add command that targets the AddSignature action of the Person controller,
        /// with no route values.
        /// </summary>
        public static CommandGroup AddSignatureGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.Add, "AddSignature", "Person", null, new CommandIcon(null, "CirclePlus"))
                }
            };
        }

        #endregion

        #region Preventive maintenance

        //Method generates command group for TicketTemplates > List
        public static CommandGroup NewTicketTemplateGroup()
        {
            // One New command on the TicketTemplate controller; it differs from the person list
            // group in not passing show.
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewTicketTemplate, "New", "TicketTemplate", null, new CommandIcon(null, "CirclePlus"))
                }
            };
        }
        #endregion

        #region Acts

        //Method generates command group 
        public static CommandGroup EditActGroup(object actDetailModel, object showPopup)
        {
            // Commands are added in a fixed order (Edit, then Reply and Forward, then Remove), and
            // the count set for the Remove case below depends on Remove being added last.
            var actCommands = new CommandGroup();
            // The cast throws InvalidCastException if anything other than an ActDetailModel is
            // passed; a null argument passes the cast but fails at the first member access.
            var model = (ActDetailModel)actDetailModel;
            // The as bool? cast yields null for a null argument or anything that is not a boxed
            // bool, so those cases fall back to false.
            bool popup = (showPopup as bool?) ?? false;

            // The rules below hinge on these two flags: an operator (not only a requester) gets
            // the full set, and a requester's access to Edit depends on the work-time role.
            var isRequester = PersonPrincipal.Current.LocalIdentity.Details.IsOnlyRequester();
            var haveWorkTimeRight = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.WorkTime, true);
            // Fixed to true, so every Reply and Forward route built here passes
            // fromEmailCenter=true.
            var fromEmailCenter = true;

            if (model.iActId != null)
            {
                // Operators always get Edit for an existing act; a requester gets it only when
                // they hold the work-time role and authored the act, e.g. requester 7 with the
                // role sees Edit on an act whose liActFromPersonId is 7 but not on one whose
                // liActFromPersonId is 9.
                if ((isRequester && haveWorkTimeRight && PersonPrincipal.CurrentPersonId == model.liActFromPersonId) || !isRequester)
                    actCommands.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "Act", new { id = model.iActId, popup = popup }, new CommandIcon(null, "Edit")));
            }

            // Chat-creation and supported-by-person change acts are left out here, so the chat
            // branch below never adds a second Reply or Forward for the same act.
            if (model.liActKindId != (int)tActKind.ActKind.CreateChat && model.liActKindId != (int)tActKind.ActKind.ChangeSupportedByPerson && model.iActId != null)
            {
                // The operator and requester Reply branches are mutually exclusive, so exactly one
                // Reply is added: operators reply to all, requesters reply to the message only.
                if (!isRequester)
                    actCommands.Commands.Add(new Command(Resources.Localization.Reply, "New", "Act", new { actId = model.iActId, type = tActKind.ActKind.Email, mode = ActNewModel.SendingModes.ReplyToAll, fromEmailCenter = fromEmailCenter, popup = popup }, new CommandIcon(null, "Reply")));

                if (isRequester)
                    actCommands.Commands.Add(new Command(Resources.Localization.Reply, "New", "Act", new { actId = model.iActId, type = tActKind.ActKind.Email, mode = ActNewModel.SendingModes.ReplyMessage, fromEmailCenter = fromEmailCenter, popup = popup }, new CommandIcon(null, "Reply")));

                // Forward is offered only to operators.
                if (!isRequester)
                    actCommands.Commands.Add(new Command(Resources.Localization.Forward, "New", "Act", new { actId = model.iActId, type = tActKind.ActKind.Email, mode = ActNewModel.SendingModes.ForwardMessage, fromEmailCenter = fromEmailCenter, popup = popup }, new CommandIcon(null, "Forward")));

            }


            //only for operators
            if (!isRequester && model.liActKindId == (int)ActKind.CreateChat && (model.ActOperationId == (int)tActOperation.ActOperation.ChatByCreator || model.ActOperationId == (int)tActOperation.ActOperation.ChatByParticipant || model.ActOperationId == (int)tActOperation.ActOperation.ChatByTicketLocade))
            {
                // Operators get Reply-to-all and Forward on chat acts created by the creator, a
                // participant or the ticket, using the same Email act kind as ordinary replies.
                actCommands.Commands.Add(new Command(Resources.Localization.Reply, "New", "Act", new { actId = model.iActId, type = tActKind.ActKind.Email, mode = ActNewModel.SendingModes.ReplyToAll, fromEmailCenter = fromEmailCenter, popup = popup }, new CommandIcon(null, "Reply")));
                actCommands.Commands.Add(new Command(Resources.Localization.Forward, "New", "Act", new { actId = model.iActId, type = tActKind.ActKind.Email, mode = ActNewModel.SendingModes.ForwardMessage, fromEmailCenter = fromEmailCenter, popup = popup }, new CommandIcon(null, "Forward")));
            }

            if (model.iActId != null)
            {
                // Only built when the act has an id, because the cast from the nullable id needs a
                // value.
                DeleteActModel deleteActModel = new DeleteActModel((int)model.iActId);

                // Remove appears only when DeleteActModel grants the current person the right to
                // delete this act.
                if (deleteActModel.HasRightToDelete())
                {
                    // The script passes the act id, the page callback deleteSucceededCallback and
                    // true to deleteAct.
                    actCommands.Commands.Add(new Command(Resources.Localization.RemoveAct, "", "", null, "",
                        string.Format("onclick=deleteAct({0},deleteSucceededCallback,true);", model.iActId), new CommandIcon(null, "Delete")));
                    // For example, an operator seeing Edit, Reply, Forward and Remove gets Count 4
                    // and VisibleCommandsCount 3; without the delete right this line never runs
                    // and VisibleCommandsCount keeps its default.
                    actCommands.VisibleCommandsCount = actCommands.Commands.Count - 1; // odstanim posledny lebo je to command na vymazanie aktu
                }

            }

            // The group may be empty, for example for a requester without the work-time role
            // viewing a chat-creation act.
            return actCommands;
        }
        #endregion

        #region KnowledgeBase        
        /// <summary>
        /// param1 is the article id and param2 chooses between Remove and Restore; the two are
        /// never offered together.
        /// </summary>
        public static CommandGroup ShowAndEditAndRemoveKnowledgeGroup(object param1, object param2)
        {
            var knowledgeBaseCommand = new CommandGroup(true);

            // string.Equals(object) matches only a string, so a boxed bool true counts as false
            // here; only the exact string "true" enables restore.
            bool canRestore = "true".Equals(param2);

            // Show and Edit each convert param1 with GetIntFromObject separately.
            knowledgeBaseCommand.Commands.Add(new Command(Resources.Localization.Show, "Index", "Knowledge", new { id = GetIntFromObject(param1) }, new CommandIcon(null, "OpenInNewTab"), show: true));
            knowledgeBaseCommand.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "Knowledge", new { id = GetIntFromObject(param1) }, new CommandIcon(null, "Edit"), show: true, separator: true));
            if (canRestore)
            {
                knowledgeBaseCommand.Commands.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=restore();", new CommandIcon(null, "RemoveFromTrash")));
            }
            else
            {
                knowledgeBaseCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeKnowledge();", new CommandIcon(null, "Delete")));
            }

            return knowledgeBaseCommand;
        }
        #endregion

        #region TicketTemplates        
        /// <summary>
        /// Remove is always offered, and Restore is added after it when param2 is non-empty, so
        /// both can appear together.
        /// </summary>
        public static CommandGroup EditAndScheduleAndRemoveTicketTemplateGroup(object param1, object param2)
        {
            var templateCommand = new CommandGroup(true);

            // ToString on a null param2 throws NullReferenceException, so callers must pass a
            // value, even an empty string.
            string del = param2.ToString();

            templateCommand.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "TicketTemplate", new { id = GetIntFromObject(param1) }, new CommandIcon(null, "Edit"), show: true, separator: true));
            templateCommand.Commands.Add(new Command(Resources.Localization.Schedule, "Schedule", "TicketTemplate", new { id = GetIntFromObject(param1) }, new CommandIcon(null, "Clock"), show: true, separator: true));
            templateCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeTemplates();", new CommandIcon(null, "Delete")));
            if (del != "")
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=restoreTemplates();", new CommandIcon(null, "RemoveFromTrash")));
            }

            return templateCommand;
        }
        /// <summary>
        /// Remove always appears; Restore is added only when canRestore converts to exactly 1, so
        /// 0, 2 or any other value leaves just Remove.
        /// </summary>
        public static CommandGroup RemoveAndRestoreTicketTemplateGroup(object canRestore)
        {
            var templateCommand = new CommandGroup(true);

            templateCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeTemplates();", new CommandIcon(null, "Delete")));
            int can = GetIntFromObject(canRestore);

            if (can == 1)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=restoreTemplates();", new CommandIcon(null, "RemoveFromTrash")));
            }
            return templateCommand;
        }

        #endregion

        #region PersonSettings
        /// <summary>
        /// param converts to the signatureId route value for Edit, and Remove calls removeSignature
        /// with no argument.
        /// </summary>
        public static CommandGroup EditAndRemoveSignatureGroup(object param)
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.Edit, "EditSignature", "Person", new { signatureId = GetIntFromObject(param) }, new CommandIcon(null, "Edit"), show: true, separator: true),
                    new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeSignature();", new CommandIcon(null, "Delete"))
                }
            };
        }

        /// <summary>
        /// The group holds one Settings command whose script calls setOutOfOffice with no
        /// arguments.
        /// </summary>
        public static CommandGroup SetOutOfOfficeForPersonGroup(object param)
        {
            return new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Resources.Localization.SetOutOfOfficeForPerson, "", "", null, "", "onclick=setOutOfOffice();", new CommandIcon(null, "Settings"))
                }
            };
        }

        #endregion

        #region PersonsCommandGroup

        /// <summary>
        /// Returns Edit, ChangePassword and Remove for most people, but an empty group when the
        /// target is an admin and the current person is not.
        /// </summary>
        public static CommandGroup EditSetPswrdAndRemovePersonGroup(object personId, object isFromAd)
        {
            int id = GetIntFromObject(personId);
            // Only a converted value of exactly 1 counts as a directory account; any other value,
            // including 0, allows ChangePassword.
            bool isAd = GetIntFromObject(isFromAd) == 1;

            // canBeEdited is true exactly when editing is withheld: the target person is an admin
            // and the current person is not.
            bool canBeEdited = PersonRights.IsAdmin(id) && !PersonPrincipal.CurrentPerson.IsAdmin();

            var templateCommand = new CommandGroup(true);
            if (!canBeEdited)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "Person", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                if (!isAd)
                {
                    // The person id is embedded in the script as setUserPassword(id).
                    templateCommand.Commands.Add(new Command(Resources.Localization.ChangePassword, "", "", null, "", string.Format("onclick=setUserPassword({0});", id), new CommandIcon(null, "Lock")));
                }
                templateCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=deletePerson();", new CommandIcon(null, "Delete")));
            }

            return templateCommand;
        }
        #endregion

        #region News

        /// <summary>
        /// param1 is the news id and param2 controls Hide for all; Show, Edit and Send are always
        /// added in that order.
        /// </summary>
        public static CommandGroup ShowAndEditAndSendGroup(object param1, object param2)
        {
            var News = new CommandGroup(true);

            bool canRestore = "true".Equals(param2);

            int id = GetIntFromObject(param1);

            News.Commands.Add(new Command(Resources.Localization.Show, "ShowNews", "News", new { id = id }, new CommandIcon(null, "OpenInNewTab"), show: true));
            // This Edit uses the Command overload with empty string arguments before the icon,
            // unlike the plain Edit commands elsewhere.
            News.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "News", new { id = id }, "", "", new CommandIcon(null, "Edit"), show: true, separator: true));
            // The send command is built by Command.SendNewsCommand with the id and two true flags.
            News.Commands.Add(Command.SendNewsCommand(id, true, true));

            // The non-short-circuit & evaluates both sides; Hide is added only for a non-zero id
            // when param2 is the string "true" (a boxed bool does not match).
            if (GetIntFromObject(param1) != 0 & canRestore)
              News.Commands.Add(new Command(Resources.Localization.HideForAll, "", "", null, "", "onclick=hide();", new CommandIcon(null, "Hide3")));

            return News;
        }

        #endregion

        #region Organizations
        /// <summary>
        /// param1 is the organization id, and param2 selects the remove and restore commands as a
        /// code from 1 to 3.
        /// </summary>
        public static CommandGroup OrganizationEditAndRecoverOrRemoveGroup(object param1, object param2)
        {
            var templateCommand = new CommandGroup(true);

            int number = GetIntFromObject(param1);

            // Edit needs a positive id, so 0 or a negative converted value gives no Edit.
            if (number > 0)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.Edit, "Edit", "Organization", new { id = number }, new CommandIcon(null, "Edit"), show: true, separator: true));
            }

            // Codes: 1 adds Remove, 2 adds Restore, 3 adds both in that order, and any other value
            // adds neither; for example (5, 3) yields Edit, Remove, Restore.
            int param = GetIntFromObject(param2);

            if (param == 1)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeOrRecoverOrganization(true);", new CommandIcon(null, "Delete")));
            }

            if (param == 2)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=removeOrRecoverOrganization(false);", new CommandIcon(null, "RemoveFromTrash")));
            }

            if (param == 3)
            {
                templateCommand.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeOrRecoverOrganization(true);", new CommandIcon(null, "Delete")));
                templateCommand.Commands.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", "onclick=removeOrRecoverOrganization(false);", new CommandIcon(null, "RemoveFromTrash")));
            }

            return templateCommand;
        }
        #endregion

        #region OpeningHours
        /// <summary>
        /// Builds a nested Edit menu for an opening-hours record plus one of two Remove scripts.
        /// </summary>
        public static CommandGroup EditAndRemoveOpeningHoursGroup(object param1, object param2)
        {
            var templateCommand = new CommandGroup(true);

            int id = GetIntFromObject(param1);
            List<Command> commands = new List<Command>();

            List<Command> coms = new List<Command>();

            // For a positive id the three editors (properties, weekly hours, exceptions) go into
            // one RollableCommand labelled Edit, not into the top-level list.
            if (id > 0)
            {
                coms.Add(new Command(Resources.Localization.Properties, "Edit", "OpeningHour", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                coms.Add(new Command(Resources.Localization.OpeningHours, "WeekOpeningHours", "OpeningHour", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                coms.Add(new Command(Resources.Localization.OpeningHoursExceptions, "OpeningHoursExceptions", "OpeningHour", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                commands.Add(new RollableCommand(Resources.Localization.Edit, new CommandIcon(null, "Edit"), coms));
            }

            int param = GetIntFromObject(param2);

            // Code 1 calls removeOpeningHours and code 2 calls removeOpeningHour; any other value
            // adds no Remove.
            if (param == 1)
            {
                commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeOpeningHours();", new CommandIcon(null, "Delete")));
            }

            if (param == 2)
            {
                commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=removeOpeningHour();", new CommandIcon(null, "Delete")));
            }

            // Assigning replaces the group's Commands list as a whole with a copy of the local
            // list.
            templateCommand.Commands = commands.ToList();

            return templateCommand;
        }
        #endregion

        #region TicketsColumns
        /// <summary>
        /// One Add command whose script calls addTicketColumn.
        /// </summary>
        public static CommandGroup AddTicketColumnGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.Add, "", "", null, "", "onclick=addTicketColumn();", new CommandIcon(null, "CirclePlus"))
                }
            };
        }

        /// <summary>
        /// One Delete command whose script calls deleteTicketColumn.
        /// </summary>
        public static CommandGroup DeleteTicketColumnGroup()
        {
            return new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Resources.Localization.Delete, "", "", null, "", "onclick=deleteTicketColumn();", new CommandIcon(null, "Delete"))
                }
            };
        }
        #endregion

        #region States

        /// <summary>
        /// fromEditor picks which script the single New state command runs.
        /// </summary>
        public static CommandGroup CreateStateGroup(object fromEditor)
        {
            var States = new CommandGroup();

            // Unboxing throws for a null or non-bool argument, so callers must pass a bool.
            if ((bool)fromEditor)
            {
                // Inside the editor, the command clicks the first element with class
                // new-form-editor-new-button through jQuery, not calling createState.
                States.Commands.Add(new Command(Resources.Localization.NewState, "", "", null, "", "onclick=$('.new-form-editor-new-button').first().click();", new CommandIcon(null, "CirclePlus")));
            }
            else
            {
                States.Commands.Add(new Command(Resources.Localization.NewState, "", "", null, "", "onclick=createState()", new CommandIcon(null, "CirclePlus")));
            }

            return States;
        }

        #endregion

        #region License

        /// <summary>
        /// The group stays empty unless the current person is an admin and the activation key is
        /// not a SaaS key.
        /// </summary>
        public static CommandGroup EnterActivationKeyGroup()
        {
            var command = new CommandGroup();
            if (PersonPrincipal.CurrentPerson.IsAdmin() && !ActivationHelper.Key.isSaasKey())
            {
                command.Commands.Add(new Command(Resources.Localization.EnterActivationKey, "EnterKey", "License", null, new CommandIcon(null, "Permissions")));
            }

            return command;
        }

        #endregion

        #region ApprovalSchemes


        /// <summary>
        /// param1 is a comma-separated pair "type,id"; for example "1,42" gives type 1 and scheme
        /// 42.
        /// </summary>
        public static CommandGroup ApprovalSchemeOperationsGroup(object showDelete, object param1)
        {
            var ApprovalScheme = new CommandGroup(true);

            // A value with no comma leaves one element, so reading arr[1] throws
            // IndexOutOfRangeException.
            string[] arr = param1.ToString().Split(',');

            int type = GetIntFromObject(arr[0]);
            int approvalSchemeId = GetIntFromObject(arr[1]);

            List<Command> commands = new List<Command>();

            List<Command> coms = new List<Command>();

            // The Edit submenu needs both type 1 and the model's permission for this scheme; with
            // type 1 but no permission, Replace is still added below.
            if (type == 1 && ApprovalSchemeModel.CanBeEditedOrDeleted(approvalSchemeId))
            {
                coms.Add(new Command(Resources.Localization.Properties, "Edit", "ApprovalScheme", new { id = approvalSchemeId }, new CommandIcon(null, "Edit"), show: true, separator: true));
                coms.Add(new Command(Resources.Localization.ApprovalItems, "ApprovalItems", "ApprovalScheme", new { id = approvalSchemeId }, new CommandIcon(null, "Edit"), show: true, separator: true));
                commands.Add(new RollableCommand(Resources.Localization.Edit, new CommandIcon(null, "Edit"), coms));
            }

            // Create copy is added for every type and permission.
            commands.Add(new Command(Resources.Localization.CreateCopy, "", "", null, "", "onclick=approvalSchemeHelper.createCopyApprovalScheme();", new CommandIcon(null, "Copy")));
            if (type == 1)
            {
                commands.Add(new Command(Resources.Localization.Replace, "", "", null, "", "onclick=approvalSchemeHelper.replaceApprovalScheme();", new CommandIcon(null, "PaddingRight")));
            }

            // Like the other "true" checks, only the string "true" shows Remove; a boxed bool does
            // not match.
            if ("true".Equals(showDelete))
            {
                commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=approvalSchemeHelper.deleteApprovalScheme();", new CommandIcon(null, "Delete")));
            }

            ApprovalScheme.Commands = commands.ToList();
            return ApprovalScheme;
        }

        /// <summary>
        /// param1 is the scheme id and param2 a flag where 0 allows Remove.
        /// </summary>
        public static CommandGroup ApprovalSchemeDetailGroup(object param1, object param2)
        {
            var ApprovalScheme = new CommandGroup(true);

            int approvalSchemeId = GetIntFromObject(param1);
            int canBeDeleted = GetIntFromObject(param2);

            List<Command> commands = new List<Command>();

            List<Command> coms = new List<Command>();

            if (ApprovalSchemeModel.CanBeEditedOrDeleted(approvalSchemeId))
            {
                coms.Add(new Command(Resources.Localization.Properties, "Edit", "ApprovalScheme", new { id = approvalSchemeId }, new CommandIcon(null, "Edit"), show: true, separator: true));
                coms.Add(new Command(Resources.Localization.ApprovalItems, "ApprovalItems", "ApprovalScheme", new { id = approvalSchemeId }, new CommandIcon(null, "Edit"), show: true, separator: true));
                commands.Add(new RollableCommand(Resources.Localization.Edit, new CommandIcon(null, "Edit"), coms));
            }

            // Remove is added only when param2 converts to 0; any non-zero value hides it.
            if (canBeDeleted == 0)
            {
                commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=deleteApprovalScheme();", new CommandIcon(null, "Delete")));
            }


            ApprovalScheme.Commands = commands.ToList();
            return ApprovalScheme;
        }

        /// <summary>
        /// One New schema command targeting Create on the ApprovalScheme controller, with show and
        /// separator set.
        /// </summary>
        public static CommandGroup AddApprovalSchemeGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewSchema, "Create", "ApprovalScheme", null, new CommandIcon(null, "CirclePlus"), show: true, separator: true)
                }
            };
        }
        #endregion

        #region ApprovalItems

        /// <summary>
        /// One New approval item command whose script calls approvalItemHelper.addApprovalItem.
        /// </summary>
        public static CommandGroup AddApprovalItemGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewApprovalItem, "", "" , null, "", "onclick=approvalItemHelper.addApprovalItem();", new CommandIcon(null, "CirclePlus"))
                }
            };
        }
        /// <summary>
        /// Remove is always offered; Edit is added before it only when param1 is a boxed true.
        /// </summary>
        public static CommandGroup ApprovalItemsOperationsGroup(object param1)
        {
            var ApprovalItem = new CommandGroup(true);

            // The as bool? cast turns null and non-bool arguments into null, which hides Edit.
            bool? showEdit = param1 as bool?;
            if (showEdit != null && showEdit.Value)
            {
                ApprovalItem.Commands.Add(new Command(Resources.Localization.Edit, "", "", null, "", "onclick=approvalItemHelper.editApprovalItem();", new CommandIcon(null, "Edit")));
            }

            ApprovalItem.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", "onclick=approvalItemHelper.deleteApprovalItems();", new CommandIcon(null, "Delete")));

            return ApprovalItem;
        }

        /// <summary>
        /// Each arrow appears only when its argument is a boxed true; the group is empty when
        /// neither is.
        /// </summary>
        public static CommandGroup MoveApprovalItemsGroup(object showUpArrow, object showDownArrow)
        {
            var ApprovalItem = new CommandGroup(true);

            bool? up = showUpArrow as bool?;
            bool? down = showDownArrow as bool?;

            if (up != null && up.Value)
            {
                // moveItems takes false for up and true for down.
                ApprovalItem.Commands.Add(new Command(Resources.Localization.Up, "", "", null, "", "onclick=approvalItemHelper.moveItems(false);", new CommandIcon(null, "Up")));
            }

            if (down != null && down.Value)
            {
                ApprovalItem.Commands.Add(new Command(Resources.Localization.Down, "", "", null, "", "onclick=approvalItemHelper.moveItems(true);", new CommandIcon(null, "Down")));
            }

            return ApprovalItem;
        }

        #endregion

        #region CustomItems

        /// <summary>
        /// One New custom item command targeting Create on the CustomItem controller, with show and
        /// separator set.
        /// </summary>
        public static CommandGroup CreateCustomItemGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewCustomItem, "Create", "CustomItem", null, new CommandIcon(null, "CirclePlus"), show:true, separator: true)
                }
            };
        }

        /// <summary>
        /// Remove builds its script from param1's string form.
        /// </summary>
        public static CommandGroup DeleteCustomItemGroup(object param1)
        {
            var ApprovalItem = new CommandGroup(true);
            
            // param1 is written inside single quotes, so the script passes it as a string, unlike
            // the unquoted numeric id used by EditAndDeleteCustomItemGroup.
            ApprovalItem.Commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", string.Format("onclick=deleteCustomItem('{0}');", param1), new CommandIcon(null, "Delete")));
            
            return ApprovalItem;
        }

        /// <summary>
        /// item is the custom item id and showEditValues decides whether Edit opens a submenu.
        /// </summary>
        public static CommandGroup EditAndDeleteCustomItemGroup(object item, object showEditValues)
        {
            var CustomItem = new CommandGroup(true);
            
            int id = GetIntFromObject(item);
            List<Command> commands = new List<Command>();
            
            // bool.Parse takes "true" or "false" in any letter case and throws FormatException for
            // anything else; a null argument throws before parsing.
            if (bool.Parse(showEditValues.ToString()))
            {
                // With value editing on, Edit becomes a RollableCommand holding Properties and
                // Value list; otherwise it is a single Edit action.
                List<Command> coms = new List<Command>();
                coms.Add(new Command(Resources.Localization.Properties, "Edit", "CustomItem", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                coms.Add(new Command(Resources.Localization.ValueList, "ColumnValues", "CustomItem", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
                commands.Add(new RollableCommand(Resources.Localization.Edit, new CommandIcon(null, "Edit"), coms));
            }
            else
            {
                commands.Add(new Command(Resources.Localization.Edit, "Edit", "CustomItem", new { id = id }, new CommandIcon(null, "Edit"), show: true, separator: true));
            }
            // Remove is always added last, with the numeric id embedded unquoted as
            // deleteCustomItem(id).
            commands.Add(new Command(Resources.Localization.Remove, "", "", null, "", string.Format("onclick=deleteCustomItem({0});", id), new CommandIcon(null, "Delete")));

            CustomItem.Commands = commands.ToList();
            
            return CustomItem;
        }

        /// <summary>
        /// One New value command whose script calls addColumnValue.
        /// </summary>
        public static CommandGroup NewColumnVaueGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.NewValue, "", "", null, "", "onclick=addColumnValue();", new CommandIcon(null, "CirclePlus"))
                }
            };
        }

        /// <summary>
        /// Edit and Remove scripts take no arguments.
        /// </summary>
        public static CommandGroup EditAndRemoveColumnValueGroup()
        {
            return new CommandGroup
            {
                Commands =
                {
                    new Command(Resources.Localization.Edit, "", "", null, "", "onclick=editColumnValue();", new CommandIcon(null, "Edit")),
                    new Command(Resources.Localization.Remove, "", "", null, "", "onclick=deleteColumnValue();", new CommandIcon(null, "Delete"))
                }
            };
        }

        /// <summary>
        /// Each of the helper's four flags adds one move command, in the order up, down, increase
        /// level, decrease level, so the group can hold zero to four commands.
        /// </summary>
        public static CommandGroup MoveColumnValueGroup(object columnHelper)
        {
            var command = new CommandGroup();
            // The cast throws InvalidCastException for any other type; a null argument passes the
            // cast but fails on the first flag read.
            CustomItemColumnValuesHelper helper = (CustomItemColumnValuesHelper)columnHelper;

            if (helper.ShowPrevNode)
            {
                // Each command passes its direction keyword to sendUpdate and sets a fifth string
                // argument (here moveUp).
                command.Commands.Add(new Command(Resources.Localization.MoveUp, "", "", null, "moveUp", "onclick=sendUpdate('prevNode');", new CommandIcon(null, "Up")));
            }

            if (helper.ShowNextNode)
            {
                command.Commands.Add(new Command(Resources.Localization.MoveDown, "", "", null, "moveDown", "onclick=sendUpdate('nextNode');", new CommandIcon(null, "Down")));
            }

            if (helper.ShowNextParent)
            {
                // Increase level sends 'nextParent' and uses the Back icon, while decrease level
                // below sends 'inner' with the Forward icon.
                command.Commands.Add(new Command(Resources.Localization.IncreaseLevel, "", "", null, "increaseLevel", "onclick=sendUpdate('nextParent');", new CommandIcon(null, "Back")));
            }

            if (helper.ShowInner)
            {
                command.Commands.Add(new Command(Resources.Localization.DecreaseLevel, "", "", null, "decreaseLevel", "onclick=sendUpdate('inner');", new CommandIcon(null, "Forward")));
            }

            return command;
        }
        #endregion
    }
}
