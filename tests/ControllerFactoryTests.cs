using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// MVC must find exactly one controller for each name the routes and links use: the web app's
    /// ControllerFactory (Infrastructure/Custom/ControllerFactory.cs) looks controllers up by simple type name.
    /// </summary>
    public class ControllerFactoryTests
    {
        // Controller names from RouteConfig and from literal controller names in Url.Action, RedirectToAction,
        // Command and Site links (and the "Error" route value of ErrorHelper), for the controllers that are in
        // the build. Extend as more controllers compile.
        static readonly string[] Names =
        {
            "Error", "AMDocument", "AMDocuments", "Account", "Act", "Administration", "Application", "Applications",
            "ApprovalScheme", "AssetCheck", "Attendance", "CustomCommands", "CustomItem", "CustomItems",
            "DataQueries", "DataQuery", "DbMaintenance", "DetectProfile", "DetectProfiles", "Diary", "Document",
            "Feedback", "Home", "ImportCSV", "Knowledge", "KnowledgeBase", "LinkDiagram", "Main", "MyAsset",
            "MyDocuments", "NewTicket", "Node", "Object", "Objects", "OpeningHour", "Organization", "Organizations",
            "OutlookAddin", "PeriodicAlert", "PeriodicAlerts", "Person", "PopupEmpty", "PrintReportTemplate",
            "PrintReportTemplates", "Process", "Product", "PropertyDefinition", "ReceivedMessageRule",
            "RequesterSearch", "Rights", "SWProfile", "SWProfiles", "Scripts", "Section", "Sections", "Server",
            "SettingsAM", "SettingsSD", "Sla", "SlaAlertRules", "Slas", "Software", "SoftwareLicense",
            "SoftwareLicenses", "TeamManagement", "Ticket", "TicketTemplate", "TicketTemplates", "Tickets", "User",
            "Users"
        };

        class NoHttpContext : HttpContextBase { }

        [Fact]
        public void EachLinkedControllerNameGivesOneController()
        {
            var web = Assembly.Load("Mimerex.ServiceDesk.ServiceDeskWebApp");
            Type[] types;
            try { types = web.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var controllers = types.Where(t => typeof(IController).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
            Assert.Empty(controllers.GroupBy(t => t.Name).Where(g => g.Count() > 1).Select(g => g.Key));

            // GetControllerType is protected: it is called through reflection while ControllerFactory.cs is not
            // in the build yet; until then only the single controller type is checked.
            var factoryType = web.GetType("Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ControllerFactory");
            var factory = factoryType == null ? null : Activator.CreateInstance(factoryType);
            var getControllerType = typeof(DefaultControllerFactory).GetMethod("GetControllerType", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var name in Names)
            {
                var controller = Assert.Single(controllers, t => t.Name == name + "Controller");
                if (factory != null)
                    Assert.Same(controller, getControllerType.Invoke(factory, new object[] { new RequestContext(new NoHttpContext(), new RouteData()), name }));
            }
        }
    }
}
