/*
 * Builds the header and tab strip for a software license detail page. Loading by id fetches the
 * license with its available count and passes it to the model overload. That overload sets Id, the
 * header, the tabs and then the active tab, in that order. Id must be set before LoadTabs because
 * every tab URL and tab count uses it, and the tabs must exist before SetActiveTab checks the
 * requested name against them. Tab counts come from the license service, and URLs are built from
 * the current HTTP request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using ISoftwareLicenseService = Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.ISoftwareLicenseService;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseHeaderDetailModel : DetailBaseHeaderModel
    {
        private ISoftwareLicenseService licenseService;

        public SoftwareLicenseHeaderDetailModel()
        {
            licenseService = new Service.AM.Implementation.SoftwareLicenseService();
        }

        public SoftwareLicenseModel SoftwareLicense { get; set; }

        public void LoadHeader(int id, string tab)
        {
            // Passing true makes GetById also compute CountAvailable, so the header receives the
            // available count.
            LoadHeader(new SoftwareLicenseModel().GetById(id, true), tab);
        }

        public void LoadHeader (SoftwareLicenseModel model, string tab)
        {
            Id = model.Id;
            SoftwareLicense = model;
            Header = new SoftwareLicenseDetailHeaderModel(SoftwareLicense);
            Tabs = LoadTabs();
            SetActiveTab(tab);
        }

        private void SetActiveTab(string tab)
        {
            // Falls back to "general" when tab is null or empty or names no tab. For example, a
            // tab of "foo" makes "general" active, while "products" is kept as given.
            ActiveTab = (!string.IsNullOrEmpty(tab) && Tabs.Any(t => t.Name == tab)) 
                ? tab 
                : "general";

            // Sets each tab's Active flag to whether its name equals ActiveTab, so the one chosen
            // tab is active and every other tab is cleared. The lambda's true result plays no part
            // here.
            Tabs.Map(t =>
            {
                t.Active = (t.Name == ActiveTab);
                return true;
            });
        }

        /// <summary>
        /// The general and log tabs carry no count. The other four each make a separate service
        /// call, so building the tab list costs four count queries for this license.
        /// </summary>
        public override List<DetailBaseTabModel> LoadTabs()
        {
            var general = new DetailBaseTabModel(
                name: "general",
                label: Localization.General,
                url: GetURl(Id, "general"));

            var assignment = new DetailBaseTabModel(
                name: "assignment",
                label: Localization.Assignment,
                url: GetURl(Id, "assignment"))
            {
                TabCount = licenseService.GetAssignmentRowsCount(Id)
            };

            var products = new DetailBaseTabModel(
                name: "products",
                label: Localization.Products,
                url: GetURl(Id, "products"))
            {
                TabCount = licenseService.GetProductsCount(Id)
            };

            var attachments = new DetailBaseTabModel(
                name: "attachments",
                label: Localization.Attachments,
                url: GetURl(Id, "attachments"))
            {
                TabCount = licenseService.GetDocumentsCount(Id)
            };

            var relatedLicenses = new DetailBaseTabModel(
                name: "relatedLicenses",
                label: Localization.RelatedLicenses,
                url: GetURl(Id, "relatedLicenses"))
            {
                TabCount = licenseService.GetRelatedLicensesCount(Id)
            };

            var log = new DetailBaseTabModel(
                name: "log",
                label: Localization.Diary,
                url: GetURl(Id, "log"));

            return new List<DetailBaseTabModel>()
                {general, assignment, products, attachments, relatedLicenses, log};
        }

        /// <summary>
        /// Reads HttpContext.Current, so it works only while a web request is being handled. It
        /// returns the SoftwareLicense controller's Index URL with id and tab as route values.
        /// </summary>
        public string GetURl(int id, string tab)
        {
            var urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            return urlHelper.Action("Index", "SoftwareLicense", new { id, tab });
        }
    }
}
