namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Names of the controller actions that the commands open.
    /// </summary>
    public static class CommandAction
    {
        public const string Create = "Create";
        public const string Edit = "Edit";
        public const string Index = "Index";
        public const string Members = "Members";
        public const string Membership = "Membership";
        public const string NodeSecurity = "NodeSecurity";
        public const string RoleRights = "RoleRights";
        public const string RoleSlas = "RoleSlas";
        public const string TicketColumns = "TicketColumns";
        public const string UserRights = "UserRights";
        public const string UserSlas = "UserSlas";
        public const string Workflow = "Workflow";
    }
}
