/*
 * Extends SectionEditModel for editing several sections at once. Each field carries a matching
 * "Enabled" flag, and SelectedIds holds the target sections. Every flag starts false, so a field
 * is only applied when its flag is set.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionsEditModel : SectionEditModel
    {
        /// <summary>
        /// Each flag pairs with the field of the same name without the suffix. For example,
        /// KeywordsEnabled goes with Keywords.
        /// </summary>
        public bool sHdSectionShortEnabled { get; set; }
        public bool sHdSectionEmailEnabled { get; set; }
        public bool sHdSectionPhoneEnabled { get; set; }
        public bool mHdSectionDescEnabled { get; set; }
        public bool TicketTypeIdEnabled { get; set; }
        public bool sHdSectionMessageTagPrefixEnabled { get; set; }
        public bool sHdSectionMessageTagSuffixEnabled { get; set; }
        public bool bHdSectionFolderEnabled { get; set; }
        public bool ForceUseSolverLicenseEnabled { get; set; }
        public bool ShowInServiceCatalogEnabled { get; set; }
        public bool ChangeIconEnabled { get; set; }
        public bool TileTypeEnabled { get; set; }
        public bool TileColorHexEnabled { get; set; }
        public bool KeywordsEnabled { get; set; }
        public bool sHdSectionNewHdTicketUrlEnabled { get; set; }
        public bool sHdSectionUserShowFieldsEnabled { get; set; }
        public bool nHdSectionUserReopenDaysEnabled { get; set; }
        public bool bHdSectionHdTicketUserReadEnabled { get; set; }
        public bool UseFeedbackEnabled { get; set; }
        public bool UserManagerCanReadTicketsEnabled { get; set; }
        public bool sHdSectionHdTicketCustomWorkflowUrlEnabled { get; set; }
        public bool sendNotificationsEnabled { get; set; }
        public bool MyAssetsClassesEnabled { get; set; }
        public bool DefaultLanguageEnabled { get; set; }
        public bool DefaultTimeZoneEnabled { get; set; }
        public bool nHdSectionOrderEnabled { get; set; }

        /// <summary>
        /// Holds the ids of the sections to edit, kept as one string.
        /// </summary>
        public string SelectedIds { get; set; }

        /// <summary>
        /// The flags not assigned here (such as MyAssetsClassesEnabled, DefaultLanguageEnabled,
        /// DefaultTimeZoneEnabled and nHdSectionOrderEnabled) are still false, because that is the
        /// bool default.
        /// </summary>
        public SectionsEditModel()
        {
            sHdSectionShortEnabled = false;
            sHdSectionEmailEnabled = false;
            sHdSectionPhoneEnabled = false;
            mHdSectionDescEnabled = false;
            TicketTypeIdEnabled = false;
            sHdSectionMessageTagPrefixEnabled = false;
            sHdSectionMessageTagSuffixEnabled = false;
            bHdSectionFolderEnabled = false;
            ForceUseSolverLicenseEnabled = false;
            ShowInServiceCatalogEnabled = false;
            ChangeIconEnabled = false;
            TileTypeEnabled = false;
            TileColorHexEnabled = false;
            KeywordsEnabled = false;
            sHdSectionNewHdTicketUrlEnabled = false;
            sHdSectionUserShowFieldsEnabled = false;
            nHdSectionUserReopenDaysEnabled = false;
            bHdSectionHdTicketUserReadEnabled = false;
            sHdSectionHdTicketCustomWorkflowUrlEnabled = false;
            sendNotificationsEnabled = false;
            UseFeedbackEnabled = false;
        }
    }
}
