/*
 * Builds the navigation menu model for one of four menu kinds: the constructor dispatches on
 * MenuType to a single builder, which appends Site entries to Sites. Each entry carries a label, a
 * visibility flag and either a controller and action target or a custom URL. Visibility is
 * computed from the current principal's roles, the activated modules and a configured list of
 * hidden keys, checked through the shared MenuItemHidden helper. The personal and service-desk
 * builders also fetch custom commands from the apps API and place them into menu slots by their
 * position value, and CustomLinks turns a delimited property string into extra link entries. Only
 * the personal builder fills the attendance break fields; every other menu kind leaves them at
 * their defaults.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Holds one menu's entries in the order they were added, and the whole list is fixed during
    /// construction. Entries a user may not see are mostly still added, with visibility false; they
    /// are left out only where an if block skips them or where the More group has no active child.
    /// </summary>
    public class SitesModel
    {
        public MenuType Type { get; set; }
        /// <summary>
        /// Initialized to an empty list, so a MenuType that the constructor's switch does not match
        /// yields an empty list rather than null.
        /// </summary>
        public List<Site> Sites { get; set; } = new List<Site>();
        /// <summary>
        /// These four attendance fields are filled only by SetPersonalSites; for the main,
        /// service-desk and admin menus they keep false and null.
        /// </summary>
        public bool AttendanceBreaksAreEnabled;
        public bool AttendanceShowStartBreak;
        public bool AttendanceShowStopBreak;
        public IEnumerable<string> AttendanceBreakReasons;

        public SitesModel(MenuType menuType)
        {
            Type = menuType;
            // Each case calls exactly one builder. There is no default branch, so any other
            // MenuType value sets only Type and leaves Sites empty.
            switch (menuType)
            {
                case MenuType.Personal:
                    SetPersonalSites();
                    break;
                case MenuType.Main:
                    SetMainSites();
                    break;
                case MenuType.Sd:
                    SetSdSites();
                    break;
                case MenuType.Admin:
                    SetAdminSites();
                    break;
            }
        }

        public string ActiveSiteId { get; private set; }

        /// <summary>
        /// Builds the personal menu in this order: attendance, team, inventory, entrusted assets,
        /// documents, position 4 custom commands, custom links, settings and logout, then loads the
        /// attendance break state. Every hide check here passes oldUserMenu true, so keys use the
        /// UserMenuHide prefix and are looked up in the WebApp_UserMenuHide list.
        /// </summary>
        private void SetPersonalSites()
        {
            // These flags are read once and reused by the visibility expressions below. assigned
            // is true only for a positive UserNodeId, so a node id of 0 or below counts as no
            // linked user node.
            var onlyTreeUser = Infrastructure.PersonPrincipal.Current.IsOnlyTreeUser;
            var actSD = Infrastructure.ActivationHelper.IsSdActivated;
            var assigned = Infrastructure.PersonPrincipal.Current.LocalIdentity.UserNodeId > 0;
            var actAM = Infrastructure.ActivationHelper.IsAmActivated;
            var hidden = tProperty.Properties.WebApp_UserMenuHide.ListOfTrueValues;
            var customCommands = new List<CommandDesc>();
            // The apps check and the command fetch run inside a connection scope that is disposed
            // right afterwards. When apps are disabled, customCommands stays an empty list and the
            // position 4 loop below adds nothing.
            using (Infrastructure.Data.ConnectionScope.Get())
            {
                //zjisteni, zda jsou nasazene aplikace
                if (Apps.Apps.AreAppsEnabled)
                    customCommands = GetCustomCommands();
            }

            //Dochazka
            bool attendanceVisibility = !onlyTreeUser && actSD && tPerson.ShowAttendanceControl() && MenuItemHidden(hidden, "Attendance", true);
            // Attendance needs all of the following: a user who is not tree-only, the service desk
            // module activated, tPerson.ShowAttendanceControl returning true, and no 'Attendance'
            // key in the hidden list.
            var attendanceSite = new Site(
                Localization.Attendance,
                attendanceVisibility,
                actionName: "Index",
                controllerName: "Attendance",
                id: SiteIds.Attendance);
            Sites.Add(attendanceSite);

            //Tym
            bool myTeamVisibility = (Infrastructure.PersonPrincipal.Current != null) && !onlyTreeUser && Infrastructure.PersonPrincipal.CurrentPerson.IsTeamManager() && actSD && MenuItemHidden(hidden, "TeamManagement", true);
            // Team management also requires the current person to be a team manager. The && chain
            // stops at the first false operand, so the later checks are not evaluated once an
            // earlier one fails.
            var myTeamSite = new Site(
                Localization.MyTeam,
                myTeamVisibility,
                actionName: "Index",
                controllerName: "TeamManagement",
                id: SiteIds.TeamManagement);
            Sites.Add(myTeamSite);

            //Inventura
            bool assetCheckVisibility = MenuItemHidden(hidden, "MyAsset", true) && Infrastructure.ActivationHelper.IsInventoryAuditsActivated && AssetCheckController.GetInventoryOpened()
                && (onlyTreeUser || ((Infrastructure.PersonPrincipal.Current != null) && Infrastructure.ActivationHelper.IsAmActivated && Infrastructure.PersonPrincipal.Current.LocalIdentity.UserNodeId > 0));
            // Asset inventory shows when 'MyAsset' is not hidden, inventory audits are activated
            // and an inventory is open. On top of that it needs either a tree-only user, or a user
            // with AM activated and a positive UserNodeId. It shares the 'MyAsset' hide key with
            // the entrusted asset item, so hiding that key hides both.
            Sites.Add(new Site(
                Localization.AssetInventory,
                assetCheckVisibility,
                actionName: "Index",
                controllerName: "AssetCheck",
                id: SiteIds.AssetCheck,
                className: "Completed"));

            //majetek
            bool assetVisibility = MenuItemHidden(hidden, "MyAsset", true) && (onlyTreeUser || (Infrastructure.PersonPrincipal.Current != null && actAM && assigned));
            // Uses the same user condition as the inventory item but without the audit checks.
            // LinkParam adds a tab value of "asset" to the link to the Person Detail action.
            var MyAssetSite = new Site(
                Localization.MyEntrustedAsset,
                assetVisibility,
                actionName: "Detail",
                controllerName: "Person",
                id: SiteIds.MyAsset)
            {
                LinkParam = new { tab = "asset" }
            };
            Sites.Add(MyAssetSite);

            //moje dokumenty
            bool myDocumentsVisibility = MenuItemHidden(hidden, "MyDocuments", true) && (Infrastructure.PersonPrincipal.Current != null) && actAM && assigned && !onlyTreeUser && Infrastructure.ActivationHelper.IsElectronicHandoverFormsActivated;
            // My documents is the only personal item that also needs electronic handover forms
            // activated, and tree-only users never see it.
            var myDocumentsSite = new Site(
                Localization.MyDocuments,
                myDocumentsVisibility,
                actionName: "Index",
                controllerName: "MyDocuments",
                id: SiteIds.MyDocuments);
            Sites.Add(myDocumentsSite);

            //zobrazeni vlastniho menu
            foreach (var command in customCommands.Where(x => x.position == 4))
            {
                // Custom commands with position 4 belong to this menu. They carry no site id and
                // identify the command through appId. They are visible to users who are not
                // tree-only when either SD or AM is activated, and they are not checked against
                // the hide list.
                var customSite = new Site(
                    command.name,
                    (actSD || actAM) && !onlyTreeUser,
                    actionName: "CustomCommand",
                    controllerName: "CustomCommands",
                    className: "",
                    id: null,
                    appId: command.id);
                Sites.Add(customSite);
            }

            // Custom links from the user-menu property are placed after the commands and before
            // Settings and Logout, because the list order follows the order of the Add calls.
            Sites.AddRange(CustomLinks(API.Common.DbProperty.WebApp_UserMenu_Custom));

            //Nastaveni
            var setSite = new Site(
                Localization.Settings,
                !onlyTreeUser && MenuItemHidden(hidden, "Settings", true),
                actionName: "Settings",
                controllerName: "Person");
            Sites.Add(setSite);

            // Odhlášení
            bool logoutVisibility = Infrastructure.PersonPrincipal.Current != null && !onlyTreeUser && "forms".Equals(Infrastructure.PersonPrincipal.Current.LocalIdentity.AuthenticationType, StringComparison.CurrentCultureIgnoreCase) && MenuItemHidden(hidden, "Logout", true);
            // Logout appears only when the authentication type equals "forms" under a
            // case-insensitive current-culture comparison, so "Forms" also matches. Any other
            // authentication type gets no visible logout entry.
            var logoutSite = new Site(
                Localization.Logout,
                logoutVisibility,
                actionName: "Logout",
                controllerName: "Account");
            Sites.Add(logoutSite);

            #region Docházka

            // The attendance service is queried on every personal menu build, whether or not the
            // attendance item is visible. ShowStartBreak and IsBreakOn both receive the current
            // person's id.
            var attService = new Service.SD.Implementation.AttendanceService();

            AttendanceBreaksAreEnabled = attService.AreBreaksEnabled();
            AttendanceShowStartBreak = attService.ShowStartBreak(Infrastructure.PersonPrincipal.CurrentPersonId);
            AttendanceShowStopBreak = attService.IsBreakOn(Infrastructure.PersonPrincipal.CurrentPersonId);
            AttendanceBreakReasons = attService.GetBreakReasons();
            #endregion
        }

        /// <summary>
        /// Wraps the custom apps call so that an unavailable web service yields an empty list and
        /// the menu still builds. Any other exception is not caught and propagates out of the
        /// constructor.
        /// </summary>
        static List<CommandDesc> GetCustomCommands()
        {
            try
            {
                return API.SD.CustomApps.CustomGeneralCommands(new API.Common.Model.CustomApps.Requests.CustomGeneralCommandsRequest() { PersonId = Infrastructure.PersonPrincipal.CurrentPersonId });
            }
            catch (API.Common.Exceptions.CustomAppsWebServiceNotAvailableException)
            {
                return new List<CommandDesc>();
            }
        }

        /// <summary>
        /// The main menu holds a single News entry. It is visible only for users who are not
        /// tree-only, with SD activated, with 'News' not hidden under the MainMenuHide prefix and
        /// with at least one news item; the unread count is passed on as unReadCount.
        /// </summary>
        private void SetMainSites()
        {
            var hidden = tProperty.Properties.WebApp_MainMenuHide.ListOfTrueValues;

            // Novinky
            var newsSite = new Site(
                Localization.News,
                !Infrastructure.PersonPrincipal.Current.IsOnlyTreeUser &&  Infrastructure.ActivationHelper.IsSdActivated && MenuItemHidden(hidden, "News") && NewsToShow.NewsCount > 0,
                actionName: "Index",
                controllerName: "News",
                className: "Megaphone",
                unReadCount: NewsToShow.UnreadNewsCount);

            Sites.Add(newsSite);
        }

        /// <summary>
        /// Builds the service-desk top menu in order: fixed items, head custom links, position 1
        /// and 2 commands, tail custom links, then a More group holding secondary items, position 3
        /// commands and administration. actSD already includes the tree-only check, so every item
        /// guarded by it is hidden for tree-only users.
        /// </summary>
        private void SetSdSites()
        {
            var onlyTreeUser = Infrastructure.PersonPrincipal.Current.IsOnlyTreeUser;
            var actSD = !onlyTreeUser && Infrastructure.ActivationHelper.IsSdActivated;
            // actSDorAM gates every custom command in this menu. It is true when either module is
            // activated and the user is not tree-only.
            var actSDorAM = (Infrastructure.ActivationHelper.IsSdActivated || Infrastructure.ActivationHelper.IsAmActivated) && !onlyTreeUser;
            var userHideMenu = tProperty.Properties.WebApp_UserMenuHide.ListOfTrueValues;
            var hidden = tProperty.Properties.WebApp_MainMenuHide.ListOfTrueValues;
            var customCommands = new List<CommandDesc>();
            using (Infrastructure.Data.ConnectionScope.Get())
            {
                //zjisteni, zda jsou nasazene aplikace
                if (Apps.Apps.AreAppsEnabled)
                    customCommands = GetCustomCommands();
            }

            // Nástěnka
            var mainPageSite = new Site(
                Localization.MainPage,
                actSD,
                actionName: "Index",
                controllerName: "Main",
                id: SiteIds.Main,
                className: "Home");
            Sites.Add(mainPageSite);

            // Požadavky
            var requestsSite = new Site(
                Localization.Tickets,
                actSD && MenuItemHidden(hidden, "Tickets"),
                actionName: "Index",
                controllerName: "Tickets",
                id: SiteIds.Tickets,
                className: "Boards");
            Sites.Add(requestsSite);

            // Katalog služeb
            var catalogSite = new Site(
                Localization.ServiceCatalogue,
                actSD && MenuItemHidden(hidden, "NewTicket"),
                actionName: "SectionCatalog",
                controllerName: "NewTicket",
                id: SiteIds.NewTicket,
                className: "AppIconDefault");
            Sites.Add(catalogSite);

            // Objekty
            var assetSite = new Site(
                Localization.Objects,
                Infrastructure.PersonPrincipal.CurrentPerson.HaveAnyAMRole() && Infrastructure.ActivationHelper.IsAmActivated,
                actionName: "Index",
                controllerName: "Objects",
                id: SiteIds.Objects,
                className: "Devices4");
            Sites.Add(assetSite);

            // The top-level Software entry is added only when AM is active and SD is not, while
            // the Software entry inside More requires both. So with AM on and SD off only this
            // entry exists, and with both on only the More entry can show.
            if (Infrastructure.ActivationHelper.IsAmActivated && !Infrastructure.ActivationHelper.IsSdActivated)
            {
                // Software
                var softwareSite = new Site(
                    Localization.Software,
                    !onlyTreeUser && Infrastructure.PersonPrincipal.CurrentPerson.UserCanReadAnyLicenses(),
                    actionName: "Index",
                    controllerName: "Software",
                    className: "ServerProcesses",
                    id: SiteIds.Software);
                Sites.Add(softwareSite);
            }

            // Knowledge base configuration exists and key has value Kb=1
            var kb = ConfigurationManager.AppSettings["Kb"];
            // A missing Kb setting makes kb null, and the fallback value 1 keeps the knowledge
            // base hidden. A value of "1" compares equal and gives 0, which is what the visibility
            // test below requires.
            var kbCompare = kb?.CompareTo("1") ?? 1;

            var knowledgeBaseSite = new Site(
                Localization.KnowledgeBase,
                actSD && MenuItemHidden(hidden, "KnowledgeBase") && kbCompare == 0,
                actionName: "Index",
                controllerName: "KnowledgeBase",
                id: SiteIds.KnowledgeBase,
                className: "ReadingMode");
            Sites.Add(knowledgeBaseSite);

            // Head custom links come after the fixed items and before the custom commands, and the
            // tail links are appended after the commands.
            Sites.AddRange(CustomLinks(API.Common.DbProperty.WebApp_MainMenu_CustomHead));

            //zobrazeni ve vlastnim menu
            foreach (var command in customCommands.Where(x => x.position == 1))
            {
                // Position 1 and position 2 commands are both appended to the top-level list with
                // identical settings, position 1 first. A command without an icon falls back to
                // the LightningBolt class.
                var customSite = new Site(
                   command.name,
                   actSDorAM,
                   actionName: "CustomCommand",
                   controllerName: "CustomCommands",
                   className: String.IsNullOrEmpty(command.icon) ? "LightningBolt" : command.icon,
                   id: null,
                   appId: command.id);
                Sites.Add(customSite);
            }

            //zobrazeni v horni liste
            foreach (var command in customCommands.Where(x => x.position == 2))
            {
                var customSite = new Site(
                   command.name,
                   actSDorAM,
                   actionName: "CustomCommand",
                   controllerName: "CustomCommands",
                   className: String.IsNullOrEmpty(command.icon) ? "LightningBolt" : command.icon,
                   id: null,
                   appId: command.id);
                Sites.Add(customSite);
            }

            Sites.AddRange(CustomLinks(API.Common.DbProperty.WebApp_MainMenu_CustomTail));

            // Více
            var          moreSite        = new Site(Localization.More, true, className: "More");

            // The More group itself is created visible, and its children are collected in
            // SitesList. This News entry does not depend on the news count, unlike the News entry
            // in the main menu.
            moreSite.SitesList.Add(new Site(
                Localization.News,
                actSD && MenuItemHidden(hidden, "News"),
                actionName: "Index",
                controllerName: "News",
                id: SiteIds.News,
                className: "Megaphone"));

            moreSite.SitesList.Add(new Site(
                Localization.Software,
                !onlyTreeUser && Infrastructure.PersonPrincipal.CurrentPerson.UserCanReadAnyLicenses() && Infrastructure.ActivationHelper.IsAmActivated && Infrastructure.ActivationHelper.IsSdActivated,
                actionName: "Index",
                controllerName: "Software",
                id: SiteIds.Software,
                className: "ServerProcesses"));

            // Dokumenty
            moreSite.SitesList.Add(new Site(
               Localization.Documents,
               AMDocumentsController.UserCanReadAnyDocumentFolder() && Infrastructure.ActivationHelper.IsAmActivated,
               actionName: "Index",
               controllerName: "AMDocuments",
               id: SiteIds.Documents,
               className: "DocumentSet"));

            // dotazy
            moreSite.SitesList.Add(new Site(
               Localization.DataQueries,
               !onlyTreeUser && Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.CanReadAnyNonHiddenDataQueries(),
               actionName: "Result",
               controllerName: "DataQuery",
               id: SiteIds.DataQuery,
               className: "QueryList"));

            // deník aplikací
            moreSite.SitesList.Add(new Site(
               Localization.Diary,
               actSD && Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionAnyRole(),
               actionName: "Index",
               controllerName: "Diary",
               id: SiteIds.Diary,
               className: "Dictionary"));

            //"Správa šablon", 
            bool isSomeSectionManager = Infrastructure.PersonPrincipal.Current != null && actSD && (tPerson.IsAnySectionManager(Infrastructure.PersonPrincipal.CurrentPersonId) || tPerson.IsAnySectionOperator(Infrastructure.PersonPrincipal.CurrentPersonId) || tPerson.IsAnySectionSolver(Infrastructure.PersonPrincipal.CurrentPersonId));
            // Ticket templates show for a user who is manager, operator or solver of any section,
            // each checked with the current person id. The null check on Current and actSD are
            // evaluated first, so tPerson is not queried when either fails.
            moreSite.SitesList.Add(new Site(
                Localization.TicketTemplates,
                isSomeSectionManager,
                actionName: "Index",
                controllerName: "TicketTemplates",
                id: SiteIds.TicketTemplates,
                className: "ChartTemplate"));

            //zobrazeni ve skrytem poli menu
            foreach (var command in customCommands.Where(x => x.position == 3))
            {
                // Position 3 commands go into the More group instead of the top-level list.
                var customSite = new Site(
                    command.name,
                    actSDorAM,
                    actionName: "CustomCommand",
                    controllerName: "CustomCommands",
                    className: String.IsNullOrEmpty(command.icon) ? "LightningBolt" : command.icon,
                    id: null,
                    appId: command.id);
                moreSite.SitesList.Add(customSite);
            }

            // Administration
            moreSite.SitesList.Add(new Site(
               Localization.Administration,
               Infrastructure.PersonPrincipal.CurrentPerson.HasAccessToAdministration(),
               actionName: "Index",
               controllerName: "Administration",
               className: "Settings"));

            // When no child is Active, the More entry is left out entirely instead of being added
            // as hidden.
            if (moreSite.SitesList.Any(x => x.Active))
            {
                Sites.Add(moreSite);
            }
        }

        /// <summary>
        /// Builds the administration menu from role flags computed once at the start. It adds
        /// top-level entries for users, groups, organizations and system tools, plus two groups
        /// whose ChildList holds ChildSite entries. A group is added only when its module is
        /// activated, and the group's own visibility is computed on its own, not from its
        /// children's flags.
        /// </summary>
        private void SetAdminSites()
        {
            bool isSuperUser = Infrastructure.PersonPrincipal.CurrentPerson.IsAdmin();
            bool isAMAdmin = Infrastructure.PersonPrincipal.CurrentPerson.IsSettingsManager();
            bool isSDAdmin = Infrastructure.PersonPrincipal.CurrentPerson.IsSectionAdmin();
            bool isContactAdmin = Infrastructure.PersonPrincipal.CurrentPerson.IsContactManager();

            bool userCanModifyProtocolTemplateAndServiceAssist = Infrastructure.PersonPrincipal.CurrentPerson.UserCanModifyAnyTemplates();
            // userCanModifyLinkType holds the SETTINGS_EDIT_ASSET global role,
            // userCanModifyCreateEditDeleteObjects the SW_MODIFY_LICENSE role, and
            // userCanModifyInventorize the INVENTORY_AUDIT_MANAGING role; each is reused by
            // several entries below.
            bool userCanModifyLinkType = Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.SETTINGS_EDIT_ASSET);
            bool userCanModifyCreateEditDeleteObjects = Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.SW_MODIFY_LICENSE);
            bool userCanModifyInventorize = Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.INVENTORY_AUDIT_MANAGING);

            // False whenever inventory audits are not activated. Otherwise it is true for a user
            // with the SW_MODIFY_LICENSE, INVENTORY_AUDIT_READ or
            // INVENTORY_SPECIFIC_PLACE_ASSIGNED global role.
            var userCanModifyInventAuditorOrSpecificPlaceEditor = Infrastructure.ActivationHelper.IsInventoryAuditsActivated && (userCanModifyCreateEditDeleteObjects
                                 || Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.INVENTORY_AUDIT_READ)
                                 || Infrastructure.PersonPrincipal.CurrentPerson.HaveGlobalRole(API.Common.Model.Database.RoleBehavior.BehaviorId.INVENTORY_SPECIFIC_PLACE_ASSIGNED));

            // Users and Organizations share the same condition. They are the only entries, besides
            // the always-visible BackToApp, that a contact manager with no other role can see.
            var usersSite = new Site(
                Localization.Users,
                isSuperUser || isAMAdmin || isContactAdmin,
                actionName: "Index",
                controllerName: "Users",
                id: SiteIds.Users,
                className: "Contact");
            Sites.Add(usersSite);

            var groupsSite = new Site(
                Localization.Groups,
                isSuperUser || isAMAdmin,
                actionName: "Index",
                controllerName: "Groups",
                id: SiteIds.Groups,
                className: "People");
            Sites.Add(groupsSite);

            if (Infrastructure.ActivationHelper.IsAmActivated)
            {
                // The Asset Management group has no controller or action of its own, only a
                // className, and acts as the parent of the ChildSite entries added to its
                // ChildList.
                var amSite = new Site(
                    Localization.AssetManagement,
                    isSuperUser || userCanModifyLinkType || userCanModifyInventAuditorOrSpecificPlaceEditor || isAMAdmin,
                    className: "Devices4");
                // Object templates is the only child that also admits users who can modify any
                // templates.
                amSite.ChildList.Add(new ChildSite(Localization.ObjectTemplates,
                    isSuperUser || userCanModifyCreateEditDeleteObjects || isAMAdmin || userCanModifyProtocolTemplateAndServiceAssist,
                    actionName: "Index",
                    controllerName: "ObjectTemplates",
                    id: SiteIds.Objects));
                amSite.ChildList.Add(new ChildSite(Localization.PropertyDefinitions,
                    isSuperUser || userCanModifyCreateEditDeleteObjects || isAMAdmin,
                    actionName: "Index",
                    controllerName: "PropertyDefinitions",
                    id: SiteIds.PropertyDefinitions));
                amSite.ChildList.Add(new ChildSite(Localization.PrintReportTemplates,
                    isSuperUser || userCanModifyCreateEditDeleteObjects || isAMAdmin,
                    actionName: "Index",
                    controllerName: "PrintReportTemplates",
                    id: SiteIds.PrintReportTemplates));
                amSite.ChildList.Add(new ChildSite(Localization.DetectProfiles,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "DetectProfiles",
                    id: SiteIds.DetectProfiles));
                // When the SaaS hide setting is on, the Servers child is not added at all, rather
                // than being added with visibility false.
                if (!API.Common.DbProperty.SaaS_HideSettings)
                {
                    amSite.ChildList.Add(new ChildSite(Localization.Servers,
                        isSuperUser || isAMAdmin,
                        actionName: "Index",
                        controllerName: "Servers",
                        id: SiteIds.Servers));
                }
                amSite.ChildList.Add(new ChildSite(Localization.DocumentFolders,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "DocumentFolders",
                    id: SiteIds.DocumentFolders));
                amSite.ChildList.Add(new ChildSite(Localization.SoftwareLicenseSecurity,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "SoftwareLicenseSecurity",
                    id: SiteIds.SoftwareLicenseSecurity));
                amSite.ChildList.Add(new ChildSite(Localization.ObjectsIcons,
                    isSuperUser || userCanModifyCreateEditDeleteObjects || isAMAdmin,
                    actionName: "Index",
                    controllerName: "AMIcons",
                    id: SiteIds.AMIcons));
                amSite.ChildList.Add(new ChildSite(Localization.SoftwareProfiles,
                    isSuperUser  || userCanModifyLinkType || isAMAdmin,
                    actionName: "Index",
                    controllerName: "SWProfiles",
                    id: SiteIds.SWProfiles));
                // Link types exist only when configuration management is activated. This is the
                // only child that uses the INVENTORY_AUDIT_MANAGING flag.
                if (Infrastructure.ActivationHelper.IsConfigurationManagementActivated)
                {
                    amSite.ChildList.Add(new ChildSite(Localization.LinkTypesObjects,
                        isSuperUser || userCanModifyCreateEditDeleteObjects || userCanModifyInventorize || isAMAdmin,
                        actionName: "Index",
                        controllerName: "LinkTypes",
                        id: SiteIds.LinkTypes));
                }
                amSite.ChildList.Add(new ChildSite(Localization.Settings,
                    isSuperUser || userCanModifyInventAuditorOrSpecificPlaceEditor || isAMAdmin,
                    actionName: "Index",
                    controllerName: "SettingsAM",
                    id: SiteIds.SettingsAM));

                Sites.Add(amSite);
            }

            // The Service Desk group is added only when SD is activated. Section admins see
            // services, SLA, processes and opening hours, while approval schemes, received message
            // rules and settings need a superuser or settings manager.
            if (Infrastructure.ActivationHelper.IsSdActivated)
            {
                var sdSite = new Site(
                    Localization.ServiceDesk,
                    isSuperUser || isSDAdmin || isAMAdmin,
                    className: "Boards");
                sdSite.ChildList.Add(new ChildSite(Localization.Services,
                    isSuperUser || isSDAdmin || isAMAdmin,
                    actionName: "Index",
                    controllerName: "Sections",
                    id: SiteIds.Sections));
                sdSite.ChildList.Add(new ChildSite(Localization.SLA,
                    isSuperUser || isSDAdmin || isAMAdmin,
                    actionName: "Index",
                    controllerName: "Slas",
                    id: SiteIds.Slas));
                sdSite.ChildList.Add(new ChildSite(Localization.Processes,
                    isSuperUser || isSDAdmin || isAMAdmin,
                    actionName: "Index",
                    controllerName: "Processes",
                    id: SiteIds.Processes));
                sdSite.ChildList.Add(new ChildSite(Localization.OpeningHours2,
                    isSuperUser || isSDAdmin || isAMAdmin,
                    actionName: "Index",
                    controllerName: "OpeningHours",
                    id: SiteIds.OpeningHours));
                sdSite.ChildList.Add(new ChildSite(Localization.ApprovalSchemes,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "ApprovalSchemes",
                    id: SiteIds.ApprovalSchemes));
                sdSite.ChildList.Add(new ChildSite(Localization.ReceivedMessageRules,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "ReceivedMessageRules",
                    id: SiteIds.ReceivedMessageRules));
                sdSite.ChildList.Add(new ChildSite(Localization.Settings,
                    isSuperUser || isAMAdmin,
                    actionName: "Index",
                    controllerName: "SettingsSD",
                    id: SiteIds.SettingsSD));
                Sites.Add(sdSite);
            }

            var organizationsSite = new Site(
                Localization.Organizations,
                isSuperUser || isAMAdmin || isContactAdmin,
                actionName: "Index",
                controllerName: "Organizations",
                id: SiteIds.Organizations,
                className: "EMI");
            Sites.Add(organizationsSite);

            var otherSite = new Site(
                Localization.CustomItems,
                isSuperUser || isAMAdmin,
                actionName: "Index",
                controllerName: "CustomItems",
                id: SiteIds.CustomItems,
                className: "Rename");
            Sites.Add(otherSite);

            var appssSite = new Site(
                Localization.Application,
                isSuperUser || Infrastructure.PersonPrincipal.CurrentPerson.IsCustomApplicationsManager(),
                actionName: "Index",
                controllerName: "Applications",
                id: SiteIds.Applications,
                className: "WebAppBuilderFragment");
            Sites.Add(appssSite);

            var dataQueriesSite = new Site(
               Localization.DataQueries,
               isSuperUser || isAMAdmin,
               actionName: "Index",
               controllerName: "DataQueries",
               id: SiteIds.DataQueries,
               className: "QueryList");
            Sites.Add(dataQueriesSite);

            //Periodicke upozorneni
            var periodicalAlertsSite = new Site(
                Localization.PeriodicAlerts,
                isSuperUser && !API.Common.DbProperty.WA_PeriodicAlerts_ManagedOnlyByProvider,
                actionName: "Index",
                controllerName: "PeriodicAlerts",
                id: SiteIds.PeriodicAlerts,
                className: "Ringer");
            Sites.Add(periodicalAlertsSite);

            var systemSettingsSite = new Site(
                Localization.Settings,
                isSuperUser || isAMAdmin,
                actionName: "Index",
                controllerName: "Settings",
                id: SiteIds.Settings,
                className: "Settings");
            Sites.Add(systemSettingsSite);

            var licenseSite = new Site(
                Localization.License,
                isSuperUser || isAMAdmin,
                actionName: "Index",
                controllerName: "License",
                id: SiteIds.License,
                className: "Permissions");
            Sites.Add(licenseSite);

            // Database maintenance is limited to superusers with no further condition.
            var dbMaintenanceSite = new Site(
            Localization.DbMaintenance,
                isSuperUser,
                actionName: "Index",
                controllerName: "DbMaintenance",
                id: SiteIds.DbMaintenance,
                className: "Repair");
            Sites.Add(dbMaintenanceSite);

            // Back to app is always visible and closes the admin list, so every admin menu has at
            // least this one visible entry.
            var backToAppSite = new Site(
                Localization.BackToApp,
                true,
                actionName: "Index",
                controllerName: "Home",
                className: "NavigateBack");
            Sites.Add(backToAppSite);
        }

        /// <summary>
        /// Parses a property value of semicolon-separated entries, each made of a comma-separated
        /// name, URL and optional icon class, into visible Site entries with a custom URL. For
        /// example, "Wiki,/wiki;Bad" yields one site named Wiki, because "Bad" has fewer than two
        /// parts and is skipped.
        /// </summary>
        private List<Site> CustomLinks(string list)
        {
            var sites = new List<Site>();
            try
            {
                // A null list propagates null through the conditional operators and returns the
                // empty list. Empty segments from doubled or trailing semicolons are filtered out.
                var listSplitted = list?.Split(';')?.Where(x => !String.IsNullOrEmpty(x));
                if (listSplitted == null)
                    return sites;

                foreach (var item in listSplitted)
                {
                    // Double quotes are stripped from every part, so quoted names or URLs lose
                    // their quotes. A comma inside a name or URL splits it into separate parts.
                    var split = item.Split(',')?.Select(x => x.Replace("\"", ""))?.ToList();
                    if (split?.Count >= 2)
                    {
                        var name = split[0];
                        var url = split[1];

                        // Any URL containing "www" or "://" is kept as given, and anything else is
                        // made relative to the application. For "/wiki" with virtual path "/app"
                        // the result is "/app/wiki"; with virtual path "/", TrimEnd leaves an
                        // empty string and the result is "/wiki".
                        if (!url.Contains("www") && !url.Contains("://"))
                        {
                            url = url.TrimStart('/');
                            url = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + "/" + url;
                        }

                        // An icon class is taken only when there are exactly three parts. Two
                        // parts, or four or more, fall back to LightningBolt, and any extra parts
                        // are ignored.
                        var iconClass = (split.Count == 3) ? split[2] : "LightningBolt";

                        var newSite = new Site(
                            name,
                            visibility: true,
                            className: iconClass,
                            customUrl: url);

                        sites.Add(newSite);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception stops parsing and returns the sites built so far. The failing
                // entry and all later entries are dropped, but the menu still builds.
                return sites;
            }

            return sites;
        }

        /// <summary>
        /// Returns true when the item is not in the hidden list, so callers can AND the result
        /// straight into a visibility flag. The key is built from the prefix that oldUserMenu
        /// selects: site "Tickets" with false gives "WebApp.MainMenuHide.Tickets", and
        /// List.Contains must match it exactly, including case.
        /// </summary>
        private bool MenuItemHidden(List<string> hiddenSites, string site, bool oldUserMenu = false)
        {
            return !(hiddenSites.Contains("WebApp." + (oldUserMenu ? "UserMenuHide" : "MainMenuHide") + "." + site));
        }
    }
}
