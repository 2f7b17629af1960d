/*
 * Plain data holders for navigation menu entries: Site is a top-level entry, ChildSite is a
 * submenu item, and SiteIds gathers the string ids for pages. Both Site constructors end in the
 * first one, which creates empty ChildList and SitesList, so callers can add to them straight
 * away. The optional-argument overloads take the same values in a different order and map them
 * onto the full constructors.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class Site
    {
        public string Text { get; set; }

        public bool Active { get; set; }

        public string Action { get; set; }

        public string Controller { get; set; }

        /// <summary>
        /// No constructor sets this, so it stays null unless assigned.
        /// </summary>
        public object LinkParam { get; set; }

        public string SiteId { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Also left null by the constructors; only Icon is filled from the arguments.
        /// </summary>
        public string IconUrl { get; set; }

        /// <summary>
        /// Defaults to 0; the optional-argument overload fills it from unReadCount.
        /// </summary>
        public int Count { get; set; }

        public List<ChildSite> ChildList { get; set; }

        public List<Site> SitesList { get; set; }
        /// <summary>
        /// Stays 0 unless a custom command id is passed; the optional-argument overload fills it
        /// from appId.
        /// </summary>
        public int CustomGeneralCommandId { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// A positional call with exactly six arguments binds here rather than to the
        /// optional-argument overload, because C# prefers the candidate that needs no defaults. So
        /// the fifth argument is the site id and the sixth the icon, whereas the overload expects
        /// className fifth and id sixth. Named arguments avoid that mix-up.
        /// </summary>
        public Site(string text, bool active, string action, string controller, string siteId, string icon, int customGeneralCommandId = 0, string url = null, int count = 0)
        {
            this.Text = text;
            this.Active = active;
            this.Action = action;
            this.Controller = controller;
            this.Icon = icon;
            this.Count = count;
            this.CustomGeneralCommandId = customGeneralCommandId;
            this.Url = url;
            this.SiteId = siteId;

            this.ChildList = new List<ChildSite>();
            this.SitesList = new List<Site>();
        }

        /// <summary>
        /// An entry by its visibility (Active: hidden entries stay in the list): the action or the custom url
        /// (customUrl) it opens, its icon class (className), page id, custom command (appId) and unread count.
        /// </summary>
        public Site(string text, bool visibility, string actionName = null, string controllerName = null, string className = null, string id = null, int appId = 0, int unReadCount = 0, string customUrl = null)
            : this(text, visibility, actionName, controllerName, id, className, appId, customUrl, unReadCount)
        {
        }
    }

    /// <summary>
    /// Submenu item kept in Site.ChildList; unlike Site it has no icon, count or url.
    /// </summary>
    public class ChildSite
    {
        public string Text { get; set; }

        public bool Active { get; set; }

        public string Action { get; set; }

        public string Controller { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// A call with all five arguments and a plain bool binds here. Calls with fewer arguments
        /// go to the bool? overload, which turns null into true, so an item is visible unless false
        /// is passed.
        /// </summary>
        public ChildSite(string text, bool active, string action, string controller, string siteId)
        {
            this.Text = text;
            this.Active = active;
            this.Action = action;
            this.Controller = controller;
            this.SiteId = siteId;
        }

        /// <summary>
        /// A submenu item by its visibility (Active).
        /// </summary>
        public ChildSite(string text, bool? visibility, string actionName = null, string controllerName = null, string id = null)
            : this(text, visibility ?? true, actionName, controllerName, id)
        {
        }
    }

    /// <summary>
    /// Every value below is a distinct string, so each id names one page.
    /// </summary>
    public static class SiteIds
    {
        //HD
        public static string NewTicket = "newTicket";
        public static string Tickets = "tickets";
        public static string TeamManagement = "teamManagement";
        public static string KnowledgeBase = "knowledgeBase";
        public static string Attendance = "attendance";
        public static string MonthBill = "monthBill";
        public static string News = "news";
        public static string Node = "node";
        public static string MyAsset = "myAsset";
        public static string MyDocuments = "myDocuments";
        public static string CustomGeneralCommand = "customGeneralCommand";
        public static string Diary = "diary";

        //HD-Admin
        public static string TicketTemplates = "ticketTemplates";
        public static string Users = "users";
        public static string Sections = "sections";
        public static string Processes = "processes";
        public static string Groups = "groups";
        public static string Organizations = "organizations";
        public static string OpeningHours = "openingHours";
        public static string License = "license";
        public static string DbMaintenance = "dbMaintenance";
        public static string Settings = "settings";
        public static string ReceivedMessageRules = "receivedMessageRules";
        public static string Slas = "slas";
        public static string SettingsSD = "settingsSD";
        public static string ApprovalSchemes = "approvalSchemes";
        public static string CustomItems = "customItems";

        //AM-Admin
        public static string SettingsAM = "settingsAM";
        public static string SWProfiles = "swProfiles";
        public static string ObjectTemplates = "objectTemplates";
        public static string Servers = "servers";
        public static string AssetCheck = "assetCheck";
        public static string DetectProfiles = "detectProfiles";
        public static string PeriodicAlerts = "periodicAlerts";
        public static string PrintReportTemplates = "printReportTemplates";

        //AM
        public static string Main = "main";
        public static string SoftwareLicenseSecurity = "softwareLicenseSecurity";
        public static string Objects = "objects";
        public static string Applications = "applications";
        public static string Application = "application";
        public static string Scripts = "scripts";
        public static string Script = "script";
        public static string DocumentFolders = "documentFolders";
        public static string LinkTypes = "linkTypes";
        public static string LinkType = "linkType";
        /// <summary>
        /// These ids start with a capital letter, unlike the camelCase ones above. Ordinary string
        /// equality is case-sensitive, so a comparison must use the exact spelling.
        /// </summary>
        public static string AMIcons = "AMIcons";
        public static string PropertyDefinitions = "PropertyDefinitions";
        public static string PropertyDefinition = "PropertyDefinition";
        public static string Documents = "Documents";
        public static string DataQueries = "DataQueries";
        public static string DataQuery = "DataQuery";
        public static string SoftwareLicense = "SoftwareLicense";
        public static string SoftwareLicenses = "SoftwareLicenses";
        public static string Products = "Products";
        public static string Software = "Software";
    }
}
