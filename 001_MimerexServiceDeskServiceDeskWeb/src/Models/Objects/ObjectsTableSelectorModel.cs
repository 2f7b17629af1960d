/*
 * Backs a popup for picking users or computers. The constructor stores the purpose and builds the
 * selection grid from it and the license id to exclude, and PopupLabel takes its localized title
 * from that same purpose.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public class ObjectsTableSelectorModel
    {
        public ObjectsSelectionGrid Grid { get; set; }

        public string PopupLabel
        {
            get
            {
                switch (Purpose)
                {
                    case ObjectsSelectionTablePurpose.Users:
                        return Localization.Users;
                    case ObjectsSelectionTablePurpose.Computers:
                        return Localization.Computers;
                    default:
                        // Any other purpose gives an empty label, not null.
                        return string.Empty;
                }
            }
        }

        public ObjectsSelectionTablePurpose Purpose { get; set; }


        public ObjectsTableSelectorModel(ObjectsSelectionTablePurpose purpose, int? excludeLicenseId)
        {
            Purpose = purpose;
            Grid = new ObjectsSelectionGrid(purpose, excludeLicenseId);
        }
    }
}
