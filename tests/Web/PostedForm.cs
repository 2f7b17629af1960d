using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// A rendered form as a browser posts it: its inputs (a checkbox or radio button only when checked), each select's
    /// chosen option and its text areas, with the person's changes, which only its visible fields take; and the
    /// action's model bound from that request by the site's model binder (Global.asax: TrimModelBinder).
    /// </summary>
    internal static class PostedForm
    {
        private static readonly Regex Controls = new Regex(@"<input\b([^>]*)>|<select\b([^>]*)>(.*?)</select>|<textarea\b([^>]*)>(.*?)</textarea>", RegexOptions.Singleline);

        private static string Attr(string attributes, string name)
        {
            var match = Regex.Match(attributes, "(?<![-\\w])" + name + "=\"([^\"]*)\"");
            return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        /// <summary>The query string of the fields that the form posting to <paramref name="action"/> sends.</summary>
        public static string Fields(string html, string action, IDictionary<string, string> changes)
        {
            string form = Regex.Match(html, "<form[^>]*action=\"" + Regex.Escape(action) + "\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
            var fields = new List<string>();
            var changed = new HashSet<string>();
            void Add(string name, string value) => fields.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? ""));
            foreach (Match control in Controls.Matches(form))
            {
                string attributes = control.Groups[1].Value + control.Groups[2].Value + control.Groups[4].Value, name = Attr(attributes, "name");
                string type = control.Groups[1].Success ? Attr(attributes, "type") ?? "text" : null;
                if (name == null || type == "submit" || type == "button")
                    continue;
                bool change = type != "hidden" && changes.ContainsKey(name);
                if (change)
                    changed.Add(name);
                if (type == "checkbox" || type == "radio")
                {
                    if (change ? changes[name] == (type == "checkbox" ? "true" : Attr(attributes, "value")) : Attr(attributes, "checked") != null)
                        Add(name, Attr(attributes, "value"));
                }
                else if (change)
                    Add(name, changes[name]);
                else if (control.Groups[2].Success)
                {
                    var options = Regex.Matches(control.Groups[3].Value, "<option([^>]*)>").Cast<Match>().Select(o => o.Groups[1].Value).ToList();
                    string chosen = options.FirstOrDefault(o => Attr(o, "selected") != null) ?? options.FirstOrDefault();
                    if (chosen != null)
                        Add(name, Attr(chosen, "value"));
                }
                else
                    Add(name, control.Groups[4].Success ? HttpUtility.HtmlDecode(Regex.Replace(control.Groups[5].Value, "^\r?\n", "")) : Attr(attributes, "value"));
            }
            var missing = changes.Keys.Except(changed).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("The form shows no field " + string.Join(", ", missing));
            return string.Join("&", fields);
        }

        /// <summary>The action's model as the site binds it from the controller's request.</summary>
        public static T Model<T>(System.Web.Mvc.Controller controller) => (T)new TrimModelBinder().BindModel(controller.ControllerContext, new ModelBindingContext
        {
            ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(T)),
            ModelState = controller.ModelState,
            ValueProvider = controller.ValueProvider
        });
    }
}
