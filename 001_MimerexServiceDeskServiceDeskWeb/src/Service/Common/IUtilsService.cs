namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Call before database work whose triggers or auditing read the SQL context info; passing null
    /// leaves the person choice to the implementation.
    /// </summary>
    public interface IUtilsService
    {
        /// <summary>
        /// Explicitly sets context info in SQL context
        /// </summary>
        /// <param name="personId">id of the current user</param>
        void SetContextInfo(int? personId = null);
    }
}
