/*
 * Sets up the outer detail page for software licences. It records the id and requested tab, the
 * detail type, and the empty-detail icon and text. When a licence with the given id exists, its
 * name becomes the page name.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseDetailModel : DetailBaseModel
    {
        /// <summary>The tab a licence opens on.</summary>
        public const string GeneralTab = SoftwareLicenseGeneralTabModel.TabName;
        /// <summary>
        /// These constants mirror the TabName of each tab model, so the strings stay identical to
        /// what LoadTabDetail matches on.
        /// </summary>
        public const string AssignmentTab = SoftwareLicenseAssignmentTabModel.TabName;
        public const string ProductsTab = SoftwareLicenseProductsTabModel.TabName;
        public const string AttachmentsTab = SoftwareLicenseAttachmentsTabModel.TabName;
        public const string RelatedLicensesTab = SoftwareLicenseRelatedLicensesTabModel.TabName;
        public const string LogTab = SoftwareLicenseLogTabModel.TabName;

        public SoftwareLicenseDetailModel(int? id, string tab) : base()
        {
            // A null id becomes an empty string here.
            Id = id.ToString();
            EmptyDetailIconName = "TextDocument";
            ISoftwareLicenseService softwareLicenseService = new SoftwareLicenseService();
            EmptyDetailText = Localization.ChooseObjectYouWantToWorkWith;
            Type = DetailType.SoftwareLicense;
            Tab = tab;

            // With no id, or with an id matching no licence, Name keeps the value set by the base
            // constructor.
            if (id != null)
            {
                API.Common.Model.Database.tblLicHist license = API.AM.License.GetById(id.Value);
                if (license != null)
                {
                    // The name is the licence name followed by the localized "Software license"
                    // label.
                    Name = license?.txtLicName + " - " + Localization.SoftwareLicense;
                }
            }
        }
    }
}
