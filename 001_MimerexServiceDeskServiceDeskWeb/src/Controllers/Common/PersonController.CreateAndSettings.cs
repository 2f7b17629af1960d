/*
 * Holds the account-creation and personal-settings actions of the person controller, plus a query
 * for choosing a delegate. Create is open only to team managers: it builds an Edit form for a new
 * person with every selectable role unticked, a random password and the caller as manager. The
 * settings pages each load a model, and their POST actions call the model's Execute before
 * redirecting back to Settings. The static delegate method returns up to 50 people with a login in
 * the caller's account, plus the caller's current delegate.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        /// <summary>
        /// Override authorization replaces inherited filters, so this action relies on
        /// AccessAuthorize and the team-manager check below; any other caller gets a 403.
        /// </summary>
        [OverrideAuthorization, AccessAuthorize(HideInSaaS = true)]
        public ActionResult Create()
        {
            if (PersonPrincipal.Current.IsTeamManager)
            {
                List<EditPersonCheckBoxList> selectedRoles = new List<EditPersonCheckBoxList>();

                // Role options depend on the caller, and each starts unchecked so a new person
                // gets no role unless one is ticked.
                foreach (KeyValuePair<int, string> item in EditPersonModel.GetCheckBoxRoles(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    var e = new EditPersonCheckBoxList(item.Key, item.Value, false);
                    selectedRoles.Add(e);
                }

                // The model for id 0 is reused as a blank form, and CreatingPerson tells the
                // shared Edit view it is making a new record.
                var model = EditPersonModel.GetPerson(0);
                model.RolesCheckBoxes = selectedRoles;
                model.Password = GeneratePassword();
                model.liPersonManagerPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                ViewBag.Heading = Resources.Localization.NewUser;
                ViewBag.buttonLabel = Resources.Localization.Create;

                model.CreatingPerson = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PersonCreate);

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user");
                return View("Edit", model);
            }
            else
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Resources.Localization.AccessDeniedToCreatePerson));
        }

        /// <summary>
        /// Builds a 10-character password from lowercase a–z and digits 0–9, using a cryptographic
        /// generator.
        /// </summary>
        protected string GeneratePassword()
        {
            StringBuilder builder = new System.Text.StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < 10; i++)
                {
                    // Bytes 252–255 are thrown away because 252 is 7 × 36. Each of the 36
                    // characters then maps to exactly seven byte values, so the modulo below has
                    // no bias.
                    do
                    {
                        random.GetBytes(buffer);
                    }
                    while (buffer[0] >= 252);

                    // Values 0–25 become letters and 26–35 become digits. For example, byte 5
                    // gives 'f', and byte 100 gives 100 % 36 = 28, which becomes '0' + 2 = '2'.
                    int next = buffer[0] % 36;
                    char @char;
                    if (next < 26)
                        @char = (char)('a' + next);
                    else
                        @char = (char)('0' + (next - 26));

                    builder.Append(@char);
                }
            }

            return builder.ToString();
        }

        public ActionResult Settings()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings");
            return View(new PersonSettingsSitesModel());
        }

        public ActionResult OutOfOffice()
        {
            AbsenceModel model = new AbsenceModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/out-of-office");
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult OutOfOffice(AbsenceModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/out-of-office");
            // Dates are checked only when out-of-office is switched on; switching it off goes
            // straight to Execute.
            if (model.IsOutOfOffice)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

                // Checks run in order and stop at the first error, so the user sees one message at
                // a time. Navigation is set first so the redisplayed form keeps its Save command.
                if (!model.OutOfOfficeSince.Validate())
                {
                    ModelState.AddModelError("OutOfOfficeSince", Resources.Localization.InvalidFormat);
                    return View(model);
                }
                   
                if (!model.OutOfOfficeUntil.Validate())
                {
                    ModelState.AddModelError("OutOfOfficeUntil", Resources.Localization.InvalidFormat);
                    return View(model);
                }

                // An end date needs a start date, but a start date alone is accepted as an
                // open-ended absence.
                if (!model.OutOfOfficeSince.HasValue && model.OutOfOfficeUntil.HasValue)
                {
                    ModelState.AddModelError("OutOfOfficeSince", Resources.Localization.EnterOutOfOfficeStart);
                    return View(model);
                }     

                // Only a start after the end is rejected, so equal dates pass. For example, since
                // the 10th and until the 5th fails here.
                if (model.OutOfOfficeSince.HasValue && model.OutOfOfficeUntil.HasValue && model.OutOfOfficeSince.Value > model.OutOfOfficeUntil.Value)
                {
                    ModelState.AddModelError("OutOfOfficeSince", Resources.Localization.OutOfOfficeIntervalError);
                    return View(model);
                }
            }

            // Saving runs only after validation passes, and the redirect stops a browser refresh
            // from re-posting the form.
            model.Execute();

            return RedirectToAction("Settings", "Person");
        }

        public ActionResult Localization()
        {
            var model = new PersonLocalizationModel();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/language");
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Localization(PersonLocalizationModel model)
        {
            model.Execute();

            return RedirectToAction("Settings", "Person");
        }

        public ActionResult Display()
        {
            PersonDisplayModel model = new PersonDisplayModel();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/view");
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Display(PersonDisplayModel model)
        {
            model.Execute();

            return RedirectToAction("Settings", "Person");
        }

        /// <summary>
        /// Supplies combo-box items for picking a delegate. A null query means no name filter;
        /// otherwise the name must contain the text, ignoring case and accents.
        /// </summary>
        public static async Task<IEnumerable<object>> GetDelegateComboBoxItemsAsync(string query, int personId, int accountId, CancellationToken cancellationToken)
        {
            // The first branch keeps people who are not removed, not hidden and not disabled, who
            // have a login or SAM account name, who are not the caller, and whose account matches
            // (a null account counts as 0). The second branch adds the caller's existing delegate
            // without those filters, so it stays listed. UNION removes duplicates, and TOP 50
            // applies after sorting by name.
            string sql = @"SELECT TOP 50 * FROM
                    (
                        SELECT tPerson.iPersonId, tPerson.sPerson, tPerson.sPersonEmail, a.sAccount, tPerson.PersonPortraitHash
                        FROM tPerson 
                            LEFT JOIN tAccount a on tPerson.liAccountId = a.iAccountId
                        WHERE
                            dPersonRemoved IS NULL
                            AND bHidden = 0 AND bPersonAccountDisabled = 0
                            AND (sPersonLogin IS NOT NULL OR SamAccountName IS NOT NULL)
                            AND iPersonId != @iLoginPersonId
                            AND ISNULL(liAccountId, 0) = @iAccountId
                            AND (@query is null OR sPerson LIKE '%'+@query+'%' COLLATE Latin1_General_CI_AI)
                        UNION
                        SELECT Delegate.iPersonId, Delegate.sPerson, Delegate.sPersonEmail, a.sAccount, Delegate.PersonPortraitHash
                        FROM tPerson Delegate
                            INNER JOIN tPerson This ON This.liPersonDelegatePersonId = Delegate.iPersonId
                            LEFT JOIN tAccount a on Delegate.liAccountId = a.iAccountId
                        WHERE This.iPersonId = @iLoginPersonId AND (@query is null OR Delegate.sPerson LIKE '%'+@query+'%' COLLATE Latin1_General_CI_AI)
                    ) delegates
                    ORDER BY sPerson";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Buffered makes Dapper read every row into memory before returning, so the result
                // can still be enumerated after the scope below is disposed.
                var commandDefinition = new CommandDefinition(
                    sql, new { iLoginPersonId = personId, iAccountId = accountId, query = query },
                    scope.Transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken);

                return await scope.Connection.QueryAsync(commandDefinition);
            }
        }
    }
}
