/*
 * Abstract base for one settings check: Run performs the check and returns an item whose Type
 * gives the outcome, with Name, Consequence and Retrieval holding its describing text.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    public abstract class CheckSettingsItem
    {
        #region Constructors

        protected CheckSettingsItem()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// CheckSettings adds whatever this returns straight to its list, so it must not return
        /// null.
        /// </summary>
        public abstract CheckSettingsItem Run();

        #endregion

        #region Properties

        public CheckSettingsType Type { get; set; }
        public string Name { get; set; }
        public string Consequence { get; set; }
        public string Retrieval { get; set; }

        #endregion
    }
}
