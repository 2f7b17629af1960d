using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// User presence looked up by the user's Azure object id.
    /// </summary>
    public interface IUserPresenceService
    {
        /// <summary>
        /// Gets user presence availability and data
        /// </summary>
        UserPresence GetUserPresence(string azureObjectId);

        /// <summary>
        /// Gets availability of user presence feature
        /// </summary>
        bool IsUserPresenceAvailable();
    }
}
