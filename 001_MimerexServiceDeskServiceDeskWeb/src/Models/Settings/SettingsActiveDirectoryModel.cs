/*
 * Moves the directory settings (default domain, LDAP server and portrait import flag) between
 * DbProperty storage and an editable model: Get reads the three values and Save writes them back.
 * IsImportPortraitsMissingRights asks for the application's assigned role ids and reports whether
 * one fixed role id is missing from them.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using System;
    using System.Linq;

    public class SettingsActiveDirectoryModel
    {
        public string ActiveDirectoryServer { get; set; }

        public string DefaultDomain { get; set; }

        public bool ImportPortraits { get; set; }

        public static SettingsActiveDirectoryModel Get()
        {
            return new SettingsActiveDirectoryModel()
            {
                DefaultDomain = DbProperty.Authentication_DefaultDomain,
                ActiveDirectoryServer = DbProperty.Authentication_LdapServer,
                ImportPortraits = DbProperty.AzureImportProfilePhotos
            };
        }

        public bool IsImportPortraitsMissingRights()
        {
            // The async role lookup runs on a thread-pool task and this call blocks until it
            // finishes; GetAwaiter().GetResult() rethrows the lookup's own exception rather than
            // an AggregateException.
            var results = System.Threading.Tasks.Task.Run(async () => await Mimerex.API.Internal.ApplicationToken.GetAssignedApplicationRoleIdsAsync(Mimerex.API.Context.IWebServiceAuthenticationProvider.ApplicationType.ServiceDesk, System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
            return !results.Contains("df021288-bdef-4463-88db-98f22de89214");
        }

        public static bool Save(SettingsActiveDirectoryModel model)
        {
            DbProperty.Authentication_DefaultDomain = model.DefaultDomain;
            DbProperty.Authentication_LdapServer = model.ActiveDirectoryServer;
            DbProperty.AzureImportProfilePhotos = model.ImportPortraits;
            // Save returns true in every case, because nothing here checks the writes.
            return true;
        }
    }
}
