/*
 * Builds lists of settings-page entries for personal settings, global administration, service
 * desk, asset management, settings backup and database maintenance. Each SettingsSitesModel
 * subclass fills SettingsSites in its constructor. It chooses entries by the current person's
 * admin or settings-manager status, by role behaviors and by which modules ActivationHelper
 * reports as activated. An entry either names a controller action, or has an empty action and
 * controller and carries a JavaScript snippet in Js that calls DoWork or DoWorkNoDialog with an
 * AppBase-relative URL.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using BehaviorId = Mimerex.API.Common.Model.Database.RoleBehavior.BehaviorId;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Js defaults to an empty string when omitted. Only the backup and maintenance lists set it,
    /// and they pair it with an empty action and controller.
    /// </summary>
    public class SettingsSite
    {
        public string Name { get; set; }
        public string Action { get; set; }
        public string Controller { get; set; }
        public string Description { get; set; }
        public string Js { get; set; }
        public SettingsSite(string name, string action, string controller, string description, string js = "")
        {
            this.Name = name;
            this.Action = action;
            this.Controller = controller;
            this.Description = description;
            this.Js = js;
        }
    }

    public class SettingsSitesModel
    {
        /// <summary>
        /// Stays null until a subclass constructor assigns it, because the base class never creates
        /// the list.
        /// </summary>
        public List<SettingsSite> SettingsSites;
    }

    public class PersonSettingsSitesModel : SettingsSitesModel
    {
        /// <summary>
        /// Language and display entries come first. Absence, notifications and signatures need the
        /// SD module, install application needs the AM module, and change password needs a local
        /// identity that allows setting a password. Settings backup is listed regardless of
        /// modules.
        /// </summary>
        public PersonSettingsSitesModel()
        {
            this.SettingsSites = new List<SettingsSite>()
            {
                new SettingsSite(Localization.LanguageAndTimeZone, "Localization", "Person", Localization.ChooseYourOwnLanguageAndTimeZone),
                new SettingsSite(Localization.Display, "Display", "Person", Localization.CustomizeGridDisplay)
            };

            if (ActivationHelper.IsSdActivated)
            {
                this.SettingsSites.Add(new SettingsSite(Localization.Absence, "OutOfOffice", "Person", Localization.PlanYourAbsence));
                this.SettingsSites.Add(new SettingsSite(Localization.Notifications, "Notifications", "Person", Localization.SetWhichNotificationsYouWantToGet));

                this.SettingsSites.Add(new SettingsSite(Localization.EmailSignatures, "EmailSignatures", "Person", Localization.SetYourSigns));
            }

            this.SettingsSites.Add(new SettingsSite(Localization.SettingsBackup, "SettingsBackup", "Person", Localization.BackupAndRestoreOfYourSettings));
            if (ActivationHelper.IsAmActivated)
            {
                this.SettingsSites.Add(new SettingsSite(Localization.InstallApplication, "InstallApplication", "Person", Localization.InstallationPackagesDownload));
            }
            // Dereferences PersonPrincipal.Current.LocalIdentity.Details, so a current principal
            // with a local identity must exist here.
            if (PersonPrincipal.Current.LocalIdentity.Details.CanSetPassword())
            {
                this.SettingsSites.Add(new SettingsSite(Localization.ChangePassword, "ChangePassword", "Person", Localization.ChangeOfYourPassword));
            }
        }
    }


    public class AdminSettingsSitesModel : SettingsSitesModel
    {
        /// <summary>
        /// isAdmin is read once and reused, while IsSettingsManager is called again at each use.
        /// Web app and check settings are listed for every caller. Webhooks and advanced need admin
        /// or settings manager, and webhooks also needs the enterprise API module.
        /// </summary>
        public AdminSettingsSitesModel()
        {
            bool isAdmin = PersonPrincipal.CurrentPerson.IsAdmin();
            this.SettingsSites = new List<SettingsSite>();
            if (isAdmin)
            {
                this.SettingsSites.Add(new SettingsSite(Localization.SendingMessages, "SendingMessages", "Settings", Localization.GeneralSettingsForMessageSending));
            }

            this.SettingsSites.Add(new SettingsSite(Localization.WebApp, "WebApp", "Settings", Localization.FillingOfWAAddressAndSettingMainPageAppearance));
            if (isAdmin)
                this.SettingsSites.Add(new SettingsSite(Localization.WebServices, "WebServices", "Settings", Localization.WebServicesAddress));
            if (isAdmin || PersonPrincipal.CurrentPerson.IsSettingsManager())
            {
                if (ActivationHelper.IsSDEnterpriseApiActivated)
                {
                    this.SettingsSites.Add(new SettingsSite(Localization.Webhooks, "Webhooks", "Settings", Localization.WebhooksDescription));
                }
            }
            if (isAdmin)
            {
                // When SaaS_HideSettings is set, integrated authentication, password policy and
                // data analysis are left out, while languages, Active Directory and insider
                // preview stay. An admin therefore gets 6 entries from this block without the flag
                // and 3 with it.
                bool isSaasHideSettings = DbProperty.SaaS_HideSettings;
                this.SettingsSites.Add(new SettingsSite(Localization.LanguagesAndTimeZone, "LanguagesAndTimeZone", "Settings", Localization.SettingsForLanguagesAndTimeZone));
                if (!isSaasHideSettings)
                    this.SettingsSites.Add(new SettingsSite(Localization.IntegratedAuthentication, "IntegratedAuthentication", "Settings", Localization.SettingsForIPRange));
                this.SettingsSites.Add(new SettingsSite(Localization.ActiveDirectoryAndMicrosoftEntraId, "ActiveDirectory", "Settings", Localization.SettingsForADAddress));
                if (!isSaasHideSettings)
                    this.SettingsSites.Add(new SettingsSite(Localization.PasswordPolicy, "PasswordPolicy", "Settings", Localization.SettingsForPasswords));
                if (!isSaasHideSettings)
                    this.SettingsSites.Add(new SettingsSite(Localization.DataAnalysis, "DataAnalysis", "Settings", Localization.UsageOfAnalyticsDb));
                this.SettingsSites.Add(new SettingsSite(Localization.InsiderPreview, "InsiderPreview", "Settings", Localization.TurnOnOffIP));
            }

            if (isAdmin || PersonPrincipal.CurrentPerson.IsSettingsManager())
                this.SettingsSites.Add(new SettingsSite(Localization.Advanced2, "Advanced", "Settings", Localization.TweakMimerexWithAdvancedSystemSettings));
            this.SettingsSites.Add(new SettingsSite(Localization.CheckSettings, "CheckSettings", "Settings", Localization.SearchForFailingInSystem));
        }
    }


    public class AdminSdSettingsSitesModel : SettingsSitesModel
    {
        /// <summary>
        /// General and notifications are always present, and attendance is added only when its
        /// module is activated. No role check happens in this list.
        /// </summary>
        public AdminSdSettingsSitesModel()
        {
            this.SettingsSites = new List<SettingsSite>();

            this.SettingsSites.Add(new SettingsSite(Localization.General, "General", "SettingsSD", Localization.GeneralSettingsForSD));
            this.SettingsSites.Add(new SettingsSite(Localization.Notifications, "Notifications", "SettingsSD", Localization.SettingsForAutomaticalySendedNotifications));
            if (ActivationHelper.IsAttendanceActivated)
                this.SettingsSites.Add(new SettingsSite(Localization.Attendance, "Attendance", "SettingsSD", Localization.SettingsForAttendance));
        }
    }


    public class AdminAmSettingsSitesModel : SettingsSitesModel
    {
        public AdminAmSettingsSitesModel()
        {
            this.SettingsSites = new List<SettingsSite>();
            // General, detection, software library and computer identification need admin or
            // settings manager. SCCM connections, SAM alert rules and handover forms each also
            // need their own module.
            if (PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager())
            {
                this.SettingsSites.Add(new SettingsSite(Localization.General, "GeneralSettings", "SettingsAM", Localization.GeneralSettingsForAM));
                this.SettingsSites.Add(new SettingsSite(Localization.Detection, "DetectionSettings", "SettingsAM", Localization.SettingsForDetections));
                this.SettingsSites.Add(new SettingsSite(Localization.SwLib, "SwProductsLibrary", "SettingsAM", Localization.SettingsForSwLib));
                this.SettingsSites.Add(new SettingsSite(Localization.ComputerIdentification, "ComputerIdentification", "SettingsAM", Localization.ChooseDataForComputerIdentification));
                if (ActivationHelper.IsMemcActivated)
                    this.SettingsSites.Add(new SettingsSite(Localization.MSSccmConnections, "SccmConnections", "SettingsAM", Localization.MSSccmConnectionsSettingsDesc));
                if (ActivationHelper.IsSAMAssistantActivated)
                    this.SettingsSites.Add(new SettingsSite(Localization.SamAlertRules, "SamAlertRules", "SettingsAM", Localization.SettingsForNotificationsFromSAM));
                if (ActivationHelper.IsElectronicHandoverFormsActivated)
                    this.SettingsSites.Add(new SettingsSite(Localization.ElectronicHandoverForms, "ElectronicHandoverForms", "SettingsAM", Localization.SettingsForDocumentSigns));
            }

            // The web-based asset check needs the inventory audits module plus admin, settings
            // manager or any one of three global AM behaviors. For example, a non-admin who holds
            // only AM_IO_Add gets a list containing just this entry.
            if (ActivationHelper.IsInventoryAuditsActivated)
            {
                if (PersonPrincipal.CurrentPerson.IsAdmin()
                    || PersonPrincipal.CurrentPerson.HaveGlobalRole(BehaviorId.AM_AddItem, true)
                    || PersonPrincipal.CurrentPerson.HaveGlobalRole(BehaviorId.AM_ItemOfItemGroup, true)
                    || PersonPrincipal.CurrentPerson.HaveGlobalRole(BehaviorId.AM_IO_Add, true)
                    || PersonPrincipal.CurrentPerson.IsSettingsManager())
                {
                    this.SettingsSites.Add(new SettingsSite(Localization.WebBasedAssetCheck,
                                                            "WebBasedAssignedAssetCheck",
                                                            "SettingsAM",
                                                            Localization.SettingsForWebAssetCheck));
                }
            }
        }
    }

    public class SettingsBackupSitesModel : SettingsSitesModel
    {
        public SettingsBackupSitesModel()
        {
            this.SettingsSites = new List<SettingsSite>();
            // Whether a backup exists decides two things. Create asks for confirmation with an
            // "already created" message when a backup exists and otherwise runs without a dialog.
            // Restore is offered only when a backup exists. With no backup the list is create and
            // restore default; with one it is create, restore backup and restore default.
            bool isBackup = tPerson.HaveSettingsBackup(PersonPrincipal.CurrentPersonId);

            if (isBackup)
                this.SettingsSites.Add(new SettingsSite(Localization.CreateBackup, "", "", Localization.NoticeCreateBackup,
                    "DoWork(AppBase+\"Person/CreateBackup/\", '" + Localization.BackupAlreadyCreated + "');"));
            else
                this.SettingsSites.Add(new SettingsSite(Localization.CreateBackup, "", "", Localization.NoticeCreateBackup,
                    "DoWorkNoDialog(AppBase+\"Person/CreateBackup/\");"));

            if (isBackup)
                this.SettingsSites.Add(new SettingsSite(Localization.RestoreBackup, "", "", Localization.NoticeRestoreBackup,
                    "DoWork(AppBase+\"Person/RestoreBackup/\", '" + Localization.ReallyRestoreBackup + "');"));

            this.SettingsSites.Add(new SettingsSite(Localization.RestoreDefault, "", "", Localization.NoticeRestoreDefault,
                    "DoWork(AppBase+\"Person/RestoreDefault/\", '" + Localization.ReallyRestoreDefault + "');"));
        }
    }

    public class InstallApplicationModel
    {
        public bool ShowAMAgentLink;
        
        /// <summary>
        /// The agent-link flag is read from DbProperty once, when the model is constructed.
        /// </summary>
        public InstallApplicationModel()
        {
            ShowAMAgentLink = DbProperty.WebApp_Settings_InstallApplications_ShowAmAgentLink;
        }
    }
    public class DbMaintenanceSitesModel : SettingsSitesModel
    {
        public DbMaintenanceSitesModel()
        {
            // Order matters, because AddUpdateReportViews creates the list; the other two methods
            // would hit a null SettingsSites if called first.
            AddUpdateReportViews();
            AddOptimizePerformance();
            AddRepairDatabase();
        }

        private void AddUpdateReportViews()
        {
            this.SettingsSites = new List<SettingsSite>();
            // The extended description is a format string filled with the Help.GetUrl link for the
            // report views topic.
            this.SettingsSites.Add(new SettingsSite(Localization.UpdateReportViews, "", "", string.Format(Localization.UpdateReportViewsExtended, Help.GetUrl("mimerex-asset-management/implementation/customization/database#report_view_list")),
                "DoWork(AppBase+\"DbMaintenance/UpdateReportViews/\", '" + Localization.UpdateReportViews + "', true, false);"));
        }
        private void AddOptimizePerformance()
        {
            DateTime? requestCreated = DbProperty.DbOptimization_LastRequestCreated;
            DateTime? requestFinished = DbProperty.DbOptimization_LastRequestFinished;
            // A pending request wins over a finished one: if both timestamps are set, only the
            // "currently running from" text is shown. The finished text gets the stored error
            // appended in parentheses when one exists. Both dates are converted from UTC to the
            // person's local time in the "G" format.
            string inProcessFinishedDescription = string.Empty;
            if (requestCreated != null)
            {
                inProcessFinishedDescription = Localization.CurrentlyRunningFrom + " " + PersonPrincipal.CurrentPerson.ConvertUtcDateToLocal((DateTime)requestCreated, "G") + ".";
            }
            else if (requestFinished != null)
            {
                inProcessFinishedDescription = Localization.LastFinished + " " + PersonPrincipal.CurrentPerson.ConvertUtcDateToLocal((DateTime)requestFinished, "G");
                var errorMessage = DbProperty.DbOptimization_LastErrorMessage;
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    inProcessFinishedDescription += " (" + Localization.Error + ": " + errorMessage + ")";
                }
            }

            // The description is HTML made of two paragraphs followed by the status text, which is
            // empty when neither timestamp is set.
            SettingsSite settingsSite = new SettingsSite(
                Localization.OptimizePerformance,
                "",
                "",
                "<p>" + Localization.OptimizePerformanceExtended1 + "</p><p>" + Localization.OptimizePerformanceExtended2 + "</p>" + inProcessFinishedDescription,
                "DoWork(AppBase+\"DbMaintenance/OptimizePerformance/\", '" + Localization.OptimizePerformance + "', false, true);");
            SettingsSites.Add(settingsSite);
        }
        private void AddRepairDatabase()
        {
            // Uses the same DoWork call shape as update report views, with the trailing flags
            // true, false, where optimize passes false, true.
            this.SettingsSites.Add(new SettingsSite(Localization.RepairDatabase, "", "", Localization.RepairDatabaseExtended,
                "DoWork(AppBase+\"DbMaintenance/RepairDatabase/\", '" + Localization.RepairDatabase + "', true, false);"));
        }

    }


}
