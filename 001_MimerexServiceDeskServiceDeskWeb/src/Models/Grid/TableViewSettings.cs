/*
 * Stores and reads the per-person compact (tiles) display setting of a grid, kept under separate
 * keys for mobile or OA sessions and for desktop ones.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public static class TableViewSettings
    {
        public static void UpdateSettings(CallbackModel model, TicketsGrid grid)
        {
            grid.DisplayOptions.ShowTiles = model.showTiles;

            // For example, grid FullName "Tickets" on a mobile session gives the key
            // "Tickets_mobile_show_in_compact_mode".
            string keySuffix = (SessionParameters.IsMobileDevice || SessionParameters.UsedByOA) ? "_mobile_show_in_compact_mode" : "_desktop_show_in_compact_mode";

            var key = grid.FullName + keySuffix;

            var value = ProfileValue.GetTableDisplayMode(PersonPrincipal.CurrentPersonId, key);

            // The grid shows the requested mode in any case, but the profile is written only when
            // the value changed and the grid allows compact mode.
            if (value != model.showTiles && grid.AllowCompactMode)
            {
                ProfileValue.SetTableDisplayMode(PersonPrincipal.CurrentPersonId, key, model.showTiles);
            }
        }

        /// <summary>
        /// Builds the same key as UpdateSettings, so it reads back what UpdateSettings stored for
        /// the current person.
        /// </summary>
        public static bool? GetDisplaySettings(string name)
        {
            string keySuffix = (SessionParameters.IsMobileDevice || SessionParameters.UsedByOA) ? "_mobile_show_in_compact_mode" : "_desktop_show_in_compact_mode";

            var key = name + keySuffix;

            return ProfileValue.GetTableDisplayMode(PersonPrincipal.CurrentPersonId, key);
        }
    }
}
