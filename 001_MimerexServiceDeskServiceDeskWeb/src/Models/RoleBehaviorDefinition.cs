namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Behaviours of system groups (tRole.RoleBehaviorId) beyond the global roles of
    /// Mimerex.API.Common.Model.Database.RoleBehavior.BehaviorId.
    /// </summary>
    public static class RoleBehaviorDefinition
    {
        public enum Behavior
        {
            /// <summary>The group whose members get access to assets through robotic process automation.</summary>
            bhRPAAssetsAccess = 33
        }
    }
}
