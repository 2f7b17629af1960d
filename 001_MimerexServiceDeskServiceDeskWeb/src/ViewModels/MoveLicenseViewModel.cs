/*
 * Carries a request to move licenses away from one object. The constructor records only the source
 * object, the comma-separated license ids and the per-machine flag, while the target object, cost
 * center and move flags are left for form binding.
 */
using System.Web;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class MoveLicenseViewModel
    {
        public int ObjectId { get; set; }

        public int? TargetObjectId { get; set; }

        public string CostCenter { get; set; }

        public string LicenseIds { get; set; }

        public bool PerMachine { get; set; }

        public bool MoveToObject { get; set; }

        public bool MoveToCostCenter { get; set; }

        public bool IsPopup { get; set; }

        public MoveLicenseViewModel()
        {

        }

        public MoveLicenseViewModel(int objectId, string licenseIds, bool perMachine)
         {
            ObjectId = objectId;
            LicenseIds = licenseIds;
            PerMachine = perMachine;
        }
    }
}
