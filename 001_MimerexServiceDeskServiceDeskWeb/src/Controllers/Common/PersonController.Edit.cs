/*
 * Shows, saves and deletes a person's record. Most paths apply two permission rules: only an
 * administrator may touch an administrator, and the signed-in user must be a team manager whom
 * EditPersonModel allows to edit that person. The GET Edit builds the form and turns the roles the
 * editor may grant into check boxes, ticking those the edited person holds. The POST Edit shows
 * the form again when input is invalid or Execute rejects it. Otherwise it checks rights for an
 * existing person, runs Execute, and then redirects or shows a popup view. Delete passes through
 * the same DemandCanEditPerson check before removing the user.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        public ActionResult Edit(int id)
        {

            // The administrator check runs first, so a non-admin team manager who might otherwise
            // edit this person gets AccessDenied rather than the edit-specific message.
            if (PersonRights.IsAdmin(id) && !PersonPrincipal.CurrentPerson.IsAdmin())
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDenied);
            }

            if (PersonPrincipal.Current.IsTeamManager && EditPersonModel.CanEditPerson(id))
            {
                // Id 0 can pass CanEditPerson without naming an existing person, so the user is
                // sent back to the team list instead of getting a form.
                if (id == 0)
                {
                    return RedirectToAction("Index", "TeamManagement");
                }

                List<int> editedPersonRoles = EditPersonModel.GetEditedPersonRoles(id);
                List<EditPersonCheckBoxList> checkBoxList = new List<EditPersonCheckBoxList>();
                // Roles offered are looked up by the signed-in editor's id, not the edited
                // person's, so a role the edited person holds outside that set gets no box at all.
                var checkBoxRoles = EditPersonModel.GetCheckBoxRoles(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                foreach (KeyValuePair<int, string> role in checkBoxRoles)
                {
                    bool isChecked = false;
                    // Example: editor roles {1, 2, 3} and edited person roles {2, 5} give boxes 1
                    // unchecked, 2 checked and 3 unchecked, and role 5 is not shown.
                    if (editedPersonRoles.Contains(role.Key))
                    {
                        isChecked = true;
                    }

                    EditPersonCheckBoxList checkBox = new EditPersonCheckBoxList(role.Key, role.Value, isChecked);
                    checkBoxList.Add(checkBox);
                }

                EditPersonModel model = EditPersonModel.GetPerson(id);
                // The boxes built above replace whatever RolesCheckBoxes GetPerson returned.
                model.RolesCheckBoxes = checkBoxList;

                ViewBag.Heading = Resources.Localization.UserSettings;
                ViewBag.buttonLabel = Resources.Localization.Edit;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PersonEdit);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user-edit");
                return View(model);
            }
            
            throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToEditPerson);
            
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditPersonModel model)
        {
            // Invalid input is shown again without calling Execute, and the heading, button,
            // navigation and help link follow whether the form was creating or editing.
            if (!ModelState.IsValid)
            {
                if (model.CreatingPerson)
                {
                    ViewBag.Heading = Resources.Localization.NewUser;
                    ViewBag.buttonLabel = Resources.Localization.Create;
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PersonCreate);
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user");
                    return View(model);
                }
                else
                {
                    // iPersonId comes from the posted form, so even just redisplaying an edit form
                    // applies the administrator rule again.
                    if (PersonRights.IsAdmin(model.iPersonId) && !PersonPrincipal.CurrentPerson.IsAdmin())
                    {
                        throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDenied);
                    }

                    ViewBag.Heading = Resources.Localization.UserSettings;
                    ViewBag.buttonLabel = Resources.Localization.Edit;
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PersonEdit);
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user-edit");
                    return View(model);
                }
                
            }

            // A zero id marks a new person, so only existing records are checked here and creation
            // goes on without DemandCanEditPerson.
            if (model.iPersonId != 0)
            {
                DemandCanEditPerson(model.iPersonId);
            }

            try
            {
                // Execute can throw ValidationException, which the catch below turns into a form
                // error.
                model.Execute();
                if (model.Popup)
                {
                    // Popup requests end in an empty popup view instead of a redirect to the
                    // person page.
                    return View("PopupEmpty");
                }
                else
                {
                    // iPersonId is read after Execute has returned.
                    return RedirectToAction("Detail", "Person", new { id = model.iPersonId, type = "general" });
                }
            }
            catch (ValidationException ex)
            {
                // The empty key makes this a model-level error rather than one tied to a single
                // field.
                ModelState.AddModelError(string.Empty, ex.Message);
                if (model.CreatingPerson)
                {
                    ViewBag.Heading = Resources.Localization.NewUser;
                    ViewBag.buttonLabel = Resources.Localization.Create;
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user");
                    return View(model);
                }
                else
                {
                    ViewBag.Heading = Resources.Localization.UserSettings;
                    ViewBag.buttonLabel = Resources.Localization.Edit;
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team/new-user-edit");
                    return View(model);
                }
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(int id)
        {
            // Rights are demanded before removal, so a refused request throws Forbidden and
            // nothing is removed.
            DemandCanEditPerson(id);

            tPerson.RemoveOrRecoverUser(id, true);
            return RedirectToAction("Index", "TeamManagement");
        }

        // An administrator is edited or removed only by an administrator, and any person only by a team manager who
        // may edit him.
        private static void DemandCanEditPerson(int id)
        {
            if (PersonRights.IsAdmin(id) && !PersonPrincipal.CurrentPerson.IsAdmin())
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDenied);
            }

            if (!(PersonPrincipal.Current.IsTeamManager && EditPersonModel.CanEditPerson(id)))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToEditPerson);
            }
        }
    }
}
