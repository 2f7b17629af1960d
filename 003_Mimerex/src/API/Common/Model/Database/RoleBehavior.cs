namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// The behaviours a role (tRole.RoleBehaviorId) can have. An ordinary group has behaviour 1; a
    /// system role has one of the other numbers, and its members hold that global role.
    /// </summary>
    public class RoleBehavior
    {
        /// <summary>
        /// Global roles, by the number stored in tRole.RoleBehaviorId.
        /// </summary>
        public enum BehaviorId
        {
            Administrator = 2,
            SettingsManager = 3,
            TeamManager = 4,
            Work = 5,
            ChangeSectionAdminRight = 6,
            ContactsReader = 7,
            TicketSolverManagement = 8,
            IticketSolverManagement = 9,
            InsiderPreview = 10,
            AccountantRole = 11,
            AMAdministrator = 12,
            AMOperator = 13,
            AMViewTool = 14,
            AM_AddItem = 15,
            AM_Asset = 16,
            AM_IO_Add = 17,
            AM_ItemOfItemGroup = 18,
            AM_Lic = 19,
            /// <summary>
            /// The system role every registered user is put in (RoleBehaviorId.RegisteredUsers).
            /// </summary>
            Default = 20,
            ApplicationProfilesManager = 21,
            AssetManagementAccessSelfAddition = 22,
            AssetRelationsManager = 23,
            AssetRelationsReader = 24,
            FullAssetManagementAccess = 25,
            SoftwareLicensesManager = 26,
            ContactManager = 27,
            INVENTORY_AUDIT_MANAGING = 28,
            INVENTORY_AUDIT_READ = 29,
            INVENTORY_SPECIFIC_PLACE_ASSIGNED = 30,
            SETTINGS_EDIT_ASSET = 31,
            SW_MODIFY_LICENSE = 32,
            /// <summary>
            /// Writes the custom applications.
            /// </summary>
            ApplicationWrite = 33,
            AssetManagementAdministrator = AMAdministrator,
        }

        /// <summary>
        /// Kinds of groups that the membership queries tell apart.
        /// </summary>
        public enum RoleBehaviorId
        {
            RegisteredUsers = 20,
        }
    }
}
