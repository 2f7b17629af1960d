/*
 * Holds the text and routing data for a link (action, controller and route values), plus an
 * optional literal Url; the constructors only copy their arguments.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class KnowledgeAction
    {
        public string Action { get; set; }
        public string Controller { get; set; }
        public object RouteVariables { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public KnowledgeAction (string text, string action, string controller, object routeVariables)
        {
            Text = text;
            Controller = controller;
            RouteVariables = routeVariables;
            Action = action;
        }
        public KnowledgeAction(string text, string action, string controller, object routeVariables, string url)
        {
            Text = text;
            Controller = controller;
            RouteVariables = routeVariables;
            Action = action;
            Url = url;
        }
        /// <summary>
        /// Leaves every property null for the caller to set.
        /// </summary>
        public KnowledgeAction()
        {
        }
    }
}
