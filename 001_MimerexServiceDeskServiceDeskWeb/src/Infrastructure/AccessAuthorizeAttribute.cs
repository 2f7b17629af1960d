/*
 * Guards MVC actions with license and role checks, and every refusal ends in HTTP 403 rather than
 * a login challenge. OnAuthorization runs its steps in a fixed order: the SaaS hide switch, then
 * the required module combination, then the forbidden roles, then the base AuthorizeAttribute
 * check of Users and Roles. A failed module check sets a redirect result and stops before any role
 * check. Other failures throw CustomHttpException with Forbidden. CheckRoles runs the same
 * forbidden-then-allowed role test for callers that invoke it directly, reading roles from
 * PersonPrincipal.Current.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Authorizations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomExceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class AccessAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Comma-separated role names. A user in any of them is refused even when Roles would admit
        /// them. SplitRoles parses the list, so spaces around names and empty entries are ignored.
        /// </summary>
        public string ForbiddenRoles = "OnlyTreeUser";

        private ModulesCombination requiredModules;
        /// <summary>
        /// Defaults to ModulesCombination.None, the enum's zero value, which makes
        /// AreRequiredModulesActivated return true and skips the license redirect.
        /// </summary>
        public ModulesCombination RequiredModules
        {
            get
            {
                return requiredModules;
            }
            set
            {
                requiredModules = value;
            }
        }

        /// <summary>
        /// Each member names the activation flags AreRequiredModulesActivated tests. Names with
        /// "and" need both flags, and names with "or" need either.
        /// </summary>
        public enum ModulesCombination
        {
            None,
            SD,
            AM,
            SDorAM,
            SDandAttendance,
            AMandEHF,
            AMandConfigurationManagement,
            SDandFeedback,
            AMandSCCM,
            SDandSDCustomApps,
            SDorAMCustomApps,
            AMandSAM,
            SDandAdvancedWorkflow,
            AMandIA,
        }

        /// <summary>
        /// When set and DbProperty.SaaS_HideSettings is true, the request is refused before any
        /// module or role check.
        /// </summary>
        public bool HideInSaaS { get; set; }

        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (HideInSaaS && DbProperty.SaaS_HideSettings)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);

            if (!CheckModulesActivation(filterContext))
                return;

            // Runs before the base check, so a forbidden role blocks a user even if Users or Roles
            // would let them in.
            CheckForbiddenRoles();

            // The base AuthorizeAttribute sets HttpUnauthorizedResult when Users or Roles fail.
            // The next line turns that result into a 403 exception, so no login challenge is sent.
            base.OnAuthorization(filterContext);

            if (filterContext.Result is HttpUnauthorizedResult)
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
        }

        /// <summary>
        /// Checks if current user has one of required roles. Otherwise throws CustomHttpException(Forbidden).
        /// </summary>
        public virtual void CheckRoles()
        {
            CheckForbiddenRoles();
            // A null or empty Roles yields no names, so the loop never returns and the call always
            // throws. Example: Roles "Admin, Technician" passes a user who is in Technician.
            foreach (var role in SplitRoles(Roles))
            {
                if (PersonPrincipal.Current.IsInRole(role))
                    return;
            }

            throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
        }

        /// <summary>
        /// Throws CustomHttpException(Forbidden) if current user has one of forbidden roles.
        /// </summary>
        private void CheckForbiddenRoles()
        {
            foreach (var role in SplitRoles(ForbiddenRoles))
            {
                if (PersonPrincipal.Current.IsInRole(role))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
            }
        }

        private IEnumerable<string> SplitRoles(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new string[0];
            }

            // Example: " A , ,B" becomes "A" and "B"; pieces that are blank after trimming are
            // dropped.
            return text.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s));
        }

        private bool CheckModulesActivation(AuthorizationContext filterContext)
        {
            if (AreRequiredModulesActivated() == false)
            {
                // Each branch assigns an anonymous object of the same shape, which is what allows
                // the reassignment. The license key page stays the target only when neither SD nor
                // AM is active and the user is an admin.
                var redirectValues = new { Controller = "License", Action = "EnterKey" };
                if (ActivationHelper.IsSdActivated)
                {
                    redirectValues = new { Controller = "Tickets", Action = "Index" };
                }
                else if (ActivationHelper.IsAmActivated)
                {
                    redirectValues = new { Controller = "MyAsset", Action = "Index" };
                }
                else if (!PersonPrincipal.CurrentPerson.IsAdmin())
                {
                    // A non-admin with neither SD nor AM active has no page to be sent to, so they
                    // get 403 with a message based on the key's state.
                    throw new CustomHttpException(HttpStatusCode.Forbidden, GetInvalidLicenceMessage());
                }

                filterContext.Result = new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary(redirectValues));
                // False makes OnAuthorization return at once, leaving the redirect as the result
                // and skipping every role check.
                return false;
            }

            return true;
        }

        private bool AreRequiredModulesActivated()
        {
            switch (RequiredModules)
            {
                case ModulesCombination.None:
                    return true;
                case ModulesCombination.SD:
                    return ActivationHelper.IsSdActivated;
                case ModulesCombination.AM:
                    return ActivationHelper.IsAmActivated;
                case ModulesCombination.SDorAM:
                    return ActivationHelper.IsSdActivated || ActivationHelper.IsAmActivated;
                case ModulesCombination.SDandAttendance:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsAttendanceActivated;
                case ModulesCombination.AMandEHF:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsElectronicHandoverFormsActivated;
                case ModulesCombination.SDandFeedback:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsSdFeedbackActivated;
                case ModulesCombination.AMandSCCM:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsSccmActivated;
                case ModulesCombination.AMandConfigurationManagement:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsConfigurationManagementActivated;
                case ModulesCombination.SDorAMCustomApps:
                    // Needs only one of the two custom apps flags; SD and AM activation are not
                    // checked in this case.
                    return ActivationHelper.IsSdCustomAppsActivated || ActivationHelper.IsAmCustomAppsActivated;
                case ModulesCombination.SDandSDCustomApps:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsSdCustomAppsActivated;
                case ModulesCombination.AMandSAM:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsSAMAssistantActivated;
                case ModulesCombination.SDandAdvancedWorkflow:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsSDAdvancedWorkflowActivated;
                case ModulesCombination.AMandIA:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsInventoryAuditsActivated;
                // Every declared member has its own case, so only integer values cast to the enum
                // outside its members reach here.
                default:
                    return false;
            }
        }

        private static string GetInvalidLicenceMessage()
        {
            var key = ActivationHelper.Key;
            // Takes the first module the key holds, in this order: advanced apps, advanced
            // settings, SD. A null key gives a null module.
            var module = key?.GetModule(Mimerex.API.Common.Modules.MimerexModules.MOD_SD_ADVANCED_APPS)
                ?? key?.GetModule(Mimerex.API.Common.Modules.MimerexModules.MOD_SD_ADVANCED_SETTINGS)
                ?? key?.GetModule(Mimerex.API.Common.Modules.MimerexModules.MOD_SD);

            if (module == null)
            {
                return Localization.AccessDenied;
            }

            // A module that is not time-limited gives the old-key message; a time-limited one
            // gives the expired message.
            if (!module.GetTimeLimited())
            {
                return Localization.ActivationKeyOld;
            }

            return Localization.ActivationKeyExpired;
        }
    }
}
