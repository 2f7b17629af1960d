/*
 * Gates MVC actions on licensed modules, a SaaS switch and the current person's roles before the
 * standard authorize check runs. OnAuthorization checks in a fixed order: SaaS hiding, then module
 * activation, then forbidden roles, then the base role and user check. Every denial becomes a 403
 * CustomHttpException, except a missing module licence, which redirects to a start page chosen by
 * which main module is active. Role lists are comma-separated strings split by SplitRoles, and
 * module checks read ActivationHelper flags through the RequiredModules enum.
 */
using Mimerex.API.Common;
using Mimerex.General;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes
{
    public class AccessAuthorizeAttribute : AuthorizeAttribute
    {
		/// <summary>
		/// Comma-separated roles that deny access even when the person also holds an allowed role;
		/// both OnAuthorization and CheckRoles test it.
		/// </summary>
		public string ForbiddenRoles = "OnlyTreeUser";

        /// <summary>
        /// Each value names a required module set that AreRequiredModulesActivated maps to
        /// ActivationHelper flags: "and" needs both modules, "or" needs either.
        /// </summary>
        public enum ModulesCombination { None, SD, AM, SDorAM, SDandAttendance, AMandEHF, AMandConfigurationManagement, SDandFeedback, AMandMEMC, AMandSAM, SDandAdvancedWorkflow, AMandIA, SDandEnterpriseApi, SDandSDCustomAppsorAdvancedWorkflow }
        private ModulesCombination requiredModules = ModulesCombination.None;
        public ModulesCombination RequiredModules
        {
            get { return requiredModules; }
            set { requiredModules = value; }
        }

        /// <summary>
        /// When set and SaaS_HideSettings is on, the action is refused before any other check runs.
        /// </summary>
        public bool HideInSaaS { get; set; }

        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (HideInSaaS && DbProperty.SaaS_HideSettings)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessIsDenied);
            }

            // A false result means a redirect is already in filterContext.Result, so returning
            // here skips the role checks and lets MVC carry out that redirect.
            if (CheckModulesActivation(filterContext) == false)
            {
                return;
            }

            CheckForbiddenRoles();

            // The base check leaves an HttpUnauthorizedResult when the person is not authenticated
            // or fails Roles/Users; it is rethrown as 403 so it does not go out as a 401.
            base.OnAuthorization(filterContext);

            var result = filterContext.Result as HttpUnauthorizedResult;
            if (result != null)
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessIsDenied);
            }
        }

        /// <summary>
        /// Role check that needs no filter context: forbidden roles deny first, then any single
        /// role in Roles grants access. If Roles is empty or only commas, nothing can match and it
        /// always throws 403.
        /// </summary>
        public virtual void CheckRoles()
        {
            CheckForbiddenRoles();

            foreach (var role in SplitRoles(Roles))
            {
                if (PersonPrincipal.Current.IsInRole(role))
                {
                    return;
                }
            }

            throw new CustomHttpException(HttpStatusCode.Forbidden, Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessIsDenied);
        }

        private void CheckForbiddenRoles()
        {
            foreach (var role in SplitRoles(ForbiddenRoles))
            {
                if (PersonPrincipal.Current.IsInRole(role))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessIsDenied);
                }
            }
        }

        /// <summary>
        /// Splits on commas, trims and drops blanks, so " Admin, ,Agent " yields Admin and Agent;
        /// null or empty gives an empty list.
        /// </summary>
        private IEnumerable<string> SplitRoles(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new string[0];
            }
            return text.Split(new[] { ',' }).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s));
        }

        /// <summary>
        /// Returns true when the required modules are licensed. Otherwise it sets a redirect and
        /// returns false, or throws 403 for a non-admin when neither SD nor AM is active; an admin
        /// in that case keeps the License/EnterKey default.
        /// </summary>
        private bool CheckModulesActivation(AuthorizationContext filterContext)
        {
            if (AreRequiredModulesActivated() == false)
            {
                // Every later assignment uses the same property names in the same order, so all
                // share this anonymous type and can be reassigned to it.
                var redirectDict = new { controller = "License", action = "EnterKey" };

                if (ActivationHelper.IsSdActivated)
                {
                    redirectDict = new { controller = "Tickets", action = "Index" }; //SD redirect
                }
                else if (ActivationHelper.IsAmActivated)
                {
                    bool isAmAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();
                    if (isAmAdmin)
                    {
                        redirectDict = new { controller = "Objects", action = "Index" }; //AM redirect
                    }
                    else
                    {
                        redirectDict = new { controller = "MyAsset", action = "Index" }; //AM portal redirect
                    }
                }
                else if(PersonPrincipal.CurrentPerson.IsAdmin() == false)
                {
                    //invalid licence-> redirect to info message
                    throw new CustomHttpException(HttpStatusCode.Forbidden, GetInvalidLicenceMessage());
                }

                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary(redirectDict));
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
                case ModulesCombination.AMandMEMC:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsMemcActivated;
                case ModulesCombination.AMandConfigurationManagement:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsConfigurationManagementActivated;
                case ModulesCombination.AMandSAM:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsSAMAssistantActivated;
                case ModulesCombination.SDandAdvancedWorkflow:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsSDAdvancedWorkflowActivated;
                case ModulesCombination.AMandIA:
                    return ActivationHelper.IsAmActivated && ActivationHelper.IsInventoryAuditsActivated;
                case ModulesCombination.SDandEnterpriseApi:
                    return ActivationHelper.IsSdActivated && ActivationHelper.IsSDEnterpriseApiActivated;
                case ModulesCombination.SDandSDCustomAppsorAdvancedWorkflow:
                    return ActivationHelper.IsSdActivated && (ActivationHelper.IsSdCustomAppsActivated || ActivationHelper.IsSDAdvancedWorkflowActivated);
            }
            // Every named value has a case above, so only a value outside the enum, such as a cast
            // integer, reaches this false.
            return false;
        }

        /// <summary>
        /// Takes the first module the key has among SD, AM and ApprovePortal. No key or none of
        /// them gives the generic denial text, a time-limited module the expired text, and any
        /// other module the old-key text.
        /// </summary>
        private static string GetInvalidLicenceMessage()
        {
            var activation = ActivationHelper.Key;
            var mdl = activation?.GetModule(General.ModuleCodes.SD)
                ?? activation?.GetModule(General.ModuleCodes.AM)
                ?? activation?.GetModule(General.ModuleCodes.ApprovePortal);
            if (mdl == null)
            {
                return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessDenied;
            }
            else if (mdl.GetTimeLimited())
            {
                return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ActivationKeyExpired;
            }
            else
            {
                return Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.ActivationKeyOld;
            }
        }
    }
}
