/*
 * MVC controller for administering user accounts: it edits, shows, removes or recovers, hides or
 * shows, and creates users and application accounts, and it sets a user's profile and password. It
 * also answers the person-picker suggestion requests for profiles and managers. Several actions
 * start with the same guard: if PersonRights.IsAdmin reports the target as an administrator and
 * the current person is not one, the request fails with 403. The Edit POST gathers errors from
 * model binding, custom-column validation and saving into one flag. On any error it re-renders the
 * Edit view; otherwise it redirects to the popup page or to the detail page. The suggest endpoints
 * read SuggestQueryModel.Type: "suggestion" searches by text, "value" turns a list of ids back
 * into entries, and anything else gets 400.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Sets the default access rule for every action. The actions marked OverrideAuthorization
    /// replace it with their own AccessAuthorize.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class UserController : Infrastructure.Controller
    {
        public UserController() : base(SiteIds.Users, AppIds.Admin) { }

        #region Manager detail, edit, etc.

        public ActionResult Edit(int id)
        {
            // Only an administrator may open the edit form of a person that PersonRights.IsAdmin
            // reports as an administrator.
            if (PersonRights.IsAdmin(id) && !PersonPrincipal.CurrentPerson.IsAdmin())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            // GetPerson returning null becomes an EntityNotFoundException.
            EditUserModel model = Models.EditUserModel.GetPerson(id) ?? throw new EntityNotFoundException(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.buttonLabel = Localization.Ok;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/edit");

            EditUserViewModel viewModel = model.ToEditUserViewModel();
            // The application-account choice is locked only for application accounts, and only
            // when DbProperty.SaaS_HideSettings is set.
            if (viewModel.App)
            {
                if (DbProperty.SaaS_HideSettings)
                    viewModel.AppAccountChoiceDisabled = true;
            }

            return View(viewModel);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(EditUserViewModel model, bool isPopup)
        {
            // The guard is checked again on the posted id, because the posted iPersonId need not
            // be the one shown in the GET.
            if (PersonRights.IsAdmin(model.iPersonId) && !PersonPrincipal.CurrentPerson.IsAdmin())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            // Each validation or save step sets this flag. If it is set at the end, the form is
            // re-rendered instead of redirecting.
            bool innerError = false;

            if (!ModelState.IsValid)
            {
                innerError = true;
            }
            else
            {
                // An id of 0 means a new user. The custom columns are marked as new before they
                // are validated.
                if (model.iPersonId == 0)
                    model.customCols.New = true;

                model.customCols.ValidateValues(ControllerContext.HttpContext, "customCols");

                // InvalidFormat is a semicolon-separated list read in pairs, and only the
                // even-indexed entries are used as field names. For "A;x;B_Suggest;y" the loop
                // visits i=0 ("A") and i=2 ("B_Suggest"). The bound i < Length - 1 skips an
                // unpaired last entry, so "A;x;" is split into 3 parts and visits only i=0.
                if (!String.IsNullOrEmpty(model.customCols.InvalidFormat))
                {
                    string[] invalidCols = model.customCols.InvalidFormat.Split(';');

                    for (int i = 0; i < invalidCols.Length - 1; i += 2)
                    {
                        string nameProperty = invalidCols[i];
                        // Drops the final 8 characters, which is the length of "_Suggest", so
                        // "B_Suggest" becomes "B" and the error attaches to the base field.
                        if (invalidCols[i].Contains("_Suggest"))
                            nameProperty = invalidCols[i].Substring(0, invalidCols[i].Length - 8);
                        ModelState.AddModelError(nameProperty, Localization.InvalidValue);
                    }
                    innerError = true;
                    // Adds a general message under the empty key in addition to the per-field
                    // errors above.
                    ModelState.AddModelError("", Localization.InvalidFormat);
                }

                try
                {
                    // FetchValues runs even when validation already failed, so its errors also
                    // reach ModelState. Saving happens only when no error has been recorded.
                    model.customCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);

                    if (!innerError)
                        tPerson.CreateOrUpdate(model);
                }
                catch (FormatException ex)
                {
                    // A FormatException whose message equals CustomColumns.ModelErrorException
                    // only sets the flag and adds no entry here. Any other FormatException is
                    // added to ModelState as a model-level error.
                    if (ex.Message.Equals(CustomColumns.ModelErrorException))
                    {
                        innerError = true;
                    }
                    else
                    {                       
                        ModelState.AddModelError(string.Empty, ex);
                        innerError = true;
                    }
                }
                catch (API.SD.Exceptions.ValidationInExecuteException ex)
                {
                    // Validation failures raised while executing are shown as model-level messages
                    // instead of propagating.
                    ModelState.AddModelError(string.Empty, ex.Message);
                    innerError = true;
                }
                catch (Models.Exceptions.ValidationException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.Message);
                    innerError = true;
                }
            }

            if (innerError)
            {
                // The heading and help page on re-render depend on whether the posted user is new
                // (id 0) or existing.
                if (model.iPersonId == 0)
                {
                    ViewBag.Heading = Localization.NewUser;
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/create-user");
                }
                else
                {
                    ViewBag.Heading = Localization.UserSettings;
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/edit");
                }
                                
                // When the account choice was locked, App is set back to true so the re-rendered
                // form still shows an application account.
                if (model.AppAccountChoiceDisabled)
                    model.App = true;
                ViewBag.NoNav = true;
                ViewBag.buttonLabel = Localization.Ok;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.isPopup = isPopup;

                // Uses an explicit view path because this action may be reached from other pages,
                // including popups.
                return View("~/Views/User/Edit.cshtml", model);
            }
            else
            {
                // On success a popup goes to the PopupEmpty page with parameter "user"; otherwise
                // the user's detail page opens.
                if (isPopup)
                    return RedirectToAction("Index", "PopupEmpty", new { id = model.iPersonId, parameter = "user" });
                else
                    return RedirectToAction("Index", "User", new { id = model.iPersonId });
            }
        }

        public ActionResult Index(int id)
        {
            UserDetailsModel model = UserDetailsModel.Get(id);

            // Joins five values with commas for SetCommands on the detail page, in this order:
            // hidden flag, removal value, behavior id, name, and whether a password can be set.
            string errors = model.bHidden.ToString() + "," + model.dPersonRemoved.ToString() + "," + model.PersonBehaviorId.ToString() + "," + model.sPerson + "," + model.CanSetPassword().ToString();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.UserIndex, id, errors);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail");

            return View("~/Views/User/Detail.cshtml", model);
        }

        /// <summary>
        /// removeUser true removes the user and false recovers them. It uses the same administrator
        /// guard as Edit. isDetail picks the redirect back to the detail page or to the user list.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveOrRecover(int userId, bool removeUser, bool isDetail)
        {
            if (PersonRights.IsAdmin(userId) && !PersonPrincipal.CurrentPerson.IsAdmin())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            tPerson.RemoveOrRecoverUser(userId, removeUser);

            if (isDetail)
                return RedirectToAction("Index", "User", new { id = userId });
            else
                return RedirectToAction("Index", "Users");
        }

        /// <summary>
        /// hideUser true hides the user and false shows them. The redirect works the same way as in
        /// RemoveOrRecover.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult ShowOrHide(int userId, bool hideUser, bool isDetail)
        {
            tPerson.ShowOrHideUser(userId, hideUser);

            if (isDetail)
                return RedirectToAction("Index", "User", new { id = userId });
            else
                return RedirectToAction("Index", "Users");
        }
        #endregion

        #region New User From LDAP

        /// <summary>
        /// Uses the same roles and modules as the class, with HideInSaaS = true added.
        /// </summary>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, HideInSaaS = true)]
        public ActionResult Create()
        {
            ViewBag.Heading = Localization.NewUser;
            ViewBag.buttonLabel = Localization.Ok;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/create-user");

            // Reuses the Edit view with an empty model. Its id stays 0, so the Edit POST treats it
            // as a new user.
            return View("Edit", new EditUserModel().ToEditUserViewModel());
        }

        /// <summary>
        /// Unlike Create, this action has no HideInSaaS flag.
        /// </summary>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult CreateApplicationAccount()
        {
            ViewBag.Heading = Localization.NewApplicationAccount;
            ViewBag.buttonLabel = Localization.Ok;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/create-user");

            EditUserViewModel model = new EditUserModel().ToEditUserViewModel();
            // The account type is fixed to Other and the choice is locked, so the form can only
            // create an application account.
            model.AppAccountChoiceDisabled = true;
            model.AppAccountTypeField = EditUserViewModel.AppAccountType.Other;

            return View("Edit", model);
        }

        /// <summary>
        /// Returns the profile dialog as a partial view for the given person.
        /// </summary>
        public ActionResult SetProfile(int personId)
        {
            var model = new SetProfileModel(personId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/settings-profile");
            return PartialView("_SetProfile", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult SetProfile(SetProfileModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/settings-profile");

            // A ModelPersonId of 0 means no profile was picked. The dialog is returned with a
            // field error instead of being saved.
            if (model.ModelPersonId == 0)
            {
                ModelState.AddModelError("ModelPersonId", Localization.FillInThisField);
                return PartialView("_SetProfile", model);
            }

            try
            {
                // Loads the user by PersonId and passes that record's iPersonId, with the chosen
                // profile id, to SetProfile.
                var user = tPerson.Get(model.PersonId);

                tPerson.SetProfile(user.iPersonId, model.ModelPersonId);

                // Json(1) marks success to the dialog's caller. Any exception message is shown
                // inside the re-rendered partial instead.
                return Json(1);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("_SetProfile", model);
            }
        }

        #region heslo
        /// <summary>
        /// Adds TeamManager to the roles allowed for this dialog, while keeping the administrator
        /// guard.
        /// </summary>
        [OverrideAuthorization, AccessAuthorize(Roles = "Administrator, TeamManager, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult SetPassword(int personId)
        {
            if (PersonRights.IsAdmin(personId) && !PersonPrincipal.CurrentPerson.IsAdmin())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            var model = new SetPasswordModel(personId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/password");
            return PartialView("_SetPassword", model);
        }

        [HttpPost, ValidateAntiForgeryToken, OverrideAuthorization, AccessAuthorize(Roles = "Administrator, TeamManager, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
        public ActionResult SetPassword(SetPasswordModel model)
        {
            if (PersonRights.IsAdmin(model.PersonId) && !PersonPrincipal.CurrentPerson.IsAdmin())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/password");

            // The match check runs before nulls are turned into empty strings, so two null fields
            // count as matching.
            if (model.NewPassword != model.NewPasswordAgain)
            {
                ModelState.AddModelError("NewPasswordAgain", Localization.PasswordMismatch + ".");
                return PartialView("_SetPassword", model);
            }

            // Turns null into "" so that ValidateNewPassword and ChangePassword always receive a
            // string.
            if (model.NewPassword == null)
                model.NewPassword = "";
            if (model.NewPasswordAgain == null)
                model.NewPasswordAgain = "";

            // ValidateNewPassword writes its own errors into ModelState. If it fails, the dialog
            // is returned with those errors.
            if (!PersonPrincipal.ValidateNewPassword(ModelState, model.PersonId, model.NewPassword))
                return PartialView("_SetPassword", model);
            
                        // Runs only after the match and policy checks have passed.
                        PersonPrincipal.ChangePassword(model.PersonId, model.NewPassword);
            
            return Json(1);
            
        }
        #endregion


        /// <summary>
        /// "suggestion" searches profiles by the query text. "value" resolves a delimited list of
        /// ids. Any other type gets 400.
        /// </summary>
        public JsonResult SuggestProfile(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                IEnumerable<dynamic> suggestList = EditUserModel.GetNewProfileComboBoxItems(model.Query);

                List<SuggestPersonModel> suggest = new List<SuggestPersonModel>();
                foreach (dynamic item in suggestList)
                {
                    // DisplayLine2 falls back to an empty string. The e-mail is PersonEmail when
                    // it is non-empty, and PersonEmail2 otherwise.
                    suggest.Add(new SuggestPersonModel(
                        item.PersonId,
                        item.DisplayLine1,
                        !String.IsNullOrEmpty(item.DisplayLine2) ? item.DisplayLine2 : String.Empty,
                        item.PersonPortraitHash,
                        !String.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail : item.PersonEmail2));
                }

                return Json(suggest);
            }
            else if (model.Type == "value")
            {
                List<SuggestPersonModel> suggest = new List<SuggestPersonModel>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Splits on the first character of Delimiter. For "12,40" with delimiter ","
                    // it calls SuggestOne(12) and SuggestOne(40) and skips ids that return null.
                    // int.Parse throws FormatException for a non-numeric part such as "x".
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    foreach (string id in ids)
                    {
                        var item = tPerson.SuggestOne(int.Parse(id));
                        if (item != null)
                        {
                            suggest.Add(new SuggestPersonModel(
                                item.PersonId,
                                item.DisplayLine1,
                                !String.IsNullOrEmpty(item.DisplayLine2) ? item.DisplayLine2 : String.Empty,
                                item.PersonPortraitHash,
                                !String.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail : item.PersonEmail2));
                        }
                    }
                }
                return Json(suggest);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// Same shape as SuggestProfile, but the search list comes from GetNewManagerComboBoxItems,
        /// which takes both id and the query. The "value" branch does not use id.
        /// </summary>
        public JsonResult SuggestNewManager(SuggestQueryModel model, int id)
        {
            if (model.Type == "suggestion")
            {
                IEnumerable<dynamic> suggestList = EditUserModel.GetNewManagerComboBoxItems(id, model.Query);

                List<SuggestPersonModel> suggest = new List<SuggestPersonModel>();
                foreach (dynamic item in suggestList)
                {
                    suggest.Add(new SuggestPersonModel(
                        item.PersonId,
                        item.DisplayLine1,
                        !String.IsNullOrEmpty(item.DisplayLine2) ? item.DisplayLine2 : String.Empty,
                        item.PersonPortraitHash,
                        !String.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail : item.PersonEmail2));
                }

                return Json(suggest);
            }
            else if (model.Type == "value")
            {
                List<SuggestPersonModel> suggest = new List<SuggestPersonModel>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    foreach (string parsId in ids)
                    {
                        // Each id found is added in list order. Ids for which SuggestOne returns
                        // null are left out of the result.
                        var item = tPerson.SuggestOne(int.Parse(parsId));
                        if (item != null)
                        {
                            suggest.Add(new SuggestPersonModel(
                                item.PersonId,
                                item.DisplayLine1,
                                !String.IsNullOrEmpty(item.DisplayLine2) ? item.DisplayLine2 : String.Empty,
                                item.PersonPortraitHash,
                                !String.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail : item.PersonEmail2));
                        }
                    }
                }
                return Json(suggest);
            }
            else
                throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }
        #endregion
    }
}
