/*
 * Loads one licence and picks the tab model for its detail pane. LoadDetail fetches the licence
 * and lets the header model settle the active tab. It then calls LoadTabDetail, which maps that
 * tab name to one of the six tab models, each built from the same licence instance.
 */
using System.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseDetailContentModel : DetailBaseContentModel
    {
        public SoftwareLicenseModel SoftwareLicense { get; set; }

        public void LoadDetail(int id, string tab)
        {
            Id = id;
            // The second argument is true only when the requested tab is the assignment tab.
            SoftwareLicense = new SoftwareLicenseModel().GetById(id, tab == SoftwareLicenseAssignmentTabModel.TabName);

            SoftwareLicenseHeaderDetailModel model = new SoftwareLicenseHeaderDetailModel();
            model.LoadHeader(SoftwareLicense, tab);
            // The active tab is read from the header model after LoadHeader has been given the
            // requested tab, so it may differ from the tab argument.
            ActiveTab = model.ActiveTab;

            // This must run after ActiveTab is set, because LoadTabDetail switches on it.
            TabDetail = LoadTabDetail();
        }


        public override DetailBaseTabDetailModel LoadTabDetail()
        {
            // Each case compares against the TabName constant of the tab model it builds.
            switch (ActiveTab)
            {
                case SoftwareLicenseGeneralTabModel.TabName:
                    return new SoftwareLicenseGeneralTabModel(SoftwareLicense);
                case SoftwareLicenseAssignmentTabModel.TabName:
                    return new SoftwareLicenseAssignmentTabModel(SoftwareLicense);
                case SoftwareLicenseAttachmentsTabModel.TabName:
                    return new SoftwareLicenseAttachmentsTabModel(SoftwareLicense);
                case SoftwareLicenseProductsTabModel.TabName:
                    return new SoftwareLicenseProductsTabModel(SoftwareLicense);
                case SoftwareLicenseRelatedLicensesTabModel.TabName:
                    return new SoftwareLicenseRelatedLicensesTabModel(SoftwareLicense);
                case SoftwareLicenseLogTabModel.TabName:
                    return new SoftwareLicenseLogTabModel(SoftwareLicense);
                default:
                    // Any unrecognised tab name ends the request with 400 Bad Request rather than
                    // falling back to a default tab.
                    throw new CustomHttpException(HttpStatusCode.BadRequest);
            }
        }
    }
}
