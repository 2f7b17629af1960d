using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Custom theme of the current user; no member takes a person id, so the user comes from the
    /// calling context.
    /// </summary>
    public interface ICustomThemeService
    {
        /// <summary>
        /// Deletes my custom theme
        /// </summary>
        void Delete();

        /// <summary>
        /// Updates or create custom theme
        /// </summary>
        void UpdateOrCreate(CustomThemeEditItem model);

        /// <summary>
        /// Gets my custom theme
        /// </summary>
        CustomThemeEditItem Get();
    }
}
