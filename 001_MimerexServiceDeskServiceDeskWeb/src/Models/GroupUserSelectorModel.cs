/*
 * Chooses the grid and the two label texts for a group or user picker from one SelectionType. The
 * constructor stores the selection and builds the grid. Groups gets a GroupsSelectionGrid, and the
 * user-and-group kinds get a GroupsUsersSelectionGrid with two flags. SharedView, Subscribers and
 * RequestParticipants leave Grid null. GridLabel and PopupLabel are recomputed from Selection on
 * every read, so changing Selection after construction changes the labels but not the grid.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupUserSelectorModel
    {

        /// <summary>
        /// Values start at 1, so default(SelectionType) (0) matches no member and reaches only the
        /// default branches of the label switches.
        /// </summary>
        public enum SelectionType
        {
            Groups = 1,
            UsersAndGroups = 2,
            UsersAndGroupsWithGuest = 3,
            SharedView = 4,
            Approvers = 5,
            Subscribers = 6,
            RequestParticipants = 7,
        }

        public GroupsSelectionGrid Grid { get; set; }

        /// <summary>
        /// Empty text for the two user-and-group kinds; every other kind, including Approvers and
        /// SharedView, gets the role-membership prompt.
        /// </summary>
        public string GridLabel
        {
            get
            {
                switch (Selection)
                {
                    case SelectionType.Groups:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ChooseRoleForMembership;
                    case SelectionType.UsersAndGroups:
                    case SelectionType.UsersAndGroupsWithGuest:
                        return string.Empty;
                    default:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ChooseRoleForMembership;
                }
            }
        }

        /// <summary>
        /// Approvers, SharedView, Subscribers and RequestParticipants fall to the default and share
        /// the role-membership prompt with GridLabel.
        /// </summary>
        public string PopupLabel
        {
            get
            {
                switch (Selection)
                {
                    case SelectionType.Groups:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AddMembership;

                    case SelectionType.UsersAndGroups:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.GroupPerson;

                    case SelectionType.UsersAndGroupsWithGuest:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ChooseUserOrRole;

                    default:
                        return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ChooseRoleForMembership;
                }
            }
        }

        public SelectionType Selection { get; set; }

        /// <summary>
        /// checkRightsForGroups is read only for SelectionType.Groups and is ignored for every
        /// other kind.
        /// </summary>
        public GroupUserSelectorModel(SelectionType selection, bool checkRightsForGroups = false)
        {
            this.Selection = selection;

            switch (selection)
            {
                case SelectionType.Groups:
                    Grid = new GroupsSelectionGrid(checkRightsForGroups);
                    break;
                case SelectionType.UsersAndGroups:
                    // The kinds differ only in the flags passed: UsersAndGroups is (false, false),
                    // WithGuest sets the first flag and Approvers sets both.
                    Grid = new GroupsUsersSelectionGrid(false, false);
                    break;
                case SelectionType.UsersAndGroupsWithGuest:
                    Grid = new GroupsUsersSelectionGrid(true, false);
                    break;
                case SelectionType.Approvers:
                    Grid = new GroupsUsersSelectionGrid(true, true);
                    break;
                // SharedView, and the unlisted Subscribers and RequestParticipants, build no grid,
                // so Grid stays null for them.
                case SelectionType.SharedView:
                    break;
            }

        }
    }
}
