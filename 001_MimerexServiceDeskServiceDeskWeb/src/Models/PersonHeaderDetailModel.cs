/*
 * Builds the header of a person's detail page: the header info block, the tabs the current viewer
 * may open, and which tab is active. LoadHeader sets Id and PersonDetail first because LoadTabs
 * reads them, and SetActiveTab needs the finished Tabs list. Which tabs appear depends on whether
 * the viewer is a tree-only user, on the person's account, subordinates and guest flag, and on the
 * viewer's roles.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonHeaderDetailModel : DetailBaseHeaderModel
    {
        public PersonDetailsModel PersonDetail { get; set; }

        public void LoadHeader(PersonDetailsModel personModel, string tab)
        {
            Id = personModel.PersonDetail.iPersonId;
            PersonDetail = personModel;
            Header = new PersonDetailHeaderModel(PersonDetail);
            Tabs = LoadTabs();
            SetActiveTab(tab);
        }

        private void SetActiveTab(string tab)
        {
            // A requested tab is kept only when it appears in Tabs. For example, "asset" requested
            // by a viewer who cannot see it becomes "general".
            ActiveTab = !string.IsNullOrEmpty(tab) && Tabs.Any(t => t.Name == tab) ? tab : PersonGeneralTabModel.TabName;
            // Map is used for its side effect of setting each tab's Active flag.
            Tabs.Map(t =>
            {
                t.Active = t.Name == ActiveTab;
                return true;
            });
        }

        public override List<DetailBaseTabModel> LoadTabs()
        {
            var generalTab = new DetailBaseTabModel(PersonGeneralTabModel.TabName, Localization.General, GetURl(Id, PersonGeneralTabModel.TabName));
            var organizationTab = new DetailBaseTabModel(PersonOrganizationTabModel.TabName, Localization.Organization, GetURl(Id, PersonOrganizationTabModel.TabName));
            var subordinatesTab = new DetailBaseTabModel(PersonSubordinatesTabModel.TabName, Localization.Subordinates, GetURl(Id, PersonSubordinatesTabModel.TabName));
            var assetTab = new DetailBaseTabModel(PersonAssetTabModel.TabName, Localization.Asset, GetURl(Id, PersonAssetTabModel.TabName));
            var documentsTab = new DetailBaseTabModel(PersonDocumentTabModel.TabName, Localization.Documents, GetURl(Id, PersonDocumentTabModel.TabName));

            var tabs = new List<DetailBaseTabModel> { generalTab, organizationTab, subordinatesTab, assetTab, documentsTab };

            // A tree-only user sees only the asset tab.
            if (PersonPrincipal.Current.IsOnlyTreeUser)
            {
                tabs = new List<DetailBaseTabModel> { assetTab };
            }
            else
            {
                tabs = new List<DetailBaseTabModel>();
                tabs.Add(generalTab);

                // The organization tab appears only when the person has an account.
                if (PersonDetail.PersonDetail.liAccountId != null)
                {
                    tabs.Add(organizationTab);
                }

                if (PersonDetail.PersonDetail.HaveSubordinate())
                {
                    tabs.Add(subordinatesTab);
                }

                if (!PersonDetail.PersonDetail.bPersonGuest)
                {
                    // The asset tab is shown for the viewer's own page, for a viewer with any AM
                    // role, or when the person is the viewer's subordinate.
                    if ((Id == PersonPrincipal.CurrentPersonId) ||
                        PersonPrincipal.CurrentPerson.HaveAnyAMRole() ||
                        ((Id != PersonPrincipal.CurrentPersonId) && PersonPrincipal.CurrentPerson.HaveSubordinate(Id)))
                    {
                        tabs.Add(assetTab);
                    }
                }

                // The documents tab appears only on the viewer's own page and only when the viewer
                // has a node (> 0), because its content comes from the principal's node.
                if ((Id == PersonPrincipal.CurrentPersonId) && (PersonPrincipal.Current.UserNodeId > 0))
                {
                    tabs.Add(documentsTab);
                }
            }

            return tabs;
        }

        /// <summary>
        /// Returns a relative Person/Detail URL with id and tab as route values.
        /// </summary>
        public string GetURl(int id, string tab)
        {
            var helper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            return helper.Action("Detail", "Person", new { id, tab });
        }
    }
}
