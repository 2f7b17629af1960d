/*
 * Builds the toolbar command sets for the user, group, section-right, organization, process,
 * opening-hours, integrated-authentication, received-message-rule and SLA administration screens.
 * Each static factory creates a new CommandGroup and fills its Commands list with Command entries.
 * An entry either names a controller action with route values or carries an onclick script call.
 * RollableCommand gathers several entries under one Edit item. The selection-dependent factories
 * read comma-separated state strings or integer flags from their object parameters to decide which
 * entries appear, and several also check the current principal's roles and the activated modules.
 * No state is kept between calls.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
	{
		/// <summary>
		/// Builds the commands for the selected person rows. param1 carries the person id. param2
		/// is a comma-separated string: its first part is the hidden flag, its second part is empty
		/// or non-empty to choose between Remove and RestoreRemoved, and its third part is the
		/// selected-row count. For a non-administrator person and "False,,1", the group holds the
		/// Edit roll-up, Remove, Hide, out-of-office and profile entries, plus ChangePassword when
		/// allowed.
		/// </summary>
		public static CommandGroup SelectedUserGroup(object param1, object param2)
		{
			var group = new CommandGroup(true);
			int personId = GetIntFromObject(param1);
			// Parts 0 and 2 are read unconditionally, so the string must split into at least three
			// parts; part 1 is read only when isAdmin is false.
			String[] lastLogonWarningArray = param2.ToString().Split(',');

			bool isHidden;
			// If the flag does not parse, isHiddenParsed stays false and neither Hide nor
			// RestoreHidden is offered.
			bool isHiddenParsed = bool.TryParse(lastLogonWarningArray[0].ToString(), out isHidden);
			int selectedCount;
			// The Edit roll-up and the out-of-office entry need this count to parse and equal
			// exactly 1; with several rows selected, only the remaining entries appear.
			bool isSelectedCountParsed = int.TryParse(lastLogonWarningArray[2].ToString(), out selectedCount);
			
			var person = Models.Database.tPerson.Get(personId);
			
			// The null-conditional comparison makes a person who cannot be loaded count as unable
			// to set a password.
			bool changePassword = person?.CanSetPassword() == true;
            // True only when the target person is an administrator and the viewer is not. In that
            // case Properties, Membership, Remove or RestoreRemoved, and ChangePassword are
            // withheld, while hiding, out-of-office and profile stay available.
            bool isAdmin = Mimerex.API.Common.PersonRights.IsAdmin(personId) && !Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin();


			List<Command> commands = new List<Command>();
            if (isSelectedCountParsed && selectedCount == 1)
			{
				List<Command> subCommands = new List<Command>();
				if(!isAdmin)
					subCommands.Add(new Command(Localization.Properties, CommandAction.Edit, CommandController.User, new { id = personId } , new CommandIcon(), true, true));
				// Administrators always get Membership; settings managers get it only when isAdmin
				// is false.
				if (Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin() || (Infrastructure.PersonPrincipal.CurrentPerson.IsSettingsManager() && !isAdmin))
					subCommands.Add(new Command(Localization.Membership, CommandAction.Membership, CommandController.Group, new { userId = personId }, new CommandIcon(), true, true));
                // Each activated module adds its own sub-entries, so the roll-up's content depends
                // on which modules ActivationHelper reports as activated.
                if (Infrastructure.ActivationHelper.IsSdActivated)
                {
                    subCommands.Add(new Command(Localization.RequesterOfServices, CommandAction.UserSlas, CommandController.Slas, new { userId = personId }, new CommandIcon(), true, true));
                    subCommands.Add(new Command(Localization.ServiceTeamRoles, CommandAction.UserRights, CommandController.Rights, new { userId = personId }, new CommandIcon(), true, true));
                }
                // Passes the person id with roleId = 0, mirroring SelectedGroup, which passes
                // personId = 0 and the group id as roleId to the same NodeSecurity action.
                if (Infrastructure.ActivationHelper.IsAmActivated)
                    subCommands.Add(new Command(Localization.NodeSecurity, CommandAction.NodeSecurity, CommandController.Node, new { personId, roleId = 0 }, new CommandIcon(), true, true));
                if (Infrastructure.ActivationHelper.IsAttendanceActivated)
                    subCommands.Add(new Command(Localization.WorkLoads, CommandAction.Index, CommandController.WorkLoads, new { personId }, new CommandIcon(), true, true));
                commands.Add(new RollableCommand(Localization.Edit, new CommandIcon("Edit"), subCommands));
			}

            if (!isAdmin)
            {
				// An empty second part selects Remove, calling removeOrRecoverUser with true; any
				// other text selects RestoreRemoved with false.
				if ("".Equals (lastLogonWarningArray[1]))
					commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeOrRecoverUser(" + personId.ToString() + ",true);", new CommandIcon("Delete")));
				else
					commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=removeOrRecoverUser(" + personId.ToString() + ",false);", new CommandIcon("RemoveFromTrash")));
            }

            // When the flag parses, a hidden person gets RestoreHidden (showOrHideUser with false)
            // and a visible one gets Hide (showOrHideUser with true).
            if (isHiddenParsed)
            {
                if (isHidden)
                    commands.Add(new Command(Localization.RestoreHidden, "", "", null, "", "onclick=showOrHideUser(" + personId.ToString() + ",false);", new CommandIcon("View")));
                else
                    commands.Add(new Command(Localization.Hide, "", "", null, "", "onclick=showOrHideUser(" + personId.ToString() + ",true);", new CommandIcon("Hide3")));
            }

            if (isSelectedCountParsed && selectedCount == 1)
			{
				commands.Add(new Command(Localization.SetOutOfOfficeForPerson, "", "", null, "", "onclick=setUserOutOfOffice(" + personId.ToString() + ");", new CommandIcon("Settings")));
			}

			// SetProfile is added whatever the selection count and the roles involved.
			commands.Add(new Command(Localization.SetProfile, "", "", null, "", "onclick=setUserProfile(" + personId.ToString() + ");", new CommandIcon("Settings")));
			
			if (changePassword && !isAdmin)
                commands.Add(new Command(Localization.ChangePassword, "", ""	, null, "", "onclick=setUserPassword(" + personId.ToString() + ");", new CommandIcon("Lock")));

			group.Commands = commands.ToList();
			// Caps the visible count at three: five commands give 3 and two commands give 2. Among
			// these factories, only this one sets VisibleCommandsCount.
			group.VisibleCommandsCount = group.Commands.Count < 3 ? group.Commands.Count : 3;
			return group;
		}

		/// <summary>
		/// Builds the Edit roll-up and Remove entry for one selected group, whose id comes from
		/// param. GroupDetailModel supplies RoleBehaviorId and bRoleEveryone, and the private-group
		/// check further limits viewers who are not administrators.
		/// </summary>
		public static CommandGroup SelectedGroup(object param)
		{
			CommandGroup group = new CommandGroup(true);

			int groupId = GetIntFromObject(param);
			List<Command> commands = new List<Command>();
			List<Command> subCommands = new List<Command>();
			var model = GroupDetailModel.Get(groupId);
			// True when IsMemberOfAnotherRole, called with the arguments shown, reports membership
			// and the viewer is not an administrator. It hides Properties, denies Members and
			// Membership to settings managers, and suppresses Remove.
			bool isAffectedByPrivateGroupRule = Mimerex.API.Common.Role.IsMemberOfAnotherRole(groupId, null, 3) && !Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin();
			// Properties is offered only when RoleBehaviorId is not 20, bRoleEveryone is false and
			// the private-group rule does not apply.
			if (model.RoleBehaviorId != 20 && !model.bRoleEveryone && !isAffectedByPrivateGroupRule)
        	subCommands.Add(new Command(Localization.Properties, CommandAction.Edit, CommandController.Group, new { id = groupId }, new CommandIcon(), true, true));
			// Administrators always get Members and Membership; settings managers get them only
			// when the private-group rule does not apply.
			if (Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin() || (Infrastructure.PersonPrincipal.CurrentPerson.IsSettingsManager() && !isAffectedByPrivateGroupRule))
			{
				subCommands.Add(new Command(Localization.Members, CommandAction.Members, CommandController.Group, new { id = groupId }, new CommandIcon(), true, true));
				subCommands.Add(new Command(Localization.Membership, CommandAction.Membership, CommandController.Group, new { Id = groupId }, new CommandIcon(), true, true));
			}
			if (Infrastructure.ActivationHelper.IsSdActivated)
            {
				subCommands.Add(new Command(Localization.RequesterOfServices, CommandAction.RoleSlas, CommandController.Slas, new { roleId = groupId }, new CommandIcon(), true, true));
				subCommands.Add(new Command(Localization.ServiceTeamRoles, CommandAction.RoleRights, CommandController.Rights, new { roleId = groupId }, new CommandIcon(), true, true));
			}
			// The group form of NodeSecurity passes personId = 0 and the group id as roleId.
			if(Infrastructure.ActivationHelper.IsAmActivated)
				subCommands.Add(new Command(Localization.NodeSecurity, CommandAction.NodeSecurity, CommandController.Node, new { personId = 0, roleId = groupId }, new CommandIcon(), true, true));
			// The Edit roll-up is added unconditionally, whatever sub-entries qualified.
			commands.Add(new RollableCommand(Localization.Edit, new CommandIcon("Edit"), subCommands));
			// Remove passes the group id to deleteGroup, whereas MultiSelectedGroup calls
			// deleteGroup with no argument.
			if (!isAffectedByPrivateGroupRule)
				commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteGroup(" + groupId.ToString() + ");", new CommandIcon("Delete")));
			group.Commands = commands.ToList();
			return group;
		}

		/// <summary>
		/// Offers only Remove for a multi-row group selection.
		/// </summary>
		public static CommandGroup MultiSelectedGroup()
		{
			List<Command> commands = new List<Command>();
			commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteGroup();", new CommandIcon("Delete")));
			CommandGroup group = new CommandGroup(true);
			group.Commands = commands.ToList();
			return group; 
		}
		public static CommandGroup NewGroup()
		{
			List<Command> commands = new List<Command>();
			// Create link for a new group; no route values are passed.
			commands.Add(new Command(Localization.NewGroup, CommandAction.Create, CommandController.Group, null, new CommandIcon("CirclePlus")));
			CommandGroup group = new CommandGroup();
			group.Commands = commands.ToList();
			return group; 
		}

		public static CommandGroup AddMemberGroup()
		{
			List<Command> commands = new List<Command>();
			commands.Add(new Command(Localization.Add, "", "", null, "", "onclick=addMember();", new CommandIcon("CirclePlus")));
			CommandGroup group = new CommandGroup();
			group.Commands = commands.ToList();
			return group; 
		}
		/// <summary>
		/// A positive id in param1 selects the group variant of the add-membership script; zero or
		/// a negative id selects the person variant. The entry is added to the list the group
		/// already holds rather than a new list.
		/// </summary>
		public static CommandGroup AddMembershipGroup(object param1)
		{
			CommandGroup group = new CommandGroup();
			if (GetIntFromObject(param1) > 0)
				group.Commands.Add(new Command(Localization.Add, "", "", null, "", "onclick=addMembershipForGroup();", new CommandIcon("CirclePlus")));
			else
				group.Commands.Add(new Command(Localization.Add, "", "", null, "", "onclick=addMembershipForPerson();", new CommandIcon("CirclePlus")));
			return group;
		}

		public static CommandGroup DeleteMemberGroup()
		{
			List<Command> commands = new List<Command>();
			commands.Add(new Command(Localization.Delete, "", "", null, "", "onclick=deleteMember();", new CommandIcon("Delete")));
			CommandGroup group = new CommandGroup(true);
			group.Commands = commands.ToList();
			return group;
		}

        /// <summary>
        /// Builds the commands for several selected people from two integer flags. param2 chooses
        /// the removal entries: 0 gives only RestoreRemoved, 1 gives only Remove, and any other
        /// value gives both. param1 chooses the visibility entries: 0 gives only Hide, 1 gives only
        /// RestoreHidden, and any other value gives both. For param1 = 2 and param2 = 1, the group
        /// holds Remove, Hide and RestoreHidden in that order.
        /// </summary>
        public static CommandGroup MultiSelectedUserGroup(object param1, object param2)
        {
            CommandGroup group = new CommandGroup(true);
            int isAnyOneVisible = GetIntFromObject(param1);
			int isAnyRemoved = GetIntFromObject(param2);
			if (isAnyRemoved == 0)
			{
				group.Commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=deleteOrRecoverMultipleUsers(false);", new CommandIcon("RemoveFromTrash")));
			}
			else if (isAnyRemoved == 1)
			{
				group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteOrRecoverMultipleUsers(true);", new CommandIcon("Delete")));
			}
			else
			{
				group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteOrRecoverMultipleUsers(true);", new CommandIcon("Delete")));
				group.Commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=deleteOrRecoverMultipleUsers(false);", new CommandIcon("RemoveFromTrash")));
			}

			// Removal entries are always added before visibility entries, which fixes their order
			// within the group.
			if (isAnyOneVisible == 0)
			{
				group.Commands.Add(new Command(Localization.Hide, "", "", null, "", "onclick=hideMultipleUsers();", new CommandIcon("Hide3")));
			}
			else if (isAnyOneVisible == 1)
			{
				group.Commands.Add(new Command(Localization.RestoreHidden, "", "", null, "", "onclick=showMultipleUsers();", new CommandIcon("View")));
			}
			else
			{
				group.Commands.Add(new Command(Localization.Hide, "", "", null, "", "onclick=hideMultipleUsers();", new CommandIcon("Hide3")));
				group.Commands.Add(new Command(Localization.RestoreHidden, "", "", null, "", "onclick=showMultipleUsers();", new CommandIcon("View")));
			}

			return group;
        }

		/// <summary>
		/// Section rights: Add runs createRight for one new right, and Rewrite runs
		/// replaceAllRights.
		/// </summary>
		public static CommandGroup SectionRightGroup()
		{
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.Add, "", "", null, "", "onclick=createRight();", new CommandIcon("CirclePlus")),
					new Command(Localization.Rewrite, "", "", null, "", "onclick=replaceAllRights();", new CommandIcon("Shield"))
				}
			};
		}
		public static CommandGroup SelectedSectionRightGroup(object param1)
		{
			// editRight and removeRight are called with no arguments here.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, "", "", null, "", "onclick=editRight();", new CommandIcon("Edit")),
					new Command(Localization.Delete, "", "", null, "", "onclick=removeRight();", new CommandIcon("Delete"))
				}
			};
		}
		public static CommandGroup MultiSelectedSectionRightGroup()
		{
			// Deletes several section rights at once through removeMultipleSectionRights.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Delete, "", "", null, "", "onclick=removeMultipleSectionRights();", new CommandIcon("Delete"))
				}
			};
		}
		/// <summary>
		/// The parent id is passed through as parentSectionId, so a new section is created under
		/// the selected node.
		/// </summary>
		public static CommandGroup AddSectionGroup(object param1)
		{
			CommandGroup group = new CommandGroup(true);
			int parentId = GetIntFromObject(param1);
			group.Commands.Add(new Command(Localization.NewSection, CommandAction.Create, CommandController.Section, new { parentSectionId = parentId }, new CommandIcon("CirclePlus")));
			return group;
		}
		public static CommandGroup AddOrganizationGroup()
		{
			// New organizations go through the Organization Create action, with no route values.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewOrganization, CommandAction.Create, CommandController.Organization, null, new CommandIcon("CirclePlus"))
				}
			};
		}
		///PROCESSES
		public static CommandGroup AddProcessGroup()
		{
			// New processes are started by the newProcess script rather than by a controller
			// route.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewProcess, "", "", null, "", "onclick=newProcess()", new CommandIcon("CirclePlus"))
				}
			};
		}
		/// <summary>
		/// Builds the Edit roll-up and Remove entry for one process. Properties appears only for
		/// processes whose TicketTypeBehaviorId equals TicketTypeBehaviorEnum.DEFAULT, and it opens
		/// the edit page in a modal window instead of navigating. TicketColumns and Workflow are
		/// offered for every process.
		/// </summary>
		public static CommandGroup EditAndDeleteProcessGroup(object param)
		{
			CommandGroup group = new CommandGroup(true);
			int processId = GetIntFromObject(param);
			List<Command> commands = new List<Command>();
			List<Command> subCommands = new List<Command>();
			if (Models.Processes.ProcessModel.GetProcess(processId).TicketTypeBehaviorId == (int)ProcessModel.TicketTypeBehaviorEnum.DEFAULT)
			{
				// UrlHelper is built from the current HTTP request's context, so this factory
				// needs an active request; the resulting URL is placed in single quotes inside the
				// onclick script.
				string url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext).DefaultAction(CommandAction.Edit, CommandController.Process, new { id = processId });
                // The trailing return false stops the browser's default click handling once the
                // modal window is requested.
                subCommands.Add(new Command(Localization.Properties, "", "", null, "", "onclick=ShowModalWindow('" + url + "');return false;", new CommandIcon("Edit")));
			}
            subCommands.Add(new Command(Localization.TicketColumns, CommandAction.TicketColumns, CommandController.Process, new { id = processId }, new CommandIcon(), true, true));
			subCommands.Add(new Command(Localization.Workflow, CommandAction.Workflow, CommandController.Process, new { id = processId }, new CommandIcon(), true, true));
			commands.Add(new RollableCommand(Localization.Edit, new CommandIcon("Edit"), subCommands));
			// Remove calls deleteProcess without the process id, and unlike Properties it does not
			// depend on the behavior id.
			commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=deleteProcess();", new CommandIcon("Delete")));
			group.Commands = commands.ToList();
			return group;
		}
		//OPENING HOURS
		public static CommandGroup AddOpeningHoursGroup()
		{
			// A new calendar uses the OpeningHour Create action, while the exception and interval
			// factories below use script calls.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewOpeningHour, CommandAction.Create, CommandController.OpeningHour, null, new CommandIcon("CirclePlus"))
				}
			};
		}
		public static CommandGroup AddOpeningHoursExceptionGroup()
		{
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewException, "", "", null, "", "onclick=addOpeningHoursExceptions();", new CommandIcon("CirclePlus"))
				}
			};
		}
		public static CommandGroup AddWeekOpeningHoursGroup()
		{
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewInterval, "", "", null, "", "onclick=addWeekOpeningHours();", new CommandIcon("CirclePlus"))
				}
			};
		}
		public static CommandGroup DeleteOpeningHoursExceptionGroup()
		{
			// The delete and edit groups for exceptions and week intervals each hold one entry
			// whose script call takes no arguments.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Remove, "", "", null, "", "onclick=deleteOpeningHoursExceptions();", new CommandIcon("Delete"))
				}
			};
		}
		public static CommandGroup DeleteWeekOpeningHoursGroup()
		{
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Remove, "", "", null, "", "onclick=deleteWeekOpeningHours();", new CommandIcon("Delete"))
				}
			};
		}
		public static CommandGroup EditOpeningHoursExceptionGroup()
		{
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, "", "", null, "", "onclick=editOpeningHoursExceptions();", new CommandIcon("Edit"))
				}
			};
		}
		public static CommandGroup EditWeekOpeningHoursGroup()
		{
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, "", "", null, "", "onclick=editWeekOpeningHours();", new CommandIcon("Edit"))
				}
			};
		}
        //INTEGRATED AUTHENTICATION
        public static CommandGroup EditIntegratedAuthenticationGroup()
        {
            // The integrated-authentication add, edit and remove groups each hold one script entry
            // with no arguments and use the parameterless constructor.
            return new CommandGroup()
            {
                Commands =
                {
                    new Command(Localization.Edit, "", "", null, "", "onclick=editIntegratedAuthentication();", new CommandIcon("Edit"))
                }
            };
        }

        public static CommandGroup AddIntegratedAuthenticationGroup()
        {
            return new CommandGroup()
            {
                Commands =
                {
                    new Command(Localization.Add, "", "", null, "", "onclick=addIntegratedAuthentication();", new CommandIcon("CirclePlus"))
                }
            };
        }

        public static CommandGroup DeleteIntegratedAuthenticationGroup()
        {
            return new CommandGroup()
            {
                Commands =
                {
                    new Command(Localization.Remove, "", "", null, "", "onclick=deleteIntegratedAuthentication();", new CommandIcon("Delete"))
                }
            };
        }
         //RECIVED MESSAGE RULES
		public static CommandGroup AddRecivedMessageRuleGroup()
		{
			// A new rule goes through the ReceivedMessageRule Create action, with string.Empty as
			// its route-values argument.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewRule, CommandAction.Create, CommandController.ReceivedMessageRule, string.Empty, new CommandIcon("CirclePlus"))
				}
			};
		}
		/// <summary>
		/// Builds Edit, Remove and the move entries for one received-message rule. param1 is
		/// "position,maxPosition" and param2 is the rule id. For 1 of 3 only Down is added; for 3
		/// of 3 only Up; for 2 of 3 both, Down first; for 1 of 1 neither.
		/// </summary>
		public static CommandGroup EditOrMoveOrRemoveReceivedMessageRuleGroup(object param1, object param2)
		{
			CommandGroup group = new CommandGroup(true);
			// Parts 0 and 1 are read unconditionally, so param1 must split into at least two
			// parts.
			String[] first = param1.ToString().Split(',');
			bool parsed;
			int position;
			parsed = Int32.TryParse(first[0].ToString(), out position);
			bool parsed2;
			int maxPosition;
			parsed2 = Int32.TryParse(first[1].ToString(), out maxPosition);
			int idPersonRule = GetIntFromObject(param2);
			// Edit routes with the rule id as ruleId; Remove calls removeRules with no id.
			group.Commands.Add(new Command(Localization.Edit, CommandAction.Edit, CommandController.ReceivedMessageRule, new { ruleId = idPersonRule }, new CommandIcon("Edit")));
			group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeRules();", new CommandIcon("Delete")));
			// Both numbers must parse; otherwise only Edit and Remove are offered.
			if (parsed && parsed2)
			{
				if(position < maxPosition)
					group.Commands.Add(new Command(Localization.Down, "", "", null, "", "onclick=moveRule(false);", new CommandIcon("Down")));
				if(position > 1)
					group.Commands.Add(new Command(Localization.Up, "", "", null, "", "onclick=moveRule(true);", new CommandIcon("Up")));
			}
			return group;
		}
		/// <summary>
		/// Same Edit and Remove entries as the movable variant, without Up or Down.
		/// </summary>
		public static CommandGroup EditOrRemoveReceivedMessageRuleGroup(object param)
		{
			int idPersonRule = GetIntFromObject(param);
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, CommandAction.Edit, CommandController.ReceivedMessageRule, new { ruleId = idPersonRule }, new CommandIcon("Edit")),
					new Command(Localization.Remove, "", "", null, "", "onclick=removeRules();", new CommandIcon("Delete"))
				}
			};
		}

		public static CommandGroup RemoveReceivedMessageRulesGroup()
		{
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Remove, "", "", null, "", "onclick=removeRules();", new CommandIcon("Delete"))
				}
			};
		}
		//SLAs
		public static CommandGroup AddSlaGroup()
		{
			// A new SLA goes through the Sla Create action.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewSLA, CommandAction.Create, CommandController.Sla, string.Empty, new CommandIcon("CirclePlus"))
				}
			};
		}
		public static CommandGroup AddSlaAlertRuleGroup()
		{
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.NewRule, "", "", null, "", "onclick=createRule();", new CommandIcon("CirclePlus"))
				}
			};
		}
		/// <summary>
		/// Builds the Edit roll-up for one SLA, with its properties and its warning-sending rules,
		/// followed by Remove or RestoreRemoved. param1 is the SLA id. A null or empty param2
		/// selects Remove; any other text selects RestoreRemoved.
		/// </summary>
		public static CommandGroup RemoveOrRecoverSlaGroup(object param1, object param2)
		{
			CommandGroup group = new CommandGroup(true);
			int id = GetIntFromObject(param1);
			List<Command> commands = new List<Command>();
			List<Command> subCommands = new List<Command>();
			subCommands.Add(new Command(Localization.Properties, CommandAction.Edit, CommandController.Sla, new { slaId = id }, new CommandIcon(), true, true));
			subCommands.Add(new Command(Localization.RulesForSendingWarnings, CommandAction.Index, CommandController.SlaAlertRules, new { slaId = id }, new CommandIcon(), true, true));
			commands.Add(new RollableCommand(Localization.Edit, new CommandIcon("Edit"), subCommands));
			// Null is replaced by an empty string so the ToString call below cannot fail and null
			// behaves like empty.
			if (param2 == null)
				param2 = "";
			if (String.IsNullOrEmpty(param2.ToString()))
				commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeSla('" + param1.ToString() + "');", new CommandIcon("Delete")));
			else
				commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=recoverSla('" + param1.ToString() + "');", new CommandIcon("RemoveFromTrash")));
			group.Commands = commands.ToList();
			return group;
		}

		/// <summary>
		/// Chooses entries from the integer in param2: 1 gives Remove, 0 gives RestoreRemoved, and
		/// 2 gives both, Remove first. Any other number, or text that does not parse, leaves the
		/// group empty. param1's text is passed unchanged, in single quotes, to the scripts.
		/// </summary>
		public static CommandGroup RemoveOrRecoverSlaMultiSelectGroup(object param1, object param2)
		{
			CommandGroup group = new CommandGroup();
			int isAnyRemoved;
			bool parsed = Int32.TryParse(param2.ToString(), out isAnyRemoved);
			if (parsed)
			{
				if (isAnyRemoved == 1)
				{
					group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeSla('" + param1.ToString() + "');", new CommandIcon("Delete")));

				}
				else if (isAnyRemoved == 0)
				{
					group.Commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=recoverSla('" + param1.ToString() + "');", new CommandIcon("RemoveFromTrash")));
				}
				else if (isAnyRemoved == 2)
				{
					group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=removeSla('" + param1.ToString() + "');", new CommandIcon("Delete")));
					group.Commands.Add(new Command(Localization.RestoreRemoved, "", "", null, "", "onclick=recoverSla('" + param1.ToString() + "');", new CommandIcon("RemoveFromTrash")));
				}
			}
			return group;
		}

		public static CommandGroup EditOrRemoveSlaAlertRuleGroup(object param1)
		{
			// Edit and Remove pass param1's text, in single quotes, to editRule and removeRule.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, "", "", null, "", "onclick=editRule('" + param1.ToString() + "');", new CommandIcon("Edit")),
					new Command(Localization.Remove, "", "", null, "", "onclick=removeRule('" + param1.ToString() + "');", new CommandIcon("Delete"))
				}
			};
		}

		public static CommandGroup RemoveSlaAlertRulesMultiSelectGroup(object param1)
		{
			// Uses the same removeRule script as the single-row group, with param1's text as its
			// argument.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Remove, "", "", null, "", "onclick=removeRule('" + param1.ToString() + "');", new CommandIcon("Delete"))
				}
			};
		}

		public static CommandGroup AddSlasRightGroup()
		{
			// Add runs createSlasRight with no arguments.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.Add, "", "", null, "", "onclick=createSlasRight();", new CommandIcon("CirclePlus"))

				}
			};
		}

		public static CommandGroup DeleteSlasRightsGroup(object param1)
		{
			// Passes param1's text, in single quotes, to removeSlasRights.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Delete, "", "", null, "", "onclick=removeSlasRights('" + param1.ToString() + "');", new CommandIcon("Delete"))
				}
			};
		}

		public static CommandGroup AddOrReplaceSectionSlasRightGroup()
		{
			// Add shares createSlasRight with AddSlasRightGroup; Rewrite runs replaceSlasRights.
			return new CommandGroup()
			{
				Commands =
				{
					new Command(Localization.Add, "", "", null, "", "onclick=createSlasRight();", new CommandIcon("CirclePlus")),
					new Command(Localization.Rewrite, "", "", null, "", "onclick=replaceSlasRights();", new CommandIcon("Contact"))
				}
			};
		}

		public static CommandGroup EditOrDeleteSectionSlasRightsGroup(object param1)
		{
			// Edit and Delete pass param1's text, in single quotes, to the section-specific
			// scripts.
			return new CommandGroup(true)
			{
				Commands =
				{
					new Command(Localization.Edit, "", "", null, "", "onclick=editSectionSlasRights('" + param1.ToString() + "');", new CommandIcon("Edit")),
					new Command(Localization.Delete, "", "", null, "", "onclick=removeSectionSlasRights('" + param1.ToString() + "');", new CommandIcon("Delete"))
				}
			};
		}
	}
}
