/*
 * Represents one toolbar command (label, icon, route or URL, script text, window and popup flags)
 * and builds the lists of commands that pages show. GetCommandFor maps a CommandsFor value and up
 * to two untyped parameters to one private builder. That builder reads the current person's roles
 * and rights, the state of the ticket, article or object, and any custom-app commands, and returns
 * a flat list. Ticket and object lists put their main commands first, then an entry with text
 * "SEPARATOR" and FILLER action and controller, then the rest. Nested menus are RollableCommand
 * and RollableAndClickableCommand items that carry their own lists. Every constructor except the
 * parameterless one runs the first full constructor, which sets Target and allows OpenInPopup only
 * together with a new window.
 */
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands {
    
    /// <summary>
    /// Mutable holder with no validation, so any property a constructor leaves alone stays null or
    /// false. Menu items of the RollableCommand kinds go into the same List&lt;Command&gt; as plain
    /// commands, so each list here can mix plain and nested entries.
    /// </summary>
    public class Command {
        public string Text { get; set; }
        /// <summary>
        /// Holds raw script text. Builders here write it either attribute-style, such as
        /// "onclick=hide();return(false);", or as a bare call containing '#placeholder#'. A false
        /// return from an onclick handler keeps the browser from following the link.
        /// </summary>
        public string Function { get; set; }
        public string Tooltip { get; set; }
        /// <summary>
        /// Set by the URL constructor, and to an empty string by two others; commands built from
        /// action and controller leave it null and carry RouteVariables instead.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// CSS class or marker name. The multiselect action list gives every command the same
        /// Action and tells them apart only by names such as "MarkAsReadMultiselect" stored here.
        /// </summary>
        public string Class { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Anonymous object of route values, for example new { id = 5 } or new { ticketId = 7,
        /// stateId = 3 }; null when the command works through Function or Url.
        /// </summary>
        public object RouteVariables { get; set; }
        /// <summary>
        /// After the full constructor this is either "_blank" or an empty string; the parameterless
        /// constructor leaves it null.
        /// </summary>
        public string Target { get; set; }
        /// <summary>
        /// The full constructor ANDs this with the new-window flag, so a popup requested without a
        /// new window ends up false.
        /// </summary>
        public bool OpenInPopup { get; set; }
        /// <summary>
        /// Every command in this file that sets this to true also gets a Function containing
        /// '#placeholder#', such as TakeThisControl('#placeholder#'); or
        /// RemoveTicket('#placeholder#', true);.
        /// </summary>
        public bool PutUrlIntoJSFunction { get; set; }
        /// <summary>
        /// In the state menus this is set on the entry whose state id equals the helper's
        /// LastStateId, and only while its ShowSeparator is on.
        /// </summary>
        public bool Separator { get; set; }
        /// <summary>
        /// Set to true only by the URL constructor, and only when a non-null className is passed;
        /// the feedback and console commands here pass null, so it stays false for them.
        /// </summary>
        public bool SeparatorShowInAMConsole { get; set; }
        /// <summary>
        /// The full constructor sets this from its last parameter. The className/function
        /// constructor always passes false for it, so callers of that path set it in an object
        /// initializer.
        /// </summary>
        public bool ShowIconInCollapsedState { get; set; }
        public bool PrimaryCommand { get; set; }
        /// <summary>
        /// May be null. The separator filler, the tenant-wide news send and custom commands all
        /// start without an icon, and custom commands get one only when their position matches.
        /// </summary>
        public CommandIcon Icon { get; set; }

        /// <summary>
        /// The command shows in the bar itself, not only in its menu.
        /// </summary>
        public bool Show { get; set; }
        /// <summary>
        /// The command works on the selected people or on the selected request.
        /// </summary>
        public bool NeedPersons { get; set; }
        /// <summary>
        /// The nullable constructors fill this and NeedPersons, and a null argument becomes false.
        /// </summary>
        public bool NeedTicket { get; set; }
        /// <summary>
        /// The command is offered to solvers, to administrators.
        /// </summary>
        public bool ShowForSolver { get; set; }
        public bool ShowForAdmin { get; set; }
        /// <summary>
        /// The page the command opens keeps the list's paging and sorting.
        /// </summary>
        public bool WithPaging { get; set; }
        public bool WithSorting { get; set; }

        /// <summary>
        /// Leaves every property at its default, null or false, because it skips the full
        /// constructor that the other overloads reach.
        /// </summary>
        public Command() { }

        /// <summary>
        /// Full constructor that every other parameterized overload reaches. Url, Class and
        /// Function stay null unless the chaining overload sets them.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, CommandIcon icon, bool openInNewWindow = false, bool openInPopup = false, bool separator = false, bool showIconInCollapsedState = false) {
            this.Text = text;
            this.Controller = controller;
            this.RouteVariables = routeVariables;
            this.Action = action;
            this.Icon = icon;
            // "_blank" makes the link open in a new browser window; an empty string keeps the
            // default target.
            this.Target = openInNewWindow ? "_blank" : "";
            // Worked case: openInNewWindow false and openInPopup true gives OpenInPopup false.
            // That is why callers that pass (target, true) get a popup only when target is set.
            this.OpenInPopup = openInPopup && openInNewWindow;
            this.Separator = separator;
            this.ShowIconInCollapsedState = showIconInCollapsedState;
        }

        /// <summary>
        /// Text-and-icon command that points nowhere: action and controller are empty,
        /// RouteVariables is null, and Url is set to an empty string.
        /// </summary>
        public Command(string text, CommandIcon icon, bool openInNewWindow = false) : this(text, string.Empty, string.Empty, null, icon, openInNewWindow, false, false, false) {
            this.Url = string.Empty;
        }

        /// <summary>
        /// Passes the action through but gives an empty Controller. CommandsForActions uses it with
        /// the action "CommandsForAction" and a different specClass for each command.
        /// </summary>
        public Command(string text, string action, CommandIcon icon, string specClass, bool openInNewWindow = false, bool showIconInCollapsedState = false) : this(text, action, string.Empty, null, icon, openInNewWindow, false, false, showIconInCollapsedState) {
            this.Class = specClass;
        }

        /// <summary>
        /// URL-based command. The Feedback and asset-console commands use it with className null; a
        /// popup again needs openInNewWindow to be true.
        /// </summary>
        public Command(string text, string url, CommandIcon icon, bool openInNewWindow = false, bool openInPopup = false, string className = null) : this(text, string.Empty, string.Empty, null, icon, openInNewWindow, openInPopup, false, false) {
            this.Url = url;
            // Tied to className alone: any non-null class name, even an empty string, turns this
            // flag on.
            this.SeparatorShowInAMConsole = className != null;
            this.Class = className;
        }

        /// <summary>
        /// Script-capable constructor. It calls the full constructor with separator forced to false
        /// and sets Separator afterwards, so the value passed here is the one kept. With empty
        /// action and controller, null route values and a function string, it gives the script-only
        /// commands most builders below use.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, string className, string function, CommandIcon icon, bool openInNewWindow = false, bool openInPopup = false, bool putUrlIntoJSFunction = false, bool separator = false, bool show = false)
            : this(text, action, controller, routeVariables, icon, openInNewWindow, openInPopup, false, false) {

            // Kept apart from Function, so a caller can supply a '#placeholder#' script and still
            // keep action and controller for the route.
            this.PutUrlIntoJSFunction = putUrlIntoJSFunction;
            this.Function = function;
            this.Class = className;
            // Needed because the chained call passes false for separator.
            this.Separator = separator;
            this.Show = show;
        }

        /// <summary>
        /// A command that runs a script (onClickFce, such as "onclick=...").
        /// </summary>
        public Command(string text, CommandIcon commandIcon, string onClickFce) : this(text, string.Empty, string.Empty, null, commandIcon) {
            this.Url = string.Empty;
            this.Function = onClickFce;
        }

        /// <summary>
        /// Takes a nullable show flag, and null maps to false. Separator goes to the full
        /// constructor; new window and popup are fixed to false.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, CommandIcon icon, bool? show, bool separator = false)
            : this(text, action, controller, routeVariables, icon, false, false, separator) {
            // The null-coalescing default means only an explicit true shows the command in the bar
            // itself.
            this.Show = show ?? false;
        }

        /// <summary>
        /// Chains through the className/function constructor with its defaults, so new window,
        /// popup, script URL, separator and Show stay false; only ShowForSolver comes from the last
        /// argument.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, string className, string function, CommandIcon icon, bool? showForSolver)
            : this(text, action, controller, routeVariables, className, function, icon) {
            this.ShowForSolver = showForSolver ?? false;
        }

        /// <summary>
        /// Same className/function chain as above, with two nullable request flags that each fall
        /// back to false.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, string className, string function, CommandIcon icon, bool? needPersons, bool? needTicket)
            : this(text, action, controller, routeVariables, className, function, icon) {
            this.NeedPersons = needPersons ?? false;
            this.NeedTicket = needTicket ?? false;
        }

        /// <summary>
        /// Route-only variant of the previous overload. It chains to the full constructor with no
        /// class or function and only its defaults.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, CommandIcon icon, bool? needPersons, bool? needTicket)
            : this(text, action, controller, routeVariables, icon) {
            this.NeedPersons = needPersons ?? false;
            this.NeedTicket = needTicket ?? false;
        }

        /// <summary>
        /// The cast types the null icon as CommandIcon. An untyped null here would also fit this
        /// constructor's own bool? parameter, and the call would be ambiguous.
        /// </summary>
        public Command(string text, string action, string controller, object routeVariables, string className, string function, bool? needTicket = null)
            : this(text, action, controller, routeVariables, className, function, (CommandIcon)null) {
            this.NeedTicket = needTicket ?? false;
        }

        /// <summary>
        /// Lenient int conversion. Null becomes "0" and so 0. "12" gives 12. A boxed true or the
        /// text "True" gives 1 through the bool fallback. "abc", "1.5" or a number beyond int range
        /// gives 0.
        /// </summary>
        public static int GetIntFromObject(object param) {
            // ToString on a boxed int gives its digits, so both boxed numbers and numeric strings
            // come through.
            string inString = param == null ? "0" : param.ToString();
            int resultInt = 0;
            // int.TryParse rejects values past int's range, and those then fall to the bool test
            // and end as 0.
            if(int.TryParse(inString, out resultInt)) {
                return resultInt;
            }
            bool resultBool = false;
            // bool.TryParse ignores case, so "TRUE" and "true" also give 1.
            if (bool.TryParse(inString, out resultBool)) {
                return resultBool ? 1 : 0;
            }
            return 0;
        }

        /// <summary>
        /// Lenient bool conversion, the mirror of GetIntFromObject. Null gives false. "True" in any
        /// case gives true. "3" gives true, "0" or "-5" gives false, and anything unparsable such
        /// as "yes" gives false.
        /// </summary>
        public static bool GetBoolFromObject(object param) {
            // Defaulting null to "false" lets the bool test below succeed at once with false.
            string inString = param == null ? "false" : param.ToString();
            bool resultBool = false;
            int resultInt = 0;
            if (bool.TryParse(inString, out resultBool)) {
                return resultBool;
            }
            // Numbers count as true only when strictly positive.
            return int.TryParse(inString, out resultInt) && resultInt > 0;
        }

        /// <summary>
        /// Single entry point for pages. param1 and param2 mean something different for each
        /// CommandsFor value, and builders that cast them may throw on the wrong type. Values
        /// without a case get an empty list.
        /// </summary>
        public static System.Collections.Generic.ICollection<Command> GetCommandFor(Command.CommandsFor element, object param1 = null, object param2 = null) {
            switch (element) {
                case Command.CommandsFor.TicketIndex:
                    // param2 passes through only as a boxed bool; null or any other type becomes
                    // false, which keeps commands in the same window.
                    return CommandsForTicketIndex(param1 as TicketDetailsModel, param2 as bool? ?? false);
                case Command.CommandsFor.CommandsForActions:
                    // Here the new-window flag comes from param1, not param2.
                    return CommandsForActions(param1 as bool? ?? false);
                case Command.CommandsFor.EditTicketRelations:
                    return EditCommandsForRelations();
                case Command.CommandsFor.AddTicketRelations:
                    return AddCommandsForRelations();
                case Command.CommandsFor.SubmitOk:
                    return CommandSubmitOk();
                case Command.CommandsFor.Cancel:
                    return CommandCancel();
                case Command.CommandsFor.SubmitSend:
                    return CommandSubmitSend();
                case Command.CommandsFor.SubmitCreate:
                    return CommandSubmitCreate();
                case Command.CommandsFor.SubmitEdit:
                    return CommandSubmitEdit();
                case Command.CommandsFor.SubmitSave:
                    return CommandSubmitSave();
                case Command.CommandsFor.SubmitApproveOrReject:
                    return CommandSubmitApproveOrReject();
                case Command.CommandsFor.ActEdit:
                    return CommandActEdit(param1);
                case Command.CommandsFor.Manage:
                    return CommandManage(param1);
                case Command.CommandsFor.AdvancedSearch:
                    return CommandAdvancedSearch(param1);
                case Command.CommandsFor.EditAndDelete:
                    return CommandEditAndDelete(param1,param2);
                case Command.CommandsFor.EditAndSendAndHide:
                    return CommandEditAndSendAndHide(param1, param2);
                case Command.CommandsFor.ProductPresenceChange:
                    return CommandProductPresenceChange();
                case Command.CommandsFor.TicketActIndex:
                    // Same ticket builder as TicketIndex; the extra true adds a ShowTicket command
                    // to the secondary list.
                    return CommandsForTicketIndex(param1 as TicketDetailsModel, param2 as bool? ?? false, true);
                case Command.CommandsFor.ActDiary:
                    return CommandsForActFromDiary(param1);
                case Command.CommandsFor.InventoryRestoreText:
                    return CommandInventoryRestoreText();
                case Command.CommandsFor.CommandsForObjectIndex:
                    return CommandsForObjectIndex(param1);
                // Unknown enum values, including integers cast to CommandsFor, get an empty list
                // rather than an exception.
                default:
                    return new System.Collections.Generic.List<Command>();
            }
        }
        /// <summary>
        /// Each member carries an explicit number, so reordering members does not change the
        /// integer a value casts to or from.
        /// </summary>
        public enum CommandsFor {
            TicketIndex = 0,
            EditTicketRelations = 1,
            AddTicketRelations = 2,
            CommandsForActions = 3,
            SubmitOk = 4,
            Cancel = 5,
            SubmitSend = 6,
            SubmitCreate = 7,
            SubmitEdit = 8,
            SubmitSave = 9,
            SubmitApproveOrReject = 10,
            ActEdit = 11,
            Manage = 12,
            AdvancedSearch = 13,
            EditAndDelete = 14,
            EditAndSendAndHide = 15,
            ProductPresenceChange = 16,
            TicketActIndex = 17,
            ActDiary = 18,
            InventoryRestoreText = 19,
            CommandsForObjectIndex = 20
        }

        /// <summary>
        /// Eleven arguments bind to the className/function constructor. The trailing four falses
        /// leave new window, popup, script URL and separator off, so addRelation() runs only in the
        /// page's script.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> AddCommandsForRelations() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.AddRelation, "", "", null, "", "onclick=addRelation();return(false);", new CommandIcon(null, "Link", ""), false, false, false, false)
            };
            return retval;
        }

        /// <summary>
        /// Two script-only commands that run in the page: edit calls editRelation() and remove
        /// calls removeRelation().
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> EditCommandsForRelations() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.EditRelation, "", "", null, "", "onclick=editRelation();return(false);", new CommandIcon(null, "Edit", ""), false, false, false, false),
                new Command(Resources.Localization.RemoveRelation, "", "", null, "", "onclick=removeRelation();return(false);", new CommandIcon(null, "Delete", ""), false, false, false, false)
            };
            return retval;
        }

        /// <summary>
        /// param may be any object. Only the exact string "News" selects the News controller, and
        /// null or anything else falls to KnowledgeBase.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandManage(object param) {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>();
            // "News".Equals(param) uses string equality, so a boxed value or "news" in lower case
            // does not match.
            var controller = ("News".Equals(param)) ? "News" : "KnowledgeBase";
            retval.Add(new Command(Resources.Localization.Manage, "Manage", controller, null, new CommandIcon(null, "Settings", ""), false, false, false, false));
            return retval;
        }

        /// <summary>
        /// Article commands for the current person. canManage and the Removed state are read first.
        /// Nothing is returned unless the id is non-zero and the person may manage that article.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandEditAndDelete(object knowledgeId, object param2) {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>();
            Models.Database.tPerson person = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details;
            // knowledgeId can be an int, a numeric string or a bool, and GetIntFromObject turns
            // unparsable values into 0.
            int id = GetIntFromObject(knowledgeId);
            bool canManage = person.CanManageTargetKnowledge(id);
            bool removed = Knowledge.GetArticle(id, false).Removed.HasValue;
            // Only the exact string "_blank" turns on the new window, and with it the popup
            // requested in the Edit command.
            bool openInNewWindow = "_blank".Equals(param2);
            // A removed article offers Restore and a live one offers Remove, never both, so the
            // list holds Edit plus one of them.
            if (id != 0 && canManage) {
                retval.Add(new Command(Resources.Localization.Edit, "Edit", "Knowledge", new { id }, new CommandIcon(null, "Edit", ""), openInNewWindow, true, false, false));
                if (removed) {
                    // The id goes into the script text, for example id 42 gives
                    // "onclick=restore(42);return(false);".
                    retval.Add(new Command(Resources.Localization.RestoreRemoved, "", "", null, "", string.Format("onclick=restore({0});return(false);", id), new CommandIcon(null, "RemoveFromTrash", ""), false, false, false, false));
                }
                else {
                    retval.Add(new Command(Resources.Localization.Remove, "", "", null, "", string.Format("onclick=removeKnowledge({0});return(false);", id), new CommandIcon(null, "Delete", ""), false, false, false, false));
                }
            }
            return retval;
        }

        /// <summary>
        /// News commands: Edit and Send whenever the id is non-zero, and Hide only for unpublished
        /// news.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandEditAndSendAndHide(object param1, object param2) {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>();
            // param2 must be a boxed bool; unboxing null or another type throws before any command
            // is built.
            bool publish = (bool)param2;
            int id = GetIntFromObject(param1);
            if (id != 0) {
                retval.Add(new Command(Resources.Localization.Edit, "Edit", "News", new { id }, "", "", new CommandIcon(null, "Edit", ""), false, false, false, false));
                retval.Add(SendNewsCommand(id, false, false));
                // publish true drops the Hide for all command, so published news shows only Edit
                // and Send.
                if (!publish) {
                retval.Add(new Command(Resources.Localization.HideForAll, "", "", null, "", "onclick=hide();return(false);", new CommandIcon(null, "Hide3", ""), false, false, false, false));
                }
            }
            return retval;
        }

        /// <summary>
        /// Three script commands that share one function. Optional passes 1, Obligatory passes 2
        /// and Forbidden passes 3 to manageProductPresence.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandProductPresenceChange() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Optional, "", "", null, "", "onclick=manageProductPresence(1);", new CommandIcon(null, "Edit", ""), false, false, false, false),
                new Command(Resources.Localization.Obligatory, "", "", null, "", "onclick=manageProductPresence(2);", new CommandIcon(null, "Edit", ""), false, false, false, false),
                new Command(Resources.Localization.Forbidden, "", "", null, "", "onclick=manageProductPresence(3);", new CommandIcon(null, "Edit", ""), false, false, false, false)
            };
            return retval;
        }

        /// <summary>
        /// Two restore commands: the Notifications label calls restoreInvNotificationsText() and
        /// the OnForm label calls restoreInvFormsText().
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandInventoryRestoreText() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Notifications, "", "", null, "", "onclick=restoreInvNotificationsText();", new CommandIcon(null, "Edit", ""), false, false, false, false),
                new Command(Resources.Localization.OnForm, "", "", null, "", "onclick=restoreInvFormsText();", new CommandIcon(null, "Edit", ""), false, false, false, false)
            };
            return retval;
        }

        /// <summary>
        /// Toggle label: when param1 reads as true the command offers BasicSearch, otherwise
        /// AdvancedSearch. Either way it calls changeText(), and the "advancedSearchType" class
        /// stays the same.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandAdvancedSearch(object param1) {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>();
            bool advancedSearch = GetBoolFromObject(param1);
            // GetBoolFromObject accepts true, "True" or a positive number as the advanced state.
            retval.Add(new Command((advancedSearch) ? Resources.Localization.BasicSearch : Resources.Localization.AdvancedSearch, "", "", null, "advancedSearchType", "onclick=changeText();return(false);", new CommandIcon(null, "FabricFolderSearch", ""), false, false, false, false));
            return retval;
        }

        /// <summary>
        /// The Ok, Send, Edit, Save and Create builders differ only in label and icon. Each clicks
        /// the page's first button with class btn-primary through the $ selector and returns false
        /// so the link itself does nothing.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandSubmitOk() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Ok, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "Accept", ""), false, false, false, false),
            };
            return retval;
        }

        /// <summary>
        /// Uses the seven-argument className/function overload with its defaults. It clicks the
        /// element with id cancel rather than a primary button.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandCancel() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Cancel, "", "", null, "", "onclick=$('#cancel').click();return(false);", new CommandIcon(null, "Cancel", "")),
            };
            return retval;
        }

        /// <summary>
        /// Save command for editing an activity. param must be an ActEditModel; any other type
        /// arrives as null and fails on the first use of Act.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandActEdit(object param) {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>();
            // The as-cast gives null rather than throwing on a wrong type, so the type check only
            // happens when Act is read.
            var activityItem = param as ActEditModel;

            bool isOwner = Infrastructure.PersonPrincipal.CurrentPersonId == activityItem.Act.liActFromPersonId;
            bool areRightsEnough = Infrastructure.PersonPrincipal.CurrentPerson.HaveTicketRole(activityItem.TicketId, null, Models.Database.tPerson.TicketRoles.SectionSolver | Models.Database.tPerson.TicketRoles.SectionOperator | Models.Database.tPerson.TicketRoles.SectionManager | Models.Database.tPerson.TicketRoles.TicketSolver | Models.Database.tPerson.TicketRoles.TicketApprovalAuthority, false);
            // The owner always gets Save. Other people need one of the listed ticket roles and an
            // activity that is editable or is an email.
            if(isOwner || (areRightsEnough && (activityItem.Act.IsEditable() || activityItem.Act.IsEmail()))) {
                retval.Add(new Command(Resources.Localization.Save, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "Accept", "")));
            }
            return retval;
        }

        private static System.Collections.Generic.ICollection<Command> CommandSubmitSend() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Send, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "Send", ""), false, false, false, false),
            };
            return retval;
        }

        private static System.Collections.Generic.ICollection<Command> CommandSubmitEdit() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Edit, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "Edit", ""), false, false, false, false),
            };
            return retval;
        }

        private static System.Collections.Generic.ICollection<Command> CommandSubmitSave() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Save, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "Accept", ""), false, false, false, false),
            };
            return retval;
        }

        private static System.Collections.Generic.ICollection<Command> CommandSubmitApproveOrReject() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Approve, "", "", null, "", "onclick=$('.btn-approve').click();return(false);", new CommandIcon(null, "Accept", ""), false, false, false, false),
                new Command(Resources.Localization.Reject, "", "", null, "", "onclick=$('.btn-reject').click();return(false);", new CommandIcon(null, "Cancel", ""), false, false, false, false)
            };
            return retval;
        }

        private static System.Collections.Generic.ICollection<Command> CommandSubmitCreate() {
            System.Collections.Generic.List<Command> retval = new System.Collections.Generic.List<Command>() {
                new Command(Resources.Localization.Create, "", "", null, "", "onclick=$('.btn-primary').click();return(false);", new CommandIcon(null, "CirclePlus", ""), false, false, false, false),
            };
            return retval;
        }

        /// <summary>
        /// Multiselect action bar for ticket lists. target becomes the new-window flag on each
        /// command except TakeThis, and the extra actions sit in a More menu at the end.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandsForActions(bool target) {

            System.Collections.Generic.List<Command> action = new System.Collections.Generic.List<Command>();
            // These five go into the More submenu built at the end, not into the bar itself.
            action.Add(new Command(Resources.Localization.MarkAsRead, "CommandsForAction", new CommandIcon(null, "Read", ""), "MarkAsReadMultiselect", openInNewWindow: target));
            action.Add(new Command(Resources.Localization.MarkAsNotRead, "CommandsForAction", new CommandIcon(null, "Mail", ""), "MarkAsUnreadMultiselect", openInNewWindow: target));
            action.Add(new Command(Resources.Localization.MergeTickets, "CommandsForAction", new CommandIcon(null, "CirclePlus", ""), "MergeMultiselect", openInNewWindow: target));
            action.Add(new Command(Resources.Localization.RestoreRemoved, "CommandsForAction", new CommandIcon(null, "RemoveFromTrash", ""), "RestoreRemovedMultiselect", openInNewWindow: target));
            action.Add(new Command(Resources.Localization.Remove, "CommandsForAction", new CommandIcon(null, "Delete", ""), "RemoveMultiselect", openInNewWindow: target));

            // Eleven direct ticket actions. TakeThis is fixed to open in the same window whatever
            // target says.
            System.Collections.Generic.List<Command> commandsForTicket = new System.Collections.Generic.List<Command> {
                                                                                                        new Command(Resources.Localization.Assign, "CommandsForAction", new CommandIcon(null, "SwitchUser", ""), "AssignToSolverMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.Resolve, "CommandsForAction", new CommandIcon(null, "Completed", ""), "ResolveMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.Edit, "CommandsForAction", new CommandIcon(null, "Edit", ""), "EditMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.SendMessage, "CommandsForAction", new CommandIcon(null, "Mail", ""), "SendMessageMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.Note, "CommandsForAction", new CommandIcon(null, "QuickNote", ""), "NewActMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.Reopen, "CommandsForAction", new CommandIcon(null, "ReturnToSession", ""), "ReopenMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.TakeThis, "CommandsForAction", new CommandIcon(null, "HandsFree", ""), "TakeThisMultiselect", openInNewWindow: false),
                                                                                                        new Command(Resources.Localization.Deadline, "CommandsForAction", new CommandIcon(null, "Clock", ""), "DeadlineMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.ReturnToMainSolver, "CommandsForAction", new CommandIcon(null, "CirclePlus", ""), "ReturnToOperatorMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.MoveToService, "CommandsForAction", new CommandIcon(null, "ReleaseGate", ""), "MoveToServiceMultiselect", openInNewWindow: target),
                                                                                                        new Command(Resources.Localization.RestoreRemoved, "CommandsForAction", new CommandIcon(null, "RemoveFromTrash", ""), "RestoreRemovedInNavbarMultiselect", openInNewWindow: target)
                                                                                                    };
            // The tag picker gets TicketTagTypes with two nulls because no single ticket is
            // selected; its class is set in an initializer because this constructor has no class
            // parameter.
            commandsForTicket.Add(new CommandWithCustomOption(Resources.Localization.Tag2, new CommandIcon(null, "Tag", ""), "", "", null, "~/Views/SD/Ticket/_TicketTagList.cshtml", new TicketTagTypes(null, null), false) {
                Class = "multiselect-action"
            });
            // The returned list holds thirteen top-level items: the eleven actions, the tag picker
            // and this More menu with its five entries.
            commandsForTicket.Add(new RollableCommand(Resources.Localization.More, new CommandIcon(null, "CirclePlus", ""), action));
            return commandsForTicket;
        }

        /// <summary>
        /// Builds the ticket detail toolbar as a main list and a secondary list. It first works out
        /// the person's ticket roles, the approval state and the next-state helper, then adds
        /// commands in a fixed order. model must be non-null, and GetCommandFor turns any other
        /// param1 type into null.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandsForTicketIndex(TicketDetailsModel model , bool target, bool fromAct = false) {

			// The connection scope stays open for the whole builder; its LegacyConnection is used
			// later by the activation-key check and is disposed when the list is returned.
			using (Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data.ScopeInfo scopeInfo = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data.ConnectionScope.Get())
			{ 

				Models.Database.tPerson person = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details;

				// Each role flag is one HaveTicketRole call with a different mask of TicketRoles,
				// all for the same ticket and with the same last argument.
				bool isSolverOrOperatorOrManager = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionOperator | Models.Database.tPerson.TicketRoles.SectionManager | Models.Database.tPerson.TicketRoles.TicketSolver, true);
				bool isPerformer = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionSolver | Models.Database.tPerson.TicketRoles.SectionOperator | Models.Database.tPerson.TicketRoles.SectionManager, true);
				bool isSubscriber = person.IsTicketSubscriber(model.iHdTicketId);
				bool isRelevant = person.IsTicketRelevant(model.iHdTicketId);

				// Despite its name this flag tests only the requester and request-participant
				// roles.
				bool isRequesterOrAdmin = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.TicketRequester | Models.Database.tPerson.TicketRoles.TicketRequestParticipant, true);

				// Widens isRequesterOrAdmin with requester-manager, SLA-reader and
				// participant-manager roles; it decides who may post and reopen as a requester.
				bool isSubmitAbleForRequester = isRequesterOrAdmin ||
												person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.TicketRequesterOrRequesterManager | Models.Database.tPerson.TicketRoles.TicketReaderDueToSectionSla | Models.Database.tPerson.TicketRoles.TicketRequestParticipantManager, true);

				bool IsSolver = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionSolver, true);

				bool isFollower = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionReader | Models.Database.tPerson.TicketRoles.TicketFollower, true);

				bool isOperator = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionOperator, true);

				bool isOperatorManager = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.SectionOperator | Models.Database.tPerson.TicketRoles.SectionManager, true);

				// A ticket solver who also holds a section operator or manager role is not counted
				// here, so the operator/manager paths handle that person.
				bool isTicketSolver = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.TicketSolver, true) && !isOperatorManager;

				bool isApprover = person.HaveTicketRole(model.iHdTicketId, null, Models.Database.tPerson.TicketRoles.TicketApprovalAuthority, true);

				bool approvalInProgress = Models.Database.tHdTicket.ApprovalInProgress(model.iHdTicketId);

				// Only while approval is in progress: true when any current approval item has
				// result id 1. State changes and Resolve then call ApprovalChangeStateControl()
				// instead of navigating.
				bool useApprovalChangeStateControl = approvalInProgress && API.SD.Approval.GetCurrentApprovalItems(model.iHdTicketId).Any(i => i.liHdTicketApprovalItemHdTicketApprovalItemResultId == 1);

				// Example: a requester who is also a section solver is not requester-side only; a
				// requester-participant with no solver, operator or manager role is.
				bool isRequesterSideOnly = isSubmitAbleForRequester && !(IsSolver || isSolverOrOperatorOrManager);

				// Starts true and turns false when a requester reopen should be offered, so false
				// here means reopen is available.
				bool reopenCommand = true;

				bool isAdHocApproval = Models.Database.TicketState.IsAdHocApproval(model.TicketStateId);

				// Both approval flags need the ticket to have no ApprovalId and no custom workflow
				// URL. This one asks whether the current state is an approval state.
				bool isApprovalState = !model.ApprovalId.HasValue && string.IsNullOrEmpty(model.sHdTicketCustomWorkflowUrl) && Models.Database.tHdTicket.IsCurrentStateApprovalState(model.iHdTicketId);

				// Unlike isApprovalState, this asks whether the ticket allows approval at all; the
				// StartApproval rules below use the two flags in opposite senses.
				bool canStartApproval = !model.ApprovalId.HasValue && string.IsNullOrEmpty(model.sHdTicketCustomWorkflowUrl) && Models.Database.tHdTicket.TicketEnableApproval(model.iHdTicketId);

				bool isTicketSolverOrPerformer = isTicketSolver || isPerformer;

				bool încludeReopenInMore = false;
				// A requester-side person gets reopen only when the ticket is resolved or closed
				// and bHdTicketUserOpenProtected is false.
				if (isSubmitAbleForRequester && (model.dHdTicketResolved.HasValue || model.ClosedDate.HasValue) && !model.bHdTicketUserOpenProtected) {
					reopenCommand = false;
				}

				bool has_solver = model.liHdTicketSolverPersonId != null;
				bool has_SolverGroupRoleId = model.SolverGroupRoleId != null;

				bool myTicket = person.iPersonId == model.liHdTicketSolverPersonId;

				bool hasValueCustomAppInTicketCommands = Apps.Apps.AreAppsEnabled;

				bool ticketRemoved = model.dHdTicketRemoved.HasValue;

				// True only for a requester-side approver while an approval in its requester step
				// is running. Such a person loses the solver-side message commands and gets reopen
				// only in the secondary list.
				bool userRoleInRequestParticipantOrFollower = approvalInProgress && Models.Database.tHdTicket.ApprovalRequesterStep(model.iHdTicketId) && isApprover && isRequesterSideOnly;

				// Solver-side message commands need an assigned solver. With no solver this is
				// false even for managers, who then reach the non-solver branch below.
				bool isSolverOrOperator = (isSolverOrOperatorOrManager || IsSolver || myTicket || isFollower || isApprover) && has_solver && !userRoleInRequestParticipantOrFollower;

				// The helper receives true only for a non-ad-hoc approval in progress; its
				// AvailableStates, NextStates and flags drive both state-change blocks below.
				var dynTicketState = new MoveToNextStateHelper(model.iHdTicketId, approvalInProgress && !isAdHocApproval, false);

				var canMoveTicketToService = model.DisplayCommandMoveToService;

				// The !myTicket && part adds nothing, so this reduces to the model flag plus being
				// the solver or a section operator.
				var AssignToSolver = model.DisplayCommandAssignToSolver && (myTicket || (!myTicket && isOperator));

				// The group check runs only when the ticket has a solver group, because Value
				// would throw on a null SolverGroupRoleId.
				bool myTicketByGroup = has_SolverGroupRoleId && API.Common.Person.GetGroupMembership(person.iPersonId, false).Contains(model.SolverGroupRoleId.Value);
					
				// The stored don't-show-warning choice travels with the warning route; its
				// negation goes into the script call.
				var myChangeStateWindowOn = ChangeTicketStateModel.GetDontShowWarningStatus();
				// Example: a stored status of true gives "false", so the script call reads
				// ChangeStateControl('#placeholder#', false).
				var changeStateWindowOnJS = (!myChangeStateWindowOn).ToString().ToLower();

				var customCommands = new System.Collections.Generic.List<API.Common.Model.CustomApps.EntityCommandShowResult>();
				var commands = new System.Collections.Generic.List<Command>();

				var moreCommands = new System.Collections.Generic.List<Command>();

				#region TicketIndex

				// A removed ticket gets only messaging, restore and tags. Everything in the else
				// branch, including custom commands and the secondary list, is skipped.
				if (ticketRemoved) {
					// Requester-side people post through the Ticket controller, and solver-side
					// people or followers through a new activity plus the note menu; nobody gets
					// both.
					if (isRequesterSideOnly && !isFollower && (!model.dHdTicketResolved.HasValue || !model.bHdTicketUserOpenProtected)) {
						commands.Add(new Command(Resources.Localization.SendMessage, "SendMessage", "Ticket", new { id = model.iHdTicketId, firstVisit = true }, new CommandIcon(null, "Mail", ""), target, true));
					}
					else if (isSolverOrOperator || !isRequesterSideOnly || isFollower) {
						commands.Add(new Command(Resources.Localization.SendMessage, "New", "Act", new { ticketId = model.iHdTicketId, type = 1, mode = 0 }, new CommandIcon(null, "Mail", ""), target, true));
						commands.Add(NewEventCommand(model.iHdTicketId, target));
					}
					// Restore passes the ticket id as a string in selectedTickets and false to
					// RemoveTicket, the reverse of the Remove command further down.
					if (isPerformer) {
						commands.Add(new Command(Resources.Localization.RestoreRemoved, "RestoreRemoved", "Tickets", new { selectedTickets = model.iHdTicketId.ToString() }, null, "RemoveTicket('#placeholder#', false);", new CommandIcon(null, "RemoveFromTrash", ""), false, false, true, false));
					}
					commands.Add(new CommandWithCustomOption(Resources.Localization.Tag2, new CommandIcon(null, "Tag", ""), "", "", null, "~/Views/SD/Ticket/_TicketTagList.cshtml", new TicketTagTypes(model.TicketTagTypeId, model.iHdTicketId), false));
				}
				else {

					// Custom-app commands are fetched once and then split by position: 1 and 3 are
					// added now, 2 and 4 near the end.
					if (hasValueCustomAppInTicketCommands) {
						try {
							// Ticket-specific commands come first, converted to the show-result
							// shape, and then entity-level commands for the same ticket and person
							// are appended.
							customCommands.AddRange(API.SD.CustomApps.TicketCustomCommands(new API.Common.Model.CustomApps.Requests.GetCustomTicketCommandsRequest() {
								TicketId = model.iHdTicketId,
								PersonId = person.iPersonId
							})?.Select(x => API.Common.Model.CustomApps.EntityCommandShowResult.CommandDescToShowResult(x)).ToList());
							customCommands.AddRange(API.Common.CustomApps.GetEntityCustomCommands(new API.Common.Model.CustomApps.Requests.GetCustomEntityCommandRequest() {
								EntityId = model.iHdTicketId,
								PersonId = person.iPersonId,
								Entity = API.Common.Model.CustomApps.Entity.Ticket
							}));
						} catch (API.Common.Exceptions.CustomAppsWebServiceNotAvailableException) { }
						// Position 1 leads the main bar and position 3 leads the secondary list,
						// ahead of every built-in command added later.
						commands.AddRange(GetCustomCommands(customCommands, 1, model.iHdTicketId));
						moreCommands.AddRange(GetCustomCommands(customCommands, 3, model.iHdTicketId));
					}

					// The approval item id is looked up for the current person, so each approver
					// is sent to their own item.
					if (isApprover) {
						commands.Add(new Command(Resources.Localization.ApproveOrReject, "Approve", "Ticket",
												 new { id = Models.Database.tHdTicketApproval.GetApprovalItemToApprove(model.iHdTicketId, Infrastructure.PersonPrincipal.CurrentPersonId) }, new CommandIcon(null, "DecisionSolid", ""), target, true));
					}

					// Assign appears in one of three places: here when AssignToSolver holds, in
					// the main bar for an operator of an unassigned ticket, or in the secondary
					// list otherwise. The three conditions exclude each other.
					if (AssignToSolver) {
						commands.Add(new Command(Resources.Localization.Assign, "Assign", "Ticket",
							new { id = model.iHdTicketId, toPerson = model.liHdTicketSolverPersonId.GetValueOrDefault() },
							new CommandIcon(null, "SwitchUser", ""), target, true));
					}

					// Move to service goes to the main bar when the model flags it and to the
					// secondary list otherwise, so solver-side people see it once.
					if ((isSolverOrOperatorOrManager || IsSolver) && canMoveTicketToService) {
						commands.Add(new Command(Resources.Localization.MoveToService, "MoveToService", "Ticket",
								new { id = model.iHdTicketId }, new CommandIcon(null, "ReleaseGate", ""), target, true));
					}

					// The assigned solver and section operators get the reply menu; other
					// solver-side people get a plain message. Both then get the note menu.
					if (isSolverOrOperator) {
						if (isOperator || myTicket) {
							commands.Add(ReplyToRequesterCommand(model.iHdTicketId, target));
						}
						else {
							commands.Add(new Command(Resources.Localization.SendMessage, "New", "Act", new { ticketId = model.iHdTicketId, type = 1, mode = 0 }, new CommandIcon(null, "Mail", ""), target, true));
						}
						commands.Add(NewEventCommand(model.iHdTicketId, target));
					}

					// TakeThis for an unassigned ticket goes to the main bar, but only when the
					// service move is not flagged. The secondary list adds it when a solver exists
					// or the move is flagged, so the two never both fire.
					if (model.liHdTicketSolverPersonId != Infrastructure.PersonPrincipal.CurrentPersonId && !has_solver) {
						if ((IsSolver || isOperator) || (has_SolverGroupRoleId && myTicketByGroup)) {
							if (!canMoveTicketToService) {
								commands.Add(new Command(Resources.Localization.TakeThis, "TakeThis", "Ticket", new { id = model.iHdTicketId, Person = person.iPersonId }, null, "TakeThisControl('#placeholder#');", new CommandIcon(null, "HandsFree", ""), false, false, true, false));
							}
						}
					}

					// Main-bar Assign for a section operator of an unassigned ticket, unless the
					// service move or AssignToSolver already covers it; the secondary-list Assign
					// uses the negation.
					if ((isSolverOrOperatorOrManager || IsSolver) && !has_solver && isOperator && !canMoveTicketToService && !AssignToSolver) {
						commands.Add(new Command(Resources.Localization.Assign, "Assign", "Ticket",
							new { id = model.iHdTicketId, toPerson = model.liHdTicketSolverPersonId.GetValueOrDefault() },
							new CommandIcon(null, "SwitchUser", ""), target, true));
					}

					// People not counted as solver-side, such as managers of an unassigned ticket
					// or followers, still get messaging here; operators get the reply menu.
					if (!isSolverOrOperator && (!isRequesterSideOnly || isFollower)) {
						if (isOperator) {
							commands.Add(ReplyToRequesterCommand(model.iHdTicketId, target));
						}
						else {
							commands.Add(new Command(Resources.Localization.SendMessage, "New", "Act", new { ticketId = model.iHdTicketId, type = 1, mode = 0 }, new CommandIcon(null, "Mail", ""), target, true));
						}
						commands.Add(NewEventCommand(model.iHdTicketId, target));
					}

					// Offered in the main bar while the ticket sits in an approval state with no
					// approval running, or for ad-hoc approval; closed tickets never get it.
					if (((!approvalInProgress && isApprovalState) || isAdHocApproval) && (isSolverOrOperatorOrManager || IsSolver)) {
						if (!model.ClosedDate.HasValue) {
							commands.Add(new Command(Resources.Localization.StartApproval, "StartApproval", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "Unknown", ""), target, true, false, false));
						}
					}

					// Main-bar state change for solvers, operators and managers. It is skipped
					// when the next state is resolved or a solver change, and the second state
					// block below handles those cases.
					if (isSolverOrOperatorOrManager && (!approvalInProgress || isAdHocApproval) && !dynTicketState.NextStateIsResolved && !dynTicketState.NextStateIsChangeSolver) {
						// With several target states the states go into a menu, and with exactly
						// one the state becomes a direct command.
						if (dynTicketState.AvailableStates.Count > 1) {
							var others = new System.Collections.Generic.List<Command>();
							foreach (var toState in dynTicketState.AvailableStates) {
								// Puts the separator above the helper's last state when it asks
								// for one.
								bool separator = toState.id == dynTicketState.LastStateId && dynTicketState.ShowSeparator;
								// Each state entry takes one of three forms: an approval-control
								// script, a ChangeTicketState popup route, or a
								// ChangeTicketStateWarning route passed through ChangeStateControl
								// with '#placeholder#'.
								if (useApprovalChangeStateControl) {
									others.Add(new Command(toState.LocalizedState, "", "", null, null, "onclick=ApprovalChangeStateControl()", new CommandIcon(null, "Completed", ""), false, false, false, separator));
								} else if (Models.Database.TicketState.ShowStateChangeWindow(model.iHdTicketId, toState)) {
									others.Add(new Command(toState.LocalizedState, "ChangeTicketState", "Ticket",
													new { ticketId = model.iHdTicketId, stateId = toState.id }, new CommandIcon(null, "Completed", ""), target, true, separator));
								} else {
									others.Add(new Command(toState.LocalizedState, "ChangeTicketStateWarning", "Ticket",
													new { ticketId = model.iHdTicketId, stateId = toState.id, dontShowWarning = myChangeStateWindowOn }, null, "ChangeStateControl('#placeholder#', " + changeStateWindowOnJS + ")", new CommandIcon(null, "CirclePlus", ""), false, false, true, separator));
								}
							}
							// When the helper has a next state, the menu is also clickable and
							// runs its first entry; its tooltip reads MoveToState followed by that
							// entry's text.
							if (dynTicketState.NextStates.Any()) {
								commands.Add(new RollableAndClickableCommand(Resources.Localization.MoveToState, new CommandIcon(null, "NavigateForward", ""),
																		 others, others.First(), $"{Resources.Localization.MoveToState} {others.First().Text}"));
							} else {
								commands.Add(new RollableCommand(Resources.Localization.ChangeStatus, new CommandIcon(null, "NavigateForward", ""), others));
							}
						}
						else if (dynTicketState.AvailableStates.Any()) {
							// With one state the label itself carries the target, for example
							// MoveToState followed by the state's localized name.
							string tooltip = Resources.Localization.MoveToState + " " + dynTicketState.AvailableStates.First().LocalizedState;
							if (useApprovalChangeStateControl) {
								commands.Add(new Command(tooltip, "", "", null, "", "onclick=ApprovalChangeStateControl()", new CommandIcon(null, "Completed", ""), false, false, false, false));
							} else if (Models.Database.TicketState.ShowStateChangeWindow(model.iHdTicketId, dynTicketState.AvailableStates.First())) {
								commands.Add(new Command(tooltip, "ChangeTicketState", "Ticket",
															new { ticketId = model.iHdTicketId, stateId = dynTicketState.AvailableStates.First().id }, new CommandIcon(null, "NavigateForward", ""), target, true));
							} else {
								// Unlike the menu entries, this warning command passes target and
								// true for new window and popup and also sets the script flag.
								commands.Add(new Command(tooltip, "ChangeTicketStateWarning", "Ticket",
															new { ticketId = model.iHdTicketId, stateId = dynTicketState.AvailableStates.First().id, dontShowWarning = myChangeStateWindowOn }, null, "ChangeStateControl('#placeholder#', " + changeStateWindowOnJS + ")", new CommandIcon(null, "NavigateForward", ""), target, true, true));
							}
						}
					}

					// Resolve needs a resolvable ticket that is neither resolved nor closed, a
					// performer or solver-side role, and no running approval unless it is ad hoc.
					if (model.CanBeResolved() && (isPerformer || isSolverOrOperatorOrManager) && !model.IsInResolvedState() && !model.IsClosed() && (!approvalInProgress || isAdHocApproval)) {
						if (useApprovalChangeStateControl) {
							commands.Add(new Command(Resources.Localization.Resolve, "", "", null, "", "onclick=ApprovalChangeStateControl()", new CommandIcon(null, "Completed", ""), false, false, false, false));
						} else {
							commands.Add(new Command(Resources.Localization.Resolve, "Resolve", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "Completed", ""), target, true));
						}
					}

					// Requester-side people can post while the ticket is unresolved, or after
					// resolution if it is not user-open protected.
					if (isRequesterSideOnly && !isFollower) {
						if (!model.dHdTicketResolved.HasValue || !model.bHdTicketUserOpenProtected) {
							commands.Add(new Command(Resources.Localization.SendMessage, "SendMessage", "Ticket", new { id = model.iHdTicketId, firstVisit = true }, new CommandIcon(null, "Mail", ""), target, true));
						}
					}

					// Requester reopen needs reopenCommand false, a requester role and no solver,
					// performer or running approval.
					if (!reopenCommand && isRequesterOrAdmin && !(IsSolver || isPerformer || approvalInProgress)) {
						if (userRoleInRequestParticipantOrFollower) {
							moreCommands.Add(new Command(Resources.Localization.Reopen, "RequesterReopen", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "ReturnToSession", ""), target, true));
						}
						else {
							// Inserted at index 0 so reopen leads the main bar ahead of everything
							// added before it.
							commands.Insert(0, new Command(Resources.Localization.Reopen, "RequesterReopen", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "ReturnToSession", ""), target, true, false, false));
						}
						// Suppresses the solver reopen below, so a person who is both requester
						// and ticket solver gets only one Reopen.
						încludeReopenInMore = true;
					}

					// Deadline and Edit go only into the secondary list, for solver, operator or
					// manager roles.
					if (isSolverOrOperatorOrManager || IsSolver) {
						moreCommands.Add(new Command(Resources.Localization.Deadline, "Deadline", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "Clock", ""), target, true, false, false));
					}

					// Solver reopen for resolved or closed tickets is inserted at the front, as a
					// script while approval control applies.
					if (!încludeReopenInMore && isTicketSolverOrPerformer) {
						if (model.dHdTicketResolved.HasValue || model.ClosedDate.HasValue) {
							if (useApprovalChangeStateControl) {
								commands.Insert(0, new Command(Resources.Localization.Reopen, "", "", null, "", "onclick=ApprovalChangeStateControl()", new CommandIcon(null, "ReturnToSession", ""), false, false, false, false));
							} else {
								commands.Insert(0, new Command(Resources.Localization.Reopen, "Reopen", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "ReturnToSession", ""), target, true, false, false));
							}
						}
					}

					// Edit goes to the secondary list for the same roles that get Deadline.
					if (isSolverOrOperatorOrManager || IsSolver) {
						moreCommands.Add(new Command(Resources.Localization.Edit, "Edit", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "Edit", ""), target, true, false, false));
					}

					// Second state block, in the secondary list: section solvers without operator
					// or manager roles, or managers whose next state is resolved or a solver
					// change. It never applies during approval and offers no approval-control
					// variant.
					if ((IsSolver && !isSolverOrOperatorOrManager && !approvalInProgress) || (isSolverOrOperatorOrManager && !approvalInProgress && (dynTicketState.NextStateIsResolved || dynTicketState.NextStateIsChangeSolver))) {
						if (dynTicketState.AvailableStates.Count > 1) {
							var others = new System.Collections.Generic.List<Command>();
							foreach (var toState in dynTicketState.AvailableStates) {
								bool separator = toState.id == dynTicketState.LastStateId && dynTicketState.ShowSeparator;
								if (Models.Database.TicketState.ShowStateChangeWindow(model.iHdTicketId, toState)) {
									others.Add(new Command(toState.LocalizedState, "ChangeTicketState", "Ticket",
													new { ticketId = model.iHdTicketId, stateId = toState.id }, new CommandIcon(null, "Completed", ""), target, true, separator));
								} else {
									others.Add(new Command(toState.LocalizedState, "ChangeTicketStateWarning", "Ticket",
													new { ticketId = model.iHdTicketId, stateId = toState.id, dontShowWarning = myChangeStateWindowOn }, null, "ChangeStateControl('#placeholder#', " + changeStateWindowOnJS + ")", new CommandIcon(null, "CirclePlus", ""), false, false, true, separator));
								}
							}
							moreCommands.Add(new RollableCommand(Resources.Localization.MoveToState, new CommandIcon(null, "NavigateForward", ""), others));
						}
						else if (dynTicketState.AvailableStates.Any()) {
							string tooltip = Resources.Localization.MoveToState + " " + dynTicketState.AvailableStates.First().LocalizedState;
							if (Models.Database.TicketState.ShowStateChangeWindow(model.iHdTicketId, dynTicketState.AvailableStates.First())) {
								moreCommands.Add(new Command(tooltip, "ChangeTicketState", "Ticket",
															new { ticketId = model.iHdTicketId, stateId = dynTicketState.AvailableStates.First().id }, new CommandIcon(null, "Completed", ""), target, true));
							} else {
								moreCommands.Add(new Command(tooltip, "ChangeTicketStateWarning", "Ticket",
															new { ticketId = model.iHdTicketId, stateId = dynTicketState.AvailableStates.First().id, dontShowWarning = myChangeStateWindowOn }, null, "ChangeStateControl('#placeholder#', " + changeStateWindowOnJS + ")", new CommandIcon(null, "NavigateForward", ""), target, true, true));
							}
						}
					}

					// Secondary-list Assign under the negation of the main-bar operator case;
					// AssignToSolver still wins over both.
					if ((isSolverOrOperatorOrManager || IsSolver) && (!(!has_solver && isOperator) || canMoveTicketToService) && !AssignToSolver) {
						moreCommands.Add(new Command(Resources.Localization.Assign, "Assign", "Ticket",
							new { id = model.iHdTicketId, toPerson = model.liHdTicketSolverPersonId.GetValueOrDefault() },
							new CommandIcon(null, "SwitchUser", ""), target, true));
					}

					// Taking over an assigned ticket, or one flagged for a service move, goes to
					// the secondary list.
					if (model.liHdTicketSolverPersonId != Infrastructure.PersonPrincipal.CurrentPersonId) {
						if ((IsSolver || isOperator) || (has_SolverGroupRoleId && myTicketByGroup)) {
							if (has_solver || canMoveTicketToService) {
								moreCommands.Add(new Command(Resources.Localization.TakeThis, "TakeThis", "Ticket", new { id = model.iHdTicketId, Person = person.iPersonId }, null, "TakeThisControl('#placeholder#');", new CommandIcon(null, "HandsFree", ""), false, false, true, false));
							}
						}
					}

					// Offered whenever a person or a group is assigned, with returnToMainSolver in
					// the route values.
					if (isSolverOrOperatorOrManager || IsSolver) {
						if (model.liHdTicketSolverPersonId.HasValue || model.SolverGroupRoleId.HasValue) {
							moreCommands.Add(new Command(Resources.Localization.ReturnToMainSolver, "Assign", "Ticket", new { id = model.iHdTicketId, returnToMainSolver = true }, new CommandIcon(null, "CirclePlus", ""), target, true));
						}
					}

					// The secondary-list twin of the main-bar MoveToService, used when the model
					// flag is off.
					if ((isSolverOrOperatorOrManager || IsSolver) && !canMoveTicketToService) {
						moreCommands.Add(new Command(Resources.Localization.MoveToService, "MoveToService", "Ticket",
							new { id = model.iHdTicketId }, new CommandIcon(null, "ReleaseGate", ""), target, true));
					}

					// Secondary-list StartApproval when approval is allowed but the ticket is not
					// in an approval state; the main-bar case uses the opposite test.
					if (!approvalInProgress && !isAdHocApproval && canStartApproval && !isApprovalState && (isSolverOrOperatorOrManager || IsSolver)) {
						if (!model.ClosedDate.HasValue) {
							moreCommands.Add(new Command(Resources.Localization.StartApproval, "StartApproval", "Ticket", new { id = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, true, false, false));
						}
					}

					// The linked request fills an otherwise empty main bar and moves to the
					// secondary list when the bar already has commands.
					if (Infrastructure.PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole()) {
						if (commands.Count == 0) {
							commands.Add(new Command(Resources.Localization.NewLinkedRequest, "New", "Ticket", new { linkedTicketId = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, true));
						}
						else {
							moreCommands.Add(new Command(Resources.Localization.NewLinkedRequest, "New", "Ticket", new { linkedTicketId = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, true));
						}
					}

					// Feedback needs a requester role, a section that shows feedback, and a valid
					// module in the activation key loaded on this scope's connection.
					if (isRequesterOrAdmin && TicketDetailsModel.ShowFeedback(model.liHdTicketHdSectionId)) {
						var currentActivation = new ActivationKey.ActivationKey();
						currentActivation.LoadKey(scopeInfo.LegacyConnection, null);
						// CheckModuleValidity is given a fixed module number.
						if (currentActivation.CheckModuleValidity(2290)) {
							// Example: with a main bar of Reopen and SendMessage, requester-side
							// people get Feedback between them; others get it appended.
							if (isRequesterSideOnly && commands.Count > 0) {
								commands.Insert(1, new Command(Resources.Localization.Feedback, API.SD.Ticket.GetFeedbackUrl(model.iHdTicketId), new CommandIcon(null, "Heart", ""), target, true, null));
							}
							else {
								commands.Add(new Command(Resources.Localization.Feedback, API.SD.Ticket.GetFeedbackUrl(model.iHdTicketId), new CommandIcon(null, "Heart", ""), target, true, null));
							}
						}
					}

					// Positions 2 and 4 close the main bar and the secondary list after every
					// built-in command.
					if (hasValueCustomAppInTicketCommands) {
						commands.AddRange(GetCustomCommands(customCommands, 2, model.iHdTicketId));
						moreCommands.AddRange(GetCustomCommands(customCommands, 4, model.iHdTicketId));
					}
					// The tag picker is always in the secondary list for live tickets.
					moreCommands.Add(new CommandWithCustomOption(Resources.Localization.Tag2, new CommandIcon(null, "Tag", ""), "", "", null, "~/Views/SD/Ticket/_TicketTagList.cshtml", new TicketTagTypes(model.TicketTagTypeId, model.iHdTicketId), false));

					// isRequesterSideOnly is false whenever IsSolver or
					// isSolverOrOperatorOrManager holds, so the test comes down to
					// !isRequesterSideOnly || !isRequesterOrAdmin. The full More menu is withheld
					// only from requester-side people who also hold the requester roles.
					if (!isRequesterSideOnly || !isRequesterOrAdmin || (!approvalInProgress && (isSolverOrOperatorOrManager || IsSolver)) || isSolverOrOperatorOrManager) {

						var add = new System.Collections.Generic.List<Command>();

						if (isRelevant && Infrastructure.PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole()) {
							// Passing the request scheme makes Url.Action return an absolute URL,
							// which the script functions receive as text.
							var url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
							add.Add(new Command(Resources.Localization.MarkAsRead, "", "", null, "",
								"onclick=markAsRead('" + url.Action("ReadAllEvents", "Ticket", new { ticketId = model.iHdTicketId, personId = person.iPersonId, fullMode = 1 },
									System.Web.HttpContext.Current.Request.Url.Scheme) + "')", new CommandIcon(null, "Read", "")));
							add.Add(new Command(Resources.Localization.MarkAsNotRead, "", "", null, "",
								"onclick=markAsUnread('" + url.Action("MarkAsUnread", "Tickets", new { selectedTickets = model.iHdTicketId },
									System.Web.HttpContext.Current.Request.Url.Scheme) + "')", new CommandIcon(null, "Mail", "")));
						}

						// Forwarding builds an email activity with mode 3 and forward true;
						// requester-side people do not get it.
						if (!isRequesterSideOnly) {
							add.Add(new Command(Resources.Localization.ForwardRequest, "New", "Act",
								new { ticketId = model.iHdTicketId, type = Models.Database.tActKind.ActKind.Email, mode = 3, forward = true }, new CommandIcon(null, "CirclePlus", ""), target, true));
						}

						// Subscribe and unsubscribe exclude each other: non-subscribers outside
						// the requester roles get GetNotifications, and subscribers get
						// CancelNotifications.
						if (!isRequesterOrAdmin && !isRequesterSideOnly && !isSubscriber) {
							add.Add(new Command(Resources.Localization.GetNotifications, "GetNotifications", "Ticket",
											new { personId = person.iPersonId, ticketId = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, false));
						}

						if (isSubscriber) {
							add.Add(new Command(Resources.Localization.CancelNotifications, "CancelNotifications", "Ticket",
											new { personId = person.iPersonId, ticketId = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, false));
						}
						// Merge is not offered while an approval runs.
						if (!approvalInProgress && (isSolverOrOperatorOrManager || IsSolver)) {
							add.Add(new Command(Resources.Localization.MergeTickets, "Merge", "Tickets",
								new { selectedTickets = model.iHdTicketId.ToString() }, new CommandIcon(null, "CirclePlus", ""),
								target, true));
						}

						// Remove passes the id as a string and true to RemoveTicket, the reverse
						// of the restore command.
						if (isPerformer) {
							add.Add(new Command(Resources.Localization.Remove, "Remove", "Tickets", new { selectedTickets = model.iHdTicketId.ToString() }, null, "RemoveTicket('#placeholder#', true);", new CommandIcon(null, "Delete", ""), false, false, true, false));
						}

						// The More menu is added only when at least one entry qualified.
						if (add.Any()) {
							moreCommands.Add(new RollableCommand(Resources.Localization.More, new CommandIcon(null, "CirclePlus", ""), add));
						}

					}
					else if (isSubscriber)
					{
						// A subscriber left out of the full menu still gets a menu holding only
						// CancelNotifications.
						var add = new System.Collections.Generic.List<Command>();

						add.Add(new Command(Resources.Localization.CancelNotifications, "CancelNotifications", "Ticket",
							new { personId = person.iPersonId, ticketId = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), target, false));
					
						if (add.Any())
						{
							moreCommands.Add(new RollableCommand(Resources.Localization.More, new CommandIcon(null, "CirclePlus", ""), add));
						}
					}
					else if (isRelevant && Infrastructure.PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole()){
						// Otherwise a relevant person with any section role gets just the read and
						// unread entries, built the same way as in the full menu.
						var add = new System.Collections.Generic.List<Command>();
						var url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
						add.Add(new Command(Resources.Localization.MarkAsRead, "", "", null, "",
							"onclick=markAsRead('" + url.Action("ReadAllEvents", "Ticket", new { ticketId = model.iHdTicketId, personId = person.iPersonId, fullMode = 1 },
								System.Web.HttpContext.Current.Request.Url.Scheme) + "')", new CommandIcon(null, "Read", "")));
						add.Add(new Command(Resources.Localization.MarkAsNotRead, "", "", null, "",
							"onclick=markAsUnread('" + url.Action("MarkAsUnread", "Tickets", new { selectedTickets = model.iHdTicketId },
								System.Web.HttpContext.Current.Request.Url.Scheme) + "')", new CommandIcon(null, "Mail", "")));

						if (add.Any())
						{
							moreCommands.Add(new RollableCommand(Resources.Localization.More, new CommandIcon(null, "CirclePlus", ""), add));
						}
					}

					// The activity-detail variant adds a link back to the ticket that always opens
					// in a new window without a popup.
					if (fromAct) {
						moreCommands.Add(new Command(Resources.Localization.ShowTicket, "Index", "Ticket",
										new { id = model.iHdTicketId }, new CommandIcon(null, "CirclePlus", ""), openInNewWindow: true, openInPopup: false, separator: false, showIconInCollapsedState: false));
					}
				}

				#endregion

				// Filler entry with text "SEPARATOR" and FILLER action and controller marks where
				// the main bar ends and the secondary commands begin.
				commands.Add(new Command("SEPARATOR", "FILLER", "FILLER", new { }, null));
				// Final order: main commands, the separator, then secondary commands. A removed
				// ticket's list ends with the separator because its secondary list stays empty.
				var concatenate = commands.Concat(moreCommands).ToList();
				return concatenate;
			}
		}

        /// <summary>
        /// Note menu with four activity kinds, each given its own type number and mode -1. The
        /// first, Note, is also what clicking the menu runs.
        /// </summary>
        private static Command NewEventCommand(int ticketId, bool target) {
            System.Collections.Generic.List<Command> commands = new System.Collections.Generic.List<Command>();
            // With InsiderPreview and a new window the entries open through the openInDetail
            // script; otherwise they are plain popup routes.
            if (Infrastructure.PersonPrincipal.Current.InsiderPreview && target) {
                // The className/function path forces ShowIconInCollapsedState to false, so each
                // entry sets it back to true in an initializer.
                commands.Add(new Command(Resources.Localization.Note, "New", "Act", new { ticketId = ticketId, type = 8, mode = -1 }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "QuickNote", "collapsed-command-fabric__green"), target, true, true, false) { ShowIconInCollapsedState = true });
                commands.Add(new Command(Resources.Localization.PhoneCall, "New", "Act", new { ticketId = ticketId, type = 2, mode = -1 }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "Phone", "collapsed-command-fabric__blue"), target, true, true, false) { ShowIconInCollapsedState = true });
                commands.Add(new Command(Resources.Localization.Meeting, "New", "Act", new { ticketId = ticketId, type = 3, mode = -1 }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "Cafe", "collapsed-command-fabric__red"), target, true, true, false) { ShowIconInCollapsedState = true });
                commands.Add(new Command(Resources.Localization.Other, "New", "Act", new { ticketId = ticketId, type = 10, mode = -1 }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "Chat", "collapsed-command-fabric__blue"), target, true, true, false) { ShowIconInCollapsedState = true });
            } else {
                // Named arguments reach the full constructor directly, so no initializer is needed
                // here; the popup still needs target to be true.
                commands.Add(new Command(Resources.Localization.Note, "New", "Act", 
                    routeVariables: new { ticketId = ticketId, type = 8, mode = -1 }, 
                    icon: new CommandIcon(null, "QuickNote", "collapsed-command-fabric__green"),
                    openInNewWindow: target, openInPopup: true, showIconInCollapsedState: true));
                commands.Add(new Command(Resources.Localization.PhoneCall, "New", "Act", 
                    routeVariables: new { ticketId = ticketId, type = 2, mode = -1 }, 
                    icon: new CommandIcon(null, "Phone", "collapsed-command-fabric__blue"), 
                    openInNewWindow: target, openInPopup: true, showIconInCollapsedState: true));
                commands.Add(new Command(Resources.Localization.Meeting, "New", "Act", 
                    routeVariables: new { ticketId = ticketId, type = 3, mode = -1 }, 
                    icon: new CommandIcon(null, "Cafe", "collapsed-command-fabric__red"), 
                    openInNewWindow: target, openInPopup: true, showIconInCollapsedState: true));
                commands.Add(new Command(Resources.Localization.Other, "New", "Act", 
                    routeVariables: new { ticketId = ticketId, type = 10, mode = -1 }, 
                    icon: new CommandIcon(null, "Chat", "collapsed-command-fabric__blue"), 
                    openInNewWindow: target, openInPopup: true, showIconInCollapsedState: true));
            }
            // commands always holds four entries at this point, so First() cannot fail.
            return new RollableAndClickableCommand(Resources.Localization.Note, new CommandIcon(null, "QuickNote", ""), commands, commands.First(), Resources.Localization.Note);
        }


        /// <summary>
        /// Forward command for an activity in the diary. param1 must be an ActDetailModel, because
        /// the direct cast throws on any other type.
        /// </summary>
        private static System.Collections.Generic.ICollection<Command> CommandsForActFromDiary(object param1) {
            // A direct cast rather than as, so a wrong type fails here instead of later.
            var activityItem = (ActDetailModel)param1;
            System.Collections.Generic.List<Command> firstQuarter = new System.Collections.Generic.List<Command>();
            var requester = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.IsOnlyRequester();
            // Kinds other than 9 and 11 with a saved act id can be forwarded by anyone who is not
            // only a requester. Kind 9 qualifies only for operation ids 2, 9 or 10.
            if (activityItem.liActKindId != 9 && activityItem.liActKindId != 11 && activityItem.iActId.HasValue) {
                if (!requester)
                {
                    firstQuarter.Add
                      (new Command(Resources.Localization.Forward, "New", "Act",
                              new { actId = activityItem.iActId, type = Models.Database.tActKind.ActKind.Email, mode = 2, forward = true },
                              new CommandIcon(null, "Forward", ""), openInNewWindow: true, openInPopup: true, separator: false, showIconInCollapsedState: false)
                              );
                }
            }
            else if (!requester && activityItem.liActKindId == 9 && (activityItem.ActOperationId == 2 ||
                activityItem.ActOperationId == 9 ||
                activityItem.ActOperationId == 10))
            {
                // Same forward command as above; this branch does not check iActId, so a null id
                // passes into the route values.
                firstQuarter.Add
                    (new Command(Resources.Localization.Forward, "New", "Act",
                            new { actId = activityItem.iActId, type = Models.Database.tActKind.ActKind.Email, mode = 2, forward = true },
                            new CommandIcon(null, "Forward", ""), openInNewWindow: true, openInPopup: true, separator: false, showIconInCollapsedState: false)
                            );
            }
            // Concat with the empty secondQuarter gives a new list with the firstQuarter items:
            // zero or one forward command.
            System.Collections.Generic.List<Command> secondQuarter = new System.Collections.Generic.List<Command>();
            System.Collections.Generic.List<Command> output = firstQuarter.Concat(secondQuarter).ToList();
            return output;
        }

        /// <summary>
        /// Public so other builders can reuse it, as the news command list does. The result is a
        /// plain Send command, or a clickable Send menu for providers.
        /// </summary>
        public static Command SendNewsCommand(int newsId, bool openInNewWindow, bool openInPopup) {
            // The provider check uses the request's DNS-safe host name, so it needs a live HTTP
            // request.
            var isMCProvider = Mimerex.Global.Connection.Multitenant.CurrentIsProvider(System.Web.HttpContext.Current.Request.Url.DnsSafeHost);
            // The tenant menu needs both provider status and news flagged for tenants; in that
            // case its default click sends within this site.
            if (isMCProvider && Models.Database.News.GetById(newsId).PublishToTenants) {
                var commands = new System.Collections.Generic.List<Command>();
                commands.Add(new Command(Resources.Localization.Send, "Send", "News", new { Id = newsId }, new CommandIcon(null, "Mail", ""), openInNewWindow, openInPopup, separator: false));
                commands.Add(new Command(Resources.Localization.SendToAllTenants, "Send", "ProviderNews", new { Id = newsId }, null, openInNewWindow, openInPopup, separator: false));

                return new RollableAndClickableCommand(Resources.Localization.Send, new CommandIcon(null, "Mail", ""), commands, commands.First(), Resources.Localization.Send);
            } else {
                return new Command(Resources.Localization.Send, "Send", "News", routeVariables: new { id = newsId }, icon: new CommandIcon(null, "Mail", ""), openInNewWindow: openInNewWindow, openInPopup: openInPopup);
            }
        }
        /// <summary>
        /// Reply menu in the same pattern as NewEventCommand. Reply to requester is the default
        /// click, and sending a message is the alternative.
        /// </summary>
        private static Command ReplyToRequesterCommand(int ticketId, bool target) {
            System.Collections.Generic.List<Command> commands = new System.Collections.Generic.List<Command>();
            // The openInDetail script form applies only with InsiderPreview and a new window, and
            // then the script flag is set.
            if (Infrastructure.PersonPrincipal.Current.InsiderPreview && target) {
                commands.Add(new Command(Resources.Localization.ReplyToRequester, "ReplyToRequester", "Ticket", new { ticketId }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "ReplyAll", ""), target, true, true, false));
                commands.Add(new Command(Resources.Localization.SendMessage, "New", "Act", new { ticketId = ticketId, type = 1, mode = 0 }, null, "return openInDetail('#placeholder#');", new CommandIcon(null, "Mail", ""), target, true, true, false));
            }
            else {
                commands.Add(new Command(Resources.Localization.ReplyToRequester, "ReplyToRequester", "Ticket", new { ticketId }, new CommandIcon(null, "ReplyAll",""), openInNewWindow: target, openInPopup: true));
                commands.Add(new Command(Resources.Localization.SendMessage, "New", "Act", new { ticketId = ticketId, type = 1, mode = 0 }, new CommandIcon(null, "Mail", ""), openInNewWindow: target, openInPopup: true));
            }
            // commands always holds two entries, so First() is the reply command.
            return new RollableAndClickableCommand(Resources.Localization.ReplyToRequester, new CommandIcon(null, "ReplyAll", ""), commands, commands.First(), Resources.Localization.ReplyToRequester);
        }


		/// <summary>
		/// Asset object toolbar for one or several selected objects. Rights, class ids and template
		/// status choose the built-in commands, and take decides how many go before the separator.
		/// </summary>
		private static System.Collections.Generic.ICollection<Command> CommandsForObjectIndex(object detailHelper) {
			// detailHelper is either an ObjectDetailHelper or something whose ToString() is JSON
			// for one; a null argument fails in the ToString() call.
			ObjectDetailHelper objectDetailHelper = detailHelper as ObjectDetailHelper;
            if(objectDetailHelper == null) {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer fills the helper from the JSON text.
                objectDetailHelper = serializer.Deserialize<ObjectDetailHelper>(detailHelper.ToString());
            }
            System.Collections.Generic.List<Command> commands = new System.Collections.Generic.List<Command>();
            // Stays 2 for multi-selection and for an empty ObjectIds list; only the single-object
            // branch changes it.
            var take = 2;
            // With no ids this is the default value, which still goes to the custom-command lookup
            // below.
            var objectId = objectDetailHelper.ObjectIds.FirstOrDefault();
            // Multi-selection branch. No per-object right checks run here, and class rules apply
            // to the whole selection.
            if(objectDetailHelper.ObjectIds.Count > 1) {
                var classIsSpecialFlag = false;
                var hasOneIsComputerSetClasses = false;
                // The OR-assignments make one special class, or one class id equal to 31, in the
                // selection decide for all of them.
                foreach(var classId in objectDetailHelper.ClassIds) {
                    classIsSpecialFlag |= API.AM.Model.ObjectClass.IsSpecial(classId);
                    hasOneIsComputerSetClasses |= classId == 31;
                }
                // Move takes the template or object form, and every form passes CommandsForDetail
                // as lowercase true or false.
                if(!classIsSpecialFlag) {
                    if(objectDetailHelper.IsTemplate) {
                        commands.Add(new Command(Resources.Localization.Move, "", "", null, "",
                        "onclick=objectCommands.objectCommands('moveTemplate'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Move", ""), false, false, false, false));
                    } else {
                        commands.Add(new Command(Resources.Localization.Move, "", "", null, "",
                        "onclick=objectCommands.objectCommands('move'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Move", ""), false, false, false, false));
                    }
                }
                // Templates get no Print, in the multi-object branch and in the single-object
                // branch.
                if(!objectDetailHelper.IsTemplate) {
                    commands.Add(new Command(Resources.Localization.Print, "", "", null, "",
                    "onclick=objectCommands.objectCommands('print'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Print", ""), false, false, false, false));
                }
                // Add document depends only on being able to read some document folder, not on the
                // selected classes.
                if(Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM.AMDocumentsController.UserCanReadAnyDocumentFolder()) {
                    commands.Add(new Command(Resources.Localization.AddDocument, "", "", null, "",
                       "onclick=objectCommands.objectCommands('addDocument'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "DocumentSet", ""), false, false, false, false));
                }
                // Deleting templates calls deleteTemplate without the CommandsForDetail argument
                // the other remove forms pass.
                if(!classIsSpecialFlag) {
                    if (objectDetailHelper.IsTemplate) {
                        commands.Add(new Command(Resources.Localization.Remove, "", "", null, "",
                            "onclick=objectCommands.objectCommands('deleteTemplate');", new CommandIcon(null, "Delete", ""), false, false, false, false));
                    } else {
                        commands.Add(new Command(Resources.Localization.Remove, "", "", null, "",
                            "onclick=objectCommands.objectCommands('remove'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Delete", ""), false, false, false, false));
                    }
                }
                // Changing the type of several objects needs no special class, no class id 31, and
                // either of the two global solver-management roles.
                if ( !classIsSpecialFlag && !hasOneIsComputerSetClasses && (Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.TicketSolverManagement, false) ||
                     Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.IticketSolverManagement, false))) {
                    commands.Add(new Command(Resources.Localization.ChangeObjectType, "", "", null, "",
                                                                        "onclick=objectCommands.objectCommands('changeType'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Edit", ""), false, false, false, false));
                   
                }
            } else if (objectDetailHelper.ObjectIds.Count == 1) {
                // Single-object branch, which reads the first class id; the flags below compare it
                // with ids 31, 2 and 7.
                var objectClass = new int?(objectDetailHelper.ClassIds.FirstOrDefault());
                bool classIsSpecialFlag = API.AM.Model.ObjectClass.IsSpecial(objectClass);
                bool classIsComputerSetFlag = objectClass == 31;
                bool classisObjectFlag = objectClass == 2;
                bool classIsComputerFlag = objectClass == 7;
                var objectService = new Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation.ObjectService();
                bool isComputerOrComputerSet = objectService.IsComputerOrComputerSet(objectId);
                // Empty bin needs the AM administrator check and class id 2.
                bool emptyBinFlag = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.IsAMAdmin() && classisObjectFlag;
                if(emptyBinFlag) {
                    commands.Add(new Command(Resources.Localization.EmptyBin, "", "", null, "", "onclick=objectCommands.objectCommands('emptyBin');", new CommandIcon(null, "EmptyRecycleBin", ""), false, false, false, false));
                }
                // Move needs the Full right on this object and a class that is not special; with
                // empty bin it also decides how many commands lead.
                var moveFlag = API.AM.ObjectRight.CheckForUser(Infrastructure.PersonPrincipal.CurrentPersonId, objectId, API.AM.Model.ObjectRight.Right.Full) && !classIsSpecialFlag;
                if(moveFlag) {
                    if(objectDetailHelper.IsTemplate) {
                        commands.Add(new Command(Resources.Localization.Move, "", "", null, "",
                        "onclick=objectCommands.objectCommands('moveTemplate'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Move", ""), false, false, false, false));
                    } else {
                        commands.Add(new Command(Resources.Localization.Move, "", "", null, "",
                        "onclick=objectCommands.objectCommands('move'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Move", ""), false, false, false, false));
                    }
                }
                if(!objectDetailHelper.IsTemplate) {
                    commands.Add(new Command(Resources.Localization.Print, "", "", null, "",
                    "onclick=objectCommands.objectCommands('print'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Print", ""), false, false, false, false));
                    // The console command is a URL in a custom protocol carrying the node id and a
                    // hash; it is skipped on mobile devices and for people with no AM role.
                    if(Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole() && !Infrastructure.SessionParameters.IsMobileDevice) {
                        commands.Add(new Command(Resources.Localization.ManageInAmConsole, string.Format("MimerexAssetManagementProtocol:NodeId={0},Hash={1}",
                                objectId, API.Common.Database.GetHash()), new CommandIcon(null, "Devices4", ""), false, false, null));
                    }
                    // Licenses open in a new window for class id 7 or when the object service
                    // reports a computer or computer set.
                    if(Infrastructure.PersonPrincipal.CurrentPerson.UserCanReadAnyLicenses() && (classIsComputerFlag || isComputerOrComputerSet)) {
                        commands.Add(new Command(Resources.Localization.SoftwareLicenses, "Index", "SoftwareLicenses",
                            new { objectId }, new CommandIcon(null, "SSLCertificate", ""), openInNewWindow: true));
                    }
                    // The link diagram needs configuration management activated, one of three
                    // asset global roles, and an object that is not discarded or hidden.
                    if(Infrastructure.ActivationHelper.IsConfigurationManagementActivated && Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(
                       Models.Database.tPerson.GlobalRoles.AssetAdministrators | Models.Database.tPerson.GlobalRoles.AssetRelationsManagers | Models.Database.tPerson.GlobalRoles.AssetRelationsReaders, true) 
                       && !objectService.IsDiscardedOrHidden(objectId)) {
                        commands.Add(new Command(Resources.Localization.LinkDiagram2, "Index", "LinkDiagram",
                                        new { Id = objectId }, new CommandIcon(null, "VisioDiagram", ""), false, false, false, false));
                    }
                    if(!classIsSpecialFlag && !classIsComputerSetFlag) {
                        // && binds tighter than ||, so the first role is enough on its own. The
                        // second role also needs a computer or computer set and the Edit right.
                        if (Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.TicketSolverManagement, false) ||
                            Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.IticketSolverManagement, false) && isComputerOrComputerSet &&
                            API.AM.ObjectRight.CheckForUser(Infrastructure.PersonPrincipal.CurrentPersonId, objectId, API.AM.Model.ObjectRight.Right.Edit)) {
                            commands.Add(new Command(Resources.Localization.ChangeObjectType, "", "", null, "",
                            "onclick=objectCommands.objectCommands('changeType'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Edit", ""), false, false, false, false));
                        }
                    }
                }
                // Remove needs the Delete right and a non-special class, and is checked even for
                // templates.
                if(API.AM.ObjectRight.CheckForUser(Infrastructure.PersonPrincipal.CurrentPersonId, objectId, API.AM.Model.ObjectRight.Right.Delete) && !classIsSpecialFlag) {
                    if(objectDetailHelper.IsTemplate) {
                        commands.Add(new Command(Resources.Localization.Remove, "", "", null, "",
                        "onclick=objectCommands.objectCommands('deleteTemplate');", new CommandIcon(null, "Delete", ""), false, false, false, false));
                    } else {
                        commands.Add(new Command(Resources.Localization.Remove, "", "", null, "",
                        "onclick=objectCommands.objectCommands('remove'," + objectDetailHelper.CommandsForDetail.ToString().ToLower() + ");", new CommandIcon(null, "Delete", ""), false, false, false, false));
                    }
                }
                // Example: with move allowed, Move and Print lead; with neither empty bin nor
                // move, only the first command, such as Print, comes before the separator.
                take = emptyBinFlag || moveFlag ? 2 : 1;
            }
            var customCommands = new System.Collections.Generic.List<API.Common.Model.CustomApps.EntityCommandShowResult>();
            // Custom object commands load only with apps enabled and a single selection; an
            // unavailable service leaves the list empty.
            if(Apps.Apps.AreAppsEnabled && !objectDetailHelper.MultipleSelection) {
                try {
                    customCommands.AddRange(API.Common.CustomApps.GetEntityCustomCommands(new API.Common.Model.CustomApps.Requests.GetCustomEntityCommandRequest() {
                        EntityId = objectId,
                        PersonId = Infrastructure.PersonPrincipal.CurrentPersonId,
                        Entity = API.Common.Model.CustomApps.Entity.Object
                    }));
                } catch(API.Common.Exceptions.CustomAppsWebServiceNotAvailableException) { }
            }
            
            // Layout: custom position 1, the first take built-in commands, custom position 2, the
            // separator, custom position 3, the remaining built-ins, custom position 4.
            var concatenate = new System.Collections.Generic.List<Command>();
            concatenate.AddRange(GetCustomCommands(customCommands, 1, objectId));
            // Take and Skip with the same count split the built-in list without losing or
            // repeating a command.
            concatenate.AddRange(commands.Take(take).ToList());
            concatenate.AddRange(GetCustomCommands(customCommands, 2, objectId));
            concatenate.Add(new Command("SEPARATOR", "FILLER", "FILLER", new { }, null));
            concatenate.AddRange(GetCustomCommands(customCommands, 3, objectId));
            // With fewer built-ins than take, nothing is left for this part.
            concatenate.AddRange(commands.Skip(take));
            concatenate.AddRange(GetCustomCommands(customCommands, 4, objectId));
            return concatenate;
        }

        /// <summary>
        /// Filters custom-app commands to one toolbar position and turns each into a route to the
        /// CustomCommand action. The route carries the command's entity, its URL-encoded id and
        /// entityId.
        /// </summary>
        private static System.Collections.Generic.List<Command> GetCustomCommands(System.Collections.Generic.IEnumerable<API.Common.Model.CustomApps.EntityCommandShowResult> customCommands, int position, int entityId) {
            System.Collections.Generic.List<Command> commands = new System.Collections.Generic.List<Command>();
            // An empty input returns an empty list straight away.
            if(!customCommands.Any()) {
                return commands;
            }
            // Each command is built before its position is checked, and only matches are kept, in
            // input order. For example, positions 1, 3 and 1 asked for position 1 give the first
            // and third.
            foreach(var customCommand in customCommands) {
                Command command = new Command(
                    text: customCommand.Name,
                    action: "CustomCommand",
                    controller: "CustomCommands",
                    routeVariables: new { entity = customCommand.Entity, commandId = System.Web.HttpUtility.UrlEncode(customCommand.Id), entityId = entityId },
                    icon: null
                );
                // Positions compare with ==, so a custom command whose position is not 1 to 4
                // never appears in any list built here.
                if (customCommand.Position == position) {
                    // An empty or null icon name falls back to "LightningBolt".
                    command.Icon = new CommandIcon(null, string.IsNullOrEmpty(customCommand.Icon) ? "LightningBolt" : customCommand.Icon, "");
                    commands.Add(command);
                }
            }
            return commands;
        }
    }
}
