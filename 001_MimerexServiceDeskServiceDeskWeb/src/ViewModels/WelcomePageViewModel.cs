/*
 * Decides whether the current person sees the welcome page and which help guide it links to. The
 * page shows only on a person's first request within the cache day, only if the database version
 * prefix differs from the last one the person saw, and only for qualifying roles.
 */
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class WelcomePageViewModel
    {
        public WelcomePageViewModel()
        {
            // The per-person map is cached for a day: a person's first lookup finds false (not checked
            // yet), which enables the page, and is then marked checked.
            var lastCheckedVersionsCache = CacheUtil.GetOrCreateCachedItem("CheckDbVersion", () => new LazyLoadMap<int, bool>(LastCheckedDbVersion), minutes: 1440);
            // The value must be read before SetValue marks the person as checked; in the reverse
            // order the page would never show.
            ShowWelcomePage = !lastCheckedVersionsCache.GetOrCreateValue(PersonPrincipal.CurrentPersonId);
            lastCheckedVersionsCache.SetValue(PersonPrincipal.CurrentPersonId, true);

            if (ShowWelcomePage)
            {
                NewFeaturesInfoLastVersion = CurrentUserSettings.NewFeaturesInfoLastVersion.Value;
                // The raw first three characters of the database version, cached for 12 hours; for
                // example "12.3.4" gives "12.". Substring throws if the version is shorter than
                // three characters.
                string dbVersion = CacheUtil.GetOrCreateCachedItem("DbVersion", () => dbRepository.Get().Version.Substring(0, 3), minutes: 720);
                // Tree-only users and person ids of 0 or below are excluded. A person with no
                // recorded version always qualifies, while one with a recorded version must be
                // more than a requester or hold an AM, admin or settings manager role.
                ShowWelcomePage = dbVersion != NewFeaturesInfoLastVersion
                && !PersonPrincipal.Current.IsOnlyTreeUser
                && PersonPrincipal.CurrentPersonId  > 0
                && (string.IsNullOrEmpty(NewFeaturesInfoLastVersion) || (!string.IsNullOrEmpty(NewFeaturesInfoLastVersion)
                && (!PersonPrincipal.CurrentPerson.IsOnlyRequester() || PersonPrincipal.CurrentPerson.HaveAnyAMRole() || PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())));

                // An empty recorded version links to getting-started; any other links to the new
                // release notes.
                var urlPath = string.IsNullOrEmpty(NewFeaturesInfoLastVersion) ? "getting-started" : "release-notes/new";
                GuideUrl = Help.GetUrl(urlPath);
            }
            else
            {
                ShowWelcomePage = false;
            }
        }

        public bool ShowWelcomePage { get; set; }

        public string NewFeaturesInfoLastVersion { get; set; }

        public string GuideUrl { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so this repository exists when the
        /// DbVersion loader calls it.
        /// </summary>
        private IDbRepository dbRepository = new DbRepository();

        /// <summary>
        /// Loader for the per-person cache; it runs only for a person missing from the cache: not
        /// checked yet.
        /// </summary>
        private static bool LastCheckedDbVersion(int key)
        {
            return false;
        }
    }
}
