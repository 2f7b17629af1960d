/*
 * Serves the administration pages for organization records: a detail page and partial, create and
 * edit forms, the edit post, delete, recover and an address partial. The class attribute limits
 * every action to the listed roles and module combination. Both GET forms load their model through
 * OrganizationModel.GetOrganization, with id 0 for a new record, and render the shared Edit view.
 * The edit post runs its checks first, saves through OrganizationModel.CreateOrUpdate only if all
 * of them pass, and then either shows the form again with errors or redirects. Delete, recover and
 * the address partial hand their input straight on and return an empty response or a partial view.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class OrganizationController : Infrastructure.Controller
    {
        /// <summary>
        /// Hands this controller's site and application identifiers to the base controller.
        /// </summary>
        public OrganizationController()
            : base(Models.SiteIds.Organizations, Models.AppIds.Admin)
        {

        }

        /// <summary>
        /// A zero or negative id renders nothing, so callers get an empty response instead of a
        /// page.
        /// </summary>
        public ActionResult Index(int id)
        {
            if (id > 0)
            {
                var model = OrganizationModel.GetOrganization(id);
                // Editing commands are offered only while dRemoved has no value; a record with a
                // dRemoved date gets view-only commands.
                ViewBag.Navigation = CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OrganizationIndex, id, !model.dRemoved.HasValue ? Models.Commands.CommandEditing.Editing : Models.Commands.CommandEditing.View);
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/detail");
                return View(model);
            }
            else
            {
                return new EmptyResult();
            }
        }

        /// <summary>
        /// Returns only the detail partial, with the same guard on non-positive ids as Index.
        /// </summary>
        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                return PartialView("~/Views/Organization/_Detail.cshtml", OrganizationModel.GetOrganization(id));
            }
            else
            {
                return new EmptyResult();
            }
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/create-organization");
            // Reuses the Edit view; id 0 yields the new-record model, which the post action also
            // recognises as a create by iAccountId being 0.
            return View("Edit", OrganizationModel.GetOrganization(0));
        }

        /// <summary>
        /// Unlike Index and Detail, this action does not check the id before loading the model.
        /// </summary>
        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/detail/edit");
            return View(OrganizationModel.GetOrganization(id));
        }

        [HttpPost]
        public ActionResult Edit(OrganizationModel model, bool isPopup)
        {
            // Starts from the model-binding result; each later check can only clear this flag,
            // never set it back to true.
            bool validationSuccess = ModelState.IsValid;

            ViewBag.Navigation = CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);

            //Custom column check
            model.CustomCols.ValidateValues(ControllerContext.HttpContext, "CustomCols");
            if (!String.IsNullOrEmpty(model.CustomCols.InvalidFormat))
            {
                // InvalidFormat is read as semicolon-separated pairs, and only the first item of
                // each pair is used as a field key. For example, "A;x;B_Suggest;y;" splits into
                // five items, the loop visits i=0 and i=2, and it marks keys "A" and "B". The stop
                // at Length-1 skips a trailing item that has no partner.
                string[] errContainer = model.CustomCols.InvalidFormat.Split(';');
                for (int i = 0; i < errContainer.Length - 1; i += 2)
                {
                    string errKey = errContainer[i];
                    if (errContainer[i].Contains("_Suggest"))
                    {
                        // Removes the last 8 characters, the length of "_Suggest", so the error
                        // attaches to the base field key.
                        errKey = errContainer[i].Substring(0, errContainer[i].Length - 8); // substring removes _Suggest
                    }
                    ModelState.AddModelError(errKey, Localization.InvalidValue);
                }
                validationSuccess = false;
                // The empty key adds a form-level summary message alongside the per-field ones.
                ModelState.AddModelError("", Localization.InvalidFormat);
            }

            // is name already taken
            if (OrganizationModel.NameAlreadyTaken(model.iAccountId, model.sAccount))
            {
                validationSuccess = false;
                ModelState.AddModelError("sAccount", Localization.OrganizationNameAlreadyTaken);
            }

            // check limits
            if (!String.IsNullOrEmpty(model.sAccount) && model.sAccount.Length > model.MaxAccountLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("sAccount", String.Format(Localization.MaxStringLength, model.MaxAccountLength));
            }
            // Each length check skips null or empty values. Phone and Phone2 share MaxPhoneLength,
            // Email and Email2 share MaxEmailLength, and both identification numbers share
            // MaxIdLength.
            if (!String.IsNullOrEmpty(model.Web) && model.Web.Length > model.MaxWebLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Web", String.Format(Localization.MaxStringLength, model.MaxWebLength));
            }
            if (!String.IsNullOrEmpty(model.Phone) && model.Phone.Length > model.MaxPhoneLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Phone", String.Format(Localization.MaxStringLength, model.MaxPhoneLength));
            }
            if (!String.IsNullOrEmpty(model.Phone2) && model.Phone2.Length > model.MaxPhoneLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Phone2", String.Format(Localization.MaxStringLength, model.MaxPhoneLength));
            }
            if (!String.IsNullOrEmpty(model.Fax) && model.Fax.Length > model.MaxFaxLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Fax", String.Format(Localization.MaxStringLength, model.MaxFaxLength));
            }
            if (!String.IsNullOrEmpty(model.Email) && model.Email.Length > model.MaxEmailLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Email", String.Format(Localization.MaxStringLength, model.MaxEmailLength));
            }
            if (!String.IsNullOrEmpty(model.Email2) && model.Email2.Length > model.MaxEmailLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("Email2", String.Format(Localization.MaxStringLength, model.MaxEmailLength));
            }
            if (!String.IsNullOrEmpty(model.IdentificationNumber) && model.IdentificationNumber.Length > model.MaxIdLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("IdentificationNumber", String.Format(Localization.MaxStringLength, model.MaxIdLength));
            }
            if (!String.IsNullOrEmpty(model.TaxIdentificationNumber) && model.TaxIdentificationNumber.Length > model.MaxIdLength)
            {
                validationSuccess = false;
                ModelState.AddModelError("TaxIdentificationNumber", String.Format(Localization.MaxStringLength, model.MaxIdLength));
            }

            try
            {
                if (validationSuccess)
                {
                    // FetchValues receives ModelState and runs before CreateOrUpdate, so a
                    // FormatException it throws stops the save.
                    model.CustomCols.FetchValues(ControllerContext.HttpContext, "CustomCols", ModelState);
                    OrganizationModel.CreateOrUpdate(model);
                }
            }
            catch (FormatException fe)
            {
                // A FormatException whose message equals CustomColumns.ModelErrorException only
                // fails validation and adds no error here. Any other FormatException is added as a
                // form-level error. Exceptions of other types are not caught.
                if (fe.Message.Equals(CustomColumns.ModelErrorException))
                {
                    validationSuccess = false;
                }
                else
                {
                    ModelState.AddModelError(string.Empty, fe);
                    validationSuccess = false;
                }
            }

            if (!validationSuccess)
            {
                // The failure path renders the form again by explicit view path. It picks the help
                // page by iAccountId, with 0 meaning create, and passes isPopup back so the next
                // submit keeps the same mode.
                ViewBag.NoNav = true;
                if (model.iAccountId == 0)
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/create-organization");
                else
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/detail/edit");

                ViewBag.isPopup = isPopup;
                return View("~/Views/Organization/Edit.cshtml", model);
            }

            // A popup submit redirects to PopupEmpty tagged with popupType "organization". A
            // normal submit redirects to the organization detail page for iAccountId.
            if (isPopup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.iAccountId, popupType = "organization" }); 
            else
                return RedirectToAction("Index", "Organization", new { id = model.iAccountId });
        }

        [HttpPost]
        public ActionResult Delete(string ids)
        {
            // The ids string goes to the model unparsed, and the caller receives no content.
            OrganizationModel.Delete(ids);
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult Recover(string ids)
        {
            // Mirrors Delete: ids are passed through as-is and the response body is empty.
            OrganizationModel.Recover(ids);
            return new EmptyResult();
        }

        public ActionResult Address(string address, int number)
        {
            // The address arrives as a JSON string and is turned into a tAddress. The number is
            // handed to the partial through ViewBag.
            var deserializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var deserializedAddress = deserializer.Deserialize<Models.Database.tAddress>(address);

            ViewBag.AddressNumber = number;
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/organization/address");

            return PartialView("~/Views/Organization/_Address.cshtml", deserializedAddress);

        }
    }
}
