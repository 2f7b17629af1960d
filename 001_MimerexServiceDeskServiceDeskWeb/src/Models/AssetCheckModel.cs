/*
 * Gathers the data for the asset-check page: the grid to show, the stored string 76 for the
 * current person's locale, and the result of IsEverythingChecked for the current user's node. The
 * parameterless constructor always uses the plain AssetCheckGrid.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Web.Mvc;
using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckModel
    {
        public AssetCheckGrid Grid { get; set; }

        public string Text { get; set; }

        public int NotChecked { get; set; }

        public AssetCheckModel()
        {
            Grid = new AssetCheckGrid();
            Text = tString.GetStringLoc(76, PersonPrincipal.CurrentPerson.iPersonLocaleId);
            NotChecked = tblInventoryAsset.IsEverythingChecked(
                PersonPrincipal.Current.UserNodeId);
        }

        public AssetCheckModel(bool isUserResponsible)
        {
            if (isUserResponsible)
            {
                // A responsible user gets the responsible variant, held through the
                // AssetCheckGrid-typed property; every other user gets the plain grid.
                Grid = new AssetCheckResponsibleGrid();
            }
            else
            {
                Grid = new AssetCheckGrid();
            }
            Text = tString.GetStringLoc(76, PersonPrincipal.CurrentPerson.iPersonLocaleId);
            NotChecked = tblInventoryAsset.IsEverythingChecked(
                PersonPrincipal.Current.UserNodeId);
        }
    }
}
