using System.Web.Mvc;
using System.Web.Routing;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Handler requests such as WebResource.axd are left to ASP.NET and never reach MVC.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Registered before the generic Ticket route; routes are matched in registration order
            // and the first match wins.
            routes.MapRoute(
                "TicketApprove", // Route name
                "Ticket/Approve/{approvalItemId}", // URL with parameters
                new {controller = "Ticket", action = "Approve"}, // Parameter defaults
                new {approvalItemId = @"^[0-9]+$"} // parameter = regex constraints
            );
            // The numeric constraint lets "Ticket/Create" and the like fall through to the Default
            // route.
            routes.MapRoute(
                "Ticket", // Route name
                "Ticket/{id}", // URL with parameters
                new { controller = "Ticket", action = "Index" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Act", // Route name
                "Act/{id}", // URL with parameters
                new { controller = "Act", action = "Index" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Knowledge", // Route name
                "Knowledge/{id}", // URL with parameters
                new { controller = "Knowledge", action = "Index" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            // Created here but added to the table further down, after the Custom route.
            var legacyTicketDetailRoute = new Route("HdTicket.aspx", new RouteValueDictionary(new { action = "Index", controller = "Ticket" }),
                new RouteValueDictionary(), new RouteValueDictionary(), new LegacyTicketRouteHandler());
            routes.MapRoute(
                "TicketIPLegacy", // Route name
                "Ticket/CompactDetail/{id}", // URL with parameters
                new { controller = "Ticket", action = "Index" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            // Sends old Article.aspx links through its own handler to the knowledge base redirect
            // action.
            var legacyKnowledgeRoute = new Route("Article.aspx", new RouteValueDictionary(new { action = "RedirectToArticleFromSDPortal", controller = "KnowledgeBase" }),
                new RouteValueDictionary(), new RouteValueDictionary(), new LegacyKBRouteHandler());
            // Each segment allows only letters, digits, hyphen and underscore; ownAction defaults
            // to "Index".
            var customRoute = new Route("Custom/{directory}/{form}/{ownAction}", new RouteValueDictionary(new { ownAction = "Index" }),
                new RouteValueDictionary(new { form = @"^[A-Za-z0-9\-_]+$", directory = @"^[A-Za-z0-9\-_]+$", ownAction = @"^[A-Za-z0-9\-_]+$" }),
                new RouteValueDictionary(new { custom = true }), // default
                new Infrastructure.Custom.RouteHandler());
            // Order matters: these three are checked before the numeric routes below and the
            // Default route.
            routes.Add(customRoute);
            routes.Add(legacyTicketDetailRoute);
            routes.Add(legacyKnowledgeRoute);
            routes.MapRoute(
                "Node", // Route name
                "Node/{id}", // URL with parameters
                new {controller = "Node", action = "Index"}, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Object", // Route name
                "Object/{id}", // URL with parameters
                new { controller = "Object", action = "Index" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "News", // Route name
                "News/{id}", // URL with parameters
                new { controller = "News", action = "ShowNews" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "DataQuery", // Route name
                "DataQuery/{id}", // URL with parameters
                new { controller = "DataQuery", action = "Result" }, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "ProviderNews", // Route name
                "ProviderNews/{id}", // URL with parameters
                new { controller = "ProviderNews", action = "Index" }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            // Optional docName lets download URLs end in a readable file name, e.g.
            // "Document/Get/42/report.pdf".
            routes.MapRoute(
                "DocumentWithName", // Route name
                "Document/Get/{id}/{docName}", // URL with parameters
                new { controller = "Document", action = "Get", docName = UrlParameter.Optional }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Process", // Route name
                "Process/{id}", // URL with parameters
                new { controller = "Process", action = "Index" }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Product", // Route name
                "Product/{id}", // URL with parameters
                new {controller = "Product", action = "Index"}, // Parameter defaults
				new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "Sla", // Route name
                "Sla/{slaId}", // URL with parameters
                new {controller = "Sla", action = "Index"}, // Parameter defaults
                new { slaId = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "OpeningHour", // Route name
                "OpeningHour/{id}", // URL with parameters
                new { controller = "OpeningHour", action = "Index" }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "CustomItem", // Route name
                "CustomItem/{id}", // URL with parameters
                new { controller = "CustomItem", action = "Index" }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            routes.MapRoute(
                "ApprovalScheme", // Route name
                "ApprovalScheme/{id}", // URL with parameters
                new { controller = "ApprovalScheme", action = "Index" }, // Parameter defaults
                new { id = @"^[0-9]+$" } // parameter = regex constraints
            );
            // Route values stay tied to EditState, with processId fixed at 0 since the URL carries
            // no process id.
            routes.MapRoute(
                "ProcessState", // Route name
                "Process/EditState/{stateId}", // URL with parameters
                new { controller = "Process", action = "EditState", processId = 0 }, // Parameter defaults
                new { stateId = @"^[0-9]+$" } // parameter = regex constraints
            );
            // Catch-all route; it must stay last or it would shadow every specific route above.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}", // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional } // Parameter defaults
            );
        }
    }
}
