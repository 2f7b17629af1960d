/*
 * Page model for one profile's products. It builds the products grid for that profile, and
 * ProfileName is fetched through tSwProfile.SuggestName on each read.
 */
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class SWProfileProductsModel
    {
        public SWProfileProductsGrid Grid { get; set; }

        public int ProfileId { get; set; }
        
        public string ProfileName { get => Database.tSwProfile.SuggestName(ProfileId).Name; }

        public SWProfileProductsModel(int profileId) 
        {
            ProfileId = profileId;

            Grid = new SWProfileProductsGrid(profileId);
        }
    }
}
