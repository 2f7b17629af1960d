/*
 * Extensions for UrlHelper. Static resolves a content path and appends query parameters to it. The
 * DefaultAction overloads build URLs through the route named "Default", adding action, and
 * controller when one is given, to a copy of the caller's route values.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class UrlHelperExtensions
    {
        /// <summary>
        /// The properties of parameters, or none when it is null, become name=value pairs. A null
        /// or empty baseUrl is returned unchanged. For an app at "/app", "~/css/site.css" with new
        /// { v = 3, q = "a b" } gives "/app/css/site.css?v=3&amp;q=a+b".
        /// </summary>
        public static string Static(this UrlHelper urlHelper, string baseUrl, object parameters)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                return baseUrl;
            }

            RouteValueDictionary parametersDict = null;

            if (parameters != null)
            {
                parametersDict = new RouteValueDictionary(parameters);
            }
            else
            {
                parametersDict = new RouteValueDictionary();
            }

            // flag is true only while the next separator must be '?', that is, while baseUrl had
            // no query string and no parameter has been written yet.
            bool flag = baseUrl.IndexOf('?') == -1;

            string path = urlHelper.Content(baseUrl);

            foreach (var parameterName in parametersDict.Keys)
            {
                if (flag)
                {
                    path += "?";
                }
                else
                {
                    path += "&";
                }

                // Names are written unencoded, values are URL-encoded, and a null value leaves
                // "name=" with nothing after it.
                path = path + parameterName + "=";
                object parameterValue = parametersDict[parameterName];

                if (parameterValue != null)
                {
                    path += HttpUtility.UrlEncode(parameterValue.ToString());
                }

                flag = false;
            }

            return path;
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName)
        {
            // With no controller value, routing takes the controller from the current request's
            // route values.
            return urlHelper.RouteUrl("Default", new { action = actionName });
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, object routeValues)
        {
            // The values are copied into a new dictionary. Add throws ArgumentException when
            // routeValues already has an "action" key.
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);

            return urlHelper.RouteUrl("Default", values);
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, string controllerName)
        {
            return urlHelper.RouteUrl("Default", new { action = actionName, controller = controllerName });
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, RouteValueDictionary routeValues)
        {
            // Copying leaves the caller's dictionary unchanged by the keys added below.
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);

            return urlHelper.RouteUrl("Default", values);
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, string controllerName, object routeValues)
        {
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);
            // Add throws here if routeValues already contains "controller".
            values.Add("controller", controllerName);

            return urlHelper.RouteUrl("Default", values);
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);
            values.Add("controller", controllerName);

            return urlHelper.RouteUrl("Default", values);
        }


        public static string DefaultAction(this UrlHelper urlHelper, string actionName, string controllerName, object routeValues, string protocol)
        {
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);
            values.Add("controller", controllerName);

            // Giving a protocol makes RouteUrl return an absolute URL with that scheme.
            return urlHelper.RouteUrl("Default", values, protocol);
        }

        public static string DefaultAction(this UrlHelper urlHelper, string actionName, string controllerName, RouteValueDictionary routeValues, string protocol, string hostName)
        {
            var values = new RouteValueDictionary(routeValues);
            values.Add("action", actionName);
            values.Add("controller", controllerName);

            // Together with protocol, hostName sets the host of the absolute URL in place of the
            // current request's host.
            return urlHelper.RouteUrl("Default", values, protocol, hostName);
        }
    }
}
