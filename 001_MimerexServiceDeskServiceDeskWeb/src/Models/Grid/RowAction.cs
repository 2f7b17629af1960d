/*
 * Holds one grid row action's command, caption, optional parameters object and classes, settable
 * through properties or through one constructor.
 */
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class RowAction
    {
        public string Command { get; set; }
        public string Caption { get; set; }
        public Object Parameters { get; set; }
        public string Classes { get; set; }

        public RowAction() { }

        /// <summary>
        /// When omitted, parameters and classes stay null.
        /// </summary>
        public RowAction(string command, string caption, object parameters = null, string classes = null)
        {
            this.Command = command;
            this.Caption = caption;
            this.Parameters = parameters;
            this.Classes = classes;
        }
    }
}
