using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class GridFactory
    {
        public static void Register(WebGrid grid)
        {
        }

        /// <summary>
        /// Builds a grid from a type name; returns null for names that are not WebGrid types.
        /// </summary>
        public static WebGrid Create(string className, int personId, Dictionary<string, string> additionalParams = null)
        {
            if (additionalParams == null)
                additionalParams = new Dictionary<string, string>();

            // Type.GetType returns null for an unknown name, and IsAssignableFrom returns false
            // for null, so that case also yields null.
            var type = Type.GetType(className);
            if (!typeof(WebGrid).IsAssignableFrom(type))
                return null;

            var atts = type.GetCustomAttribute<Infrastructure.Attributes.AccessAuthorizeAttribute>(false) ?? type.GetCustomAttribute<Infrastructure.Attributes.AccessAuthorizeAttribute>();
            // Role check runs before the grid is constructed, with the grid's own roles where it names them (a grid
            // whose base names others too has two); types without the attribute skip it.
            atts?.CheckRoles();

            WebGrid grid = (WebGrid)Activator.CreateInstance(type, new object[] { additionalParams });
            // statestring is removed so the grid's parameters do not keep it; it is passed to
            // LoadState instead, null when absent.
            if (additionalParams.TryGetValue("statestring", out string statestring))
                additionalParams.Remove("statestring");
            grid.LoadState(personId, statestring);
            return grid;
        }
    }
}
