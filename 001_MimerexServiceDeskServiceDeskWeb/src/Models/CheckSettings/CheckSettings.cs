/*
 * Runs a fixed sequence of settings checks and keeps every result in a private list, so
 * ReturnInvalidChecks can report those whose Type is not Ok. TestAll must run first: before it the
 * list is empty, and each further call appends another full set of results rather than replacing
 * them. If the users or the solvers licence check reports Error,
 * Section.RecountSolversAndRequesters is called before the section coverage and expiration checks
 * run.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    public class CheckSettings
    {
        #region Constructors

        public CheckSettings()
        {
            Checks = new List<CheckSettingsItem>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Anything other than Ok counts as invalid, so Error results and any other non-Ok type are
        /// returned alike; the result is a new list, so changing it leaves Checks untouched.
        /// </summary>
        public List<CheckSettingsItem> ReturnInvalidChecks()
        {
            return Checks.Where(ch => ch.Type != CheckSettingsType.Ok)
                .ToList();
        }

        #endregion

        #region Properties

        private List<CheckSettingsItem> Checks { get; set; }

        #endregion

        #region Test

        public void TestAll()
        {
            var checkAMLicense = new CheckAMLicenceSettings();
            Checks.Add(checkAMLicense.Run());

            var checkSDUsersLicence = new CheckSDUsersLicenceSettings();
            var result = checkSDUsersLicence.Run();
            Checks.Add(result);

            var checkSDSolversLicence = new CheckSDSolversLicenceSettings();
            var resultSolver = checkSDSolversLicence.Run();
            Checks.Add(resultSolver);

            // Both licence results are added before the recount, so the stored items show the
            // state from before it.
            if (((result.Type) == CheckSettingsType.Error) || ((resultSolver.Type) == CheckSettingsType.Error))
            {
                Section.RecountSolversAndRequesters();
            }

            var checkSectioncoverage = new CheckSectionCoverageSettings();
            Checks.Add(checkSectioncoverage.Run());

            var chackLicenceExpierationDate = new CheckLicenceExpirationSettings();
            Checks.Add(chackLicenceExpierationDate.Run());
        }

        #endregion
    }
}
