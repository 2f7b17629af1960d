/*
 * Adds email signature pages to the person controller, with each loading, validation, create,
 * update and remove step delegated to SignatureModel. GET actions build a model, set the heading,
 * the save-only navigation and the help link, then return JSON for ajax requests or a view
 * otherwise. POST actions read the chosen sections from the posted "sectionsGrid" before
 * validating, then persist the signature and redirect to EmailSignatures. Exceptions raised while
 * persisting become HTTP 500 errors carrying the exception message. Editing rebuilds the section
 * selection by reading the signature's rows from EmailSignatureHdSection.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {

        #region EMAIL SIGNATURES

        [HttpPost, ValidateAntiForgeryToken, OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult EmailSignatures(PersonSignatureModel model)
        {
            // Navigation is set before the validity check so that a redisplayed invalid form still
            // shows the save command.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // Nothing is saved here: a valid post only redirects to the Settings page, and an
            // invalid one redisplays the posted model.
            if (this.ModelState.IsValid)
                return RedirectToAction("Settings", "Person", new { });

            return View(model);
        }

        #endregion

        #region SIGNATURES

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult Signature()
        {
            SignatureModel model = new SignatureModel();
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken, OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult RemoveSignature(int signatureId)
        {
            // Any exception from building or removing the signature becomes an HTTP 500 with its
            // message, and success returns an empty body for the calling script.
            try
            {
                SignatureModel model = new SignatureModel(signatureId);

                model.Remove();
                                 
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }


        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult AddSignature()
        {
            SignatureModel model = new SignatureModel();
            ViewBag.Heading = Resources.Localization.NewSignature;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/signatures/add-signature");

            if (IsAjaxRequest)
                return Json(model,JsonRequestBehavior.AllowGet);

            return View("AddSignature", model);
        }

        [HttpPost, ValidateAntiForgeryToken, OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult AddSignature(SignatureModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/signatures/add-signature");

            // A person who is only a requester always gets a personal signature, whatever type was
            // posted.
            if (PersonPrincipal.CurrentPerson.IsOnlyRequester())
                model.SignatureType = "personal";

            // The selected section keys must be loaded before Validate and Create run, because
            // both rely on the grid's selection.
            model.sectionsGrid.LoadSelected("sectionsGrid", null);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);

            // On failure, the default AddSignature view is shown with the posted values and the
            // model state errors.
            if (!model.Validate(this.ModelState))
                return View(model);

            try
            {
                model.Create(model.sectionsGrid.SelectedKeyValues);

                return RedirectToAction("EmailSignatures", new { });
            }

            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }

        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult EditSignature(int signatureId)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/signatures/edit-signature");

            try
            {
                var model = new SignatureModel(signatureId);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSave);
                
                var selectedSections = GetListOfSectionsForSignature(signatureId);

                // Exactly one row with a null HdSectionId marks a signature for all sections. Any
                // other row adds its id to the grid selection, so rows with ids 3 and 7 select "3"
                // and "7".
                foreach (var item in selectedSections) 
                {
                    if(selectedSections.Count() == 1 && item.HdSectionId == null)
                        model.SignatureSectionType = "allSections";
                    else
                        model.sectionsGrid.SelectedKeyValues.Add(item.HdSectionId.ToString());
                }
                    
                // When no all-sections row was seen, including when the signature has no rows at
                // all, the type falls back to selected sections.
                if(model.SignatureSectionType == null)
                    model.SignatureSectionType = "selectedSections";

                ViewBag.Heading = Resources.Localization.EditSignature;

                if (IsAjaxRequest)
                    return Json(model, JsonRequestBehavior.AllowGet);

                return View("EditSignature", model);
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        /// <summary>
        /// Returns every EmailSignatureHdSection row for the signature as dynamic Dapper rows,
        /// using the scope's connection and transaction. Dapper buffers these rows by default, so
        /// they are read before the scope is disposed.
        /// </summary>
        private static IEnumerable<dynamic> GetListOfSectionsForSignature(int signatureId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string query = @"
                        SELECT * 
                        FROM EmailSignatureHdSection 
                        WHERE EmailSignatureId = @signatureId
                    ";

                return scope.Connection.Query(query, new { signatureId }, scope.Transaction);
            }
        }

        [HttpPost, ValidateAntiForgeryToken, OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult EditSignature(SignatureModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/settings/signatures/edit-signature");

            // The grid selection is loaded before validation, as in AddSignature, so Validate and
            // Update see the posted sections.
            model.sectionsGrid.LoadSelected("sectionsGrid", null);

            if (!model.Validate(this.ModelState))
                return View(model);

            try
            {
                model.Update(model.sectionsGrid.SelectedKeyValues);

                // Edits opened in a popup end on the PopupEmpty view instead of redirecting to the
                // signature list.
                if (model.Popup)
                    return View("PopupEmpty");

                return RedirectToAction("EmailSignatures", new { });
            }

            catch (Exception ex)
            {
                // Failures from Update are turned into an HTTP 500 carrying the exception message,
                // instead of showing the form again.
                throw new HttpException(500, ex.Message);
            }

        }

        #endregion

    }
}
