/*
 * Serves the signed-in user's account and preference requests. JSON lookups return a person's
 * shared-account and contact data. Password changes and out-of-office settings are checked step by
 * step, and the first failed check re-renders the form with a ModelState error. Profile backup
 * keeps a second copy of each ProfileValue row, marked by the Backup flag, next to the live rows
 * (Backup = 0). Small POST setters store layout sizes in CurrentUserSettings. GetApplication
 * streams an installer fetched from the asset web service.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        public JsonResult GetSharedAccount(int id)
        {
            // A missing person ends in 404. An existing person whose bPersonShared is false still
            // answers 200, but with a JSON null body instead of the model.
            var person = tPerson.Get(id);
            SharedPersonModel data;
            if (person != null)
            {
                data = new SharedPersonModel(person);
                if (data == null)
                    throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            return Json(person.bPersonShared ? data : null, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetPersonContacts(int id)
        {
            tPerson person;

            // An id of zero or below is not looked up: a fresh tPerson is used, so the caller gets
            // an empty contacts model rather than a 404.
            if (id > 0)
            {
                person = tPerson.Get(id);
            }
            else
            {
                person = new tPerson();
            }
            if (person == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);
            var data = new UserContactsModel
            {
                sPerson = person.sPerson,
                sPersonEmail = person.sPersonEmail,
                Email2 = person.Email2,
                sPersonPhone = person.sPersonPhone,
                Phone2 = person.Phone2,
                sPersonMobile = person.sPersonMobile,
                sPersonOffice = person.sPersonOffice,
                sPersonDepartment = person.sPersonDepartment,
                sPersonWorkPosition = person.sPersonWorkPosition,
                mPersonContact = person.mPersonContact,
                sPersonCompany = person.Account == null ? string.Empty : person.Account.sAccount,
                bPersonShared = person.bPersonShared,
                liAccountId = person.liAccountId
            };
            return Json(data, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ChangePassword()
        {
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ChangePasswordModel model = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ChangePasswordModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // The check runs on a newly constructed model, so the outcome depends only on what the
            // ChangePasswordModel constructor sets in IsFromAd. When it is true the page is
            // refused with 403 before any view is rendered.
            if (model.IsFromAd)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Resources.Localization.AccessDenied));
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/password");
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ChangePassword(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ChangePasswordModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/password");
            // A null current password is turned into an empty string so CheckPassword always
            // receives a string.
            if (model.CurrentPassword == null)
            {
                model.CurrentPassword = "";
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            using (var scope = ConnectionScope.Get())
            {
                // The current password is verified first. A wrong one stops the request before the
                // new passwords are even compared.
                if (!Mimerex.PortalLibs.WebPerson.CheckPassword(PersonPrincipal.CurrentPersonId, model.CurrentPassword, scope.LegacyConnection, scope.LegacyTransaction))
                {
                    ModelState.AddModelError("CurrentPassword", Resources.Localization.IncorrectPassword + ".");
                    return View(model);
                }
            }
            // The two new passwords are compared before their nulls are replaced, so one null and
            // one empty entry count as a mismatch.
            if (model.NewPassword != model.NewPasswordAgain)
            {
                ModelState.AddModelError("NewPasswordAgain", Resources.Localization.PasswordMismatch + ".");
                return View(model);
            }
            if (model.NewPassword == null)
            {
                model.NewPassword = "";
            }
            if (model.NewPasswordAgain == null)
            {
                model.NewPasswordAgain = "";
            }
            // ValidateNewPassword adds its own ModelState errors. Only a valid password reaches
            // ChangePassword, after which the user is sent to Settings.
            if (!PersonPrincipal.ValidateNewPassword(ModelState, PersonPrincipal.CurrentPersonId, model.NewPassword))
            {
                return View(model);
            }
            PersonPrincipal.ChangePassword(PersonPrincipal.CurrentPersonId, model.NewPassword);
            return RedirectToAction("Settings", "Person");
        }




        #region Backup and restore profile

        public ActionResult SettingsBackup()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/settings-backup");
            return View(new SettingsBackupSitesModel());
        }

        public ActionResult CreateBackup()
        {
            using (var scope = ConnectionScope.Get())
            {
                // alte gesicherte Daten löschen
                scope.Connection.Execute("DELETE ProfileValue WHERE PersonId = @personId AND [Backup] = 1"
                    , new { personId = PersonPrincipal.CurrentPersonId }
                    , transaction: scope.Transaction);
                // aktuelle Daten sichern
                scope.Connection.Execute(@"insert into ProfileValue
                        select PersonId, ValueName, StringValue, IntValue, 1 
                        from ProfileValue where PersonId = @personId and [Backup] = 0"
                    , new { personId = PersonPrincipal.CurrentPersonId }
                    , transaction: scope.Transaction);
            }
            return Json(Resources.Localization.BackupCreated, JsonRequestBehavior.AllowGet);
        }
        public ActionResult RestoreBackup()
        {
            using (var scope = ConnectionScope.Get())
            {
                // aktuelle Daten löschen
                scope.Connection.Execute("DELETE ProfileValue WHERE PersonId = @personId AND [Backup] = 0"
                    , new { personId = PersonPrincipal.CurrentPersonId }
                    , transaction: scope.Transaction);
                // gesicherte Daten wiederherstellen
                scope.Connection.Execute(@"insert into ProfileValue
                        select PersonId, ValueName, StringValue, IntValue, 0 
                        from ProfileValue where PersonId = @personId and [Backup] = 1"
                    , new { personId = PersonPrincipal.CurrentPersonId }
                    , transaction: scope.Transaction);
            }
            return Json(Resources.Localization.BackupRestored, JsonRequestBehavior.AllowGet);
        }

        public ActionResult RestoreDefault()
        {
            using (var scope = ConnectionScope.Get())
            {
                // aktuelle Daten löschen
                scope.Connection.Execute("DELETE ProfileValue WHERE PersonId = @personId AND [Backup] = 0"
                    , new { personId = PersonPrincipal.CurrentPersonId }
                    , transaction: scope.Transaction);
            }
            return Json(Resources.Localization.DefaultRestored, JsonRequestBehavior.AllowGet);
        }
        #endregion  
        #region Revisions
        [HttpPost]
        public ActionResult SaveContactDetails(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.UserContactsModel Contacts)
        {
            // The posted model is stored in session state as it arrives, with no validation,
            // replacing any earlier value under this key.
            Session["UserContactDetails"] = Contacts;
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }
        #endregion

        #region OutOfOffice
        public ActionResult SetOutOfOffice(int personId)
        {
            // Returns a partial view, so it is meant to be loaded into a dialog rather than shown
            // as a full page.
            var model = new OutOfOfficeModel(personId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/outofoffice");
            return PartialView("_SetOutOfOffice", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SetOutOfOffice(OutOfOfficeModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/outofoffice");
            try
            {
                // The checks run in a fixed order and the first failure wins. Malformed start,
                // malformed end, an end without a start, then a start after the end. A start with
                // no end passes, and so does leaving both empty.
                if (!model.OutOfOfficeSince_Delegate.Validate())
                {
                    ModelState.AddModelError("OutOfOfficeSince_Delegate", Resources.Localization.InvalidFormat);
                    return PartialView("_SetOutOfOffice", model);
                }
                if (!model.OutOfOfficeUntil_Delegate.Validate())
                {
                    ModelState.AddModelError("OutOfOfficeUntil_Delegate", Resources.Localization.InvalidFormat);
                    return PartialView("_SetOutOfOffice", model);
                }
                if (!model.OutOfOfficeSince_Delegate.HasValue && model.OutOfOfficeUntil_Delegate.HasValue)
                {
                    ModelState.AddModelError("OutOfOfficeSince_Delegate", Resources.Localization.EnterOutOfOfficeStart);
                    return PartialView("_SetOutOfOffice", model);
                }
                // Example: a start of the 10th and an end of the 5th fails here. Equal start and
                // end pass, because only a strictly later start is rejected.
                if (model.OutOfOfficeSince_Delegate.HasValue && model.OutOfOfficeUntil_Delegate.HasValue &&
                    model.OutOfOfficeSince_Delegate.Value > model.OutOfOfficeUntil_Delegate.Value)
                {
                    ModelState.AddModelError("OutOfOfficeSince_Delegate", Resources.Localization.OutOfOfficeIntervalError);
                    return PartialView("_SetOutOfOffice", model);
                }
                model.Execute();
                // On success the answer is JSON 1 instead of HTML. This lets the client tell
                // success apart from a re-rendered partial with errors.
                return Json(1);
            }
            catch (Exception e)
            {
                // Any exception, including one from Execute, is shown as a model-level error
                // (empty key) inside the same partial view.
                ModelState.AddModelError("", e.Message);
                return PartialView("_SetOutOfOffice", model);
            }
        }

        #endregion

        public ActionResult IsSectionSolverTeam(int sectionId)
        {
            // The three role flags are OR-ed together, so holding any one of solver, operator or
            // manager in the section makes the result true.
            bool isSolverTeam = tPerson.HaveSectionAnyRole(tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager, PersonPrincipal.CurrentPersonId, sectionId);
            return Json(new { isSolverTeam }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult SetTicketDetailGridWidth(string width)
        {
            // The width string is stored exactly as posted. Format and range are not checked.
            CurrentUserSettings.TicketDetailGridWidth.Value = width;
            return Json(1);
        }

        [HttpPost]
        public ActionResult SetTicketDetailHeight(string height)
        {
            // Stored unchecked, like the other layout setters.
            CurrentUserSettings.TicketDetailHeight.Value = height;
            return Json(1);
        }

        [HttpPost]
        public ActionResult SetTicketDetailTilesWidth(string width)
        {
            // Stored unchecked. JSON 1 only confirms the assignment ran.
            CurrentUserSettings.TicketDetailTilesWidth.Value = width;
            return Json(1);
        }

        [HttpPost]
        public ActionResult SetObjectDetailGridWidth(string width)
        {
            // Stored unchecked, like the ticket-detail widths.
            CurrentUserSettings.ObjectDetailGridWidth.Value = width;
            return Json(1);
        }

        [HttpPost]
        public ActionResult SetObjectDetailTreeWidth(string width)
        {
            // Stored unchecked. The return value carries no data.
            CurrentUserSettings.ObjectDetailTreeWidth.Value = width;
            return Json(1);
        }

        [HttpPost]
        public ActionResult SetWelcomePageVersion()
        {
            // The version is cached under the key "DbVersion" for 60 * 12 = 720 units of whatever
            // period CacheUtil uses, so repeated calls skip the database. Only the first three
            // characters are kept, so a Version of "5.12.0" would be stored as "5.1". A Version
            // shorter than three characters makes Substring throw.
            CurrentUserSettings.NewFeaturesInfoLastVersion.Value =
                API.Utils.CacheUtil.GetOrCreateCachedItem("DbVersion", () => { 
                    return dbRepository.Get().Version.Substring(0, 3); }
                    , 60 * 12);
            return Json(1);
        }


        /// <summary>
        /// The session is opened read-only for this lookup, so the action cannot change session
        /// values.
        /// </summary>
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public JsonResult IsTicketRequesterAuthority(int personId)
        {
            bool isAuthority = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.IsPersonTicketRequesterAuthority(personId);
            return Json(new { isAuthority }, JsonRequestBehavior.AllowGet);
        }


        public ActionResult InstallApplication()
        {
            InstallApplicationModel model = new InstallApplicationModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/install-applications");
            return View(model);
        }

        public ActionResult GetApplication(string appName)
        {
            byte[] application = null;
            // Current may be null when no service address is configured. The using block disposes
            // the client after the call, whether or not it succeeds.
            using (Infrastructure.AssetWebService.assetwebserviceSoapClient amWebServiceClient = Infrastructure.AssetWebService.assetwebserviceSoapClient.Current)
            {
                if (amWebServiceClient == null)
                {
                    throw new HttpException(500, Resources.Localization.AmWsUrlNotFound);
                };
                amWebServiceClient.Open();
                application = amWebServiceClient.GetAppInstaller(appName);
            }
            // A null installer from the service ends in a 500 whose message includes the requested
            // appName.
            if (application != null)
            {
                // Inline = false marks the response as an attachment named after the request, e.g.
                // appName "Agent" downloads as "Agent.msi".
                var cd = new ContentDisposition
                {
                    FileName = appName + ".msi",
                    Inline = false
                };
                Response.AppendHeader("Content-Disposition", cd.ToString());
                return new FileContentResult(application, "application/octet-stream");
            }
            else
            {
                throw new HttpException(500, String.Format(Resources.Localization.MsiInstallerNotFound, appName));
            }
        }
    }
}
