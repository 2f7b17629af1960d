using Mimerex.ActivationKey;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License
{
    /// <summary>
    /// Model for Users/License/Detail view
    /// </summary>
    public class LicenseDetailModel
    {
        /// <summary>
        /// Organization for which the license is valid
        /// </summary>
        public string Organization { get; private set; }

        /// <summary>
        /// Licensed modules
        /// </summary>
        public List<Mimerex.ActivationKey.Modules.LicenseModule> Modules { get; private set; }

        /// <summary>
        /// Indicates the platform has SaaS (true) or on-premise license (false)
        /// </summary>
        public bool isSaasKey { get; private set; }

        /// <summary>
        /// parameterless constructor
        /// </summary>
        public LicenseDetailModel()
        {
            // The licence is read from the shared helper key rather than the database, so this
            // view shows whatever key the helper currently holds.
            Mimerex.ActivationKey.ActivationKey key = Infrastructure.ActivationHelper.Key;

            this.Organization = key.Organization;
            // All three properties come from the same key instance, so organization, SaaS flag and
            // module list always describe one key.
            this.isSaasKey = key.isSaasKey();
            this.Modules = key.GetAllActivatedModules();
        }
    }
}
