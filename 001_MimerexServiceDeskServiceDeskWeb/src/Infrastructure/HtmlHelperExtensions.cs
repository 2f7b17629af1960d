/*
 * Extends HtmlHelper and string with view helpers. These include a Bootstrap-styled validation
 * summary, a drop-down overload that can add readonly, rendering of CSS files from a configured
 * theme folder, hidden inputs that post a collection back under indexed names, and a form start
 * tag that posts to the current URL. Message text is also normalized into an HtmlTextModel
 * together with attachments taken from the document store by upload id. GetMemberName supplies the
 * property names that the hidden-field helpers use as input names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Linq.Expressions;
using System.Configuration;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Web.Optimization;
using System.Reflection;
using System.ComponentModel;
using System.Web.Routing;
using Mimerex.API.Common.Model;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class HtmlHelperExtensions
    {
        public static MvcHtmlString ValidationSummaryBootstrap(this HtmlHelper helper)
        {
            return ValidationSummaryBootstrap(helper, false);
        }
        /// <summary>
        /// Builds div.col-md-12 &gt; div.alert.alert-danger &gt; ul, with one li per model-state
        /// error. When excludeFieldsErrors is true, only model-level errors (those with an empty
        /// key) are kept. An error without a message falls back to its exception's message, or to
        /// an empty string. The markup is emitted even when there are no errors; in that case the
        /// alert gets the class alert-empty.
        /// </summary>
        public static MvcHtmlString ValidationSummaryBootstrap(this HtmlHelper helper, bool excludeFieldsErrors)
        {
            TagBuilder divValidationBox = new TagBuilder("div");
            divValidationBox.AddCssClass("col-md-12");
            divValidationBox.AddCssClass("form-col");
            divValidationBox.AddCssClass("no-col-padding");
            TagBuilder divValidation = new TagBuilder("div");
            divValidation.AddCssClass("alert");
            divValidation.AddCssClass("alert-danger");
            IEnumerable<string> errorMessages = helper.ViewContext.ViewData.ModelState
                .Where(state => (!excludeFieldsErrors || String.IsNullOrEmpty(state.Key))).SelectMany(state => state.Value.Errors
                    .Select(error => String.IsNullOrEmpty(error.ErrorMessage)
                        ? (error.Exception != null ? error.Exception.Message : String.Empty)
                        : error.ErrorMessage));
            // errorMessages is a lazy query, so Count() here and the loop below each enumerate
            // ModelState separately.
            if (errorMessages.Count() == 0)
            {
                divValidation.AddCssClass("alert-empty");
            }
            TagBuilder ul = new TagBuilder("ul");
            foreach (string message in errorMessages)
            {
                TagBuilder li = new TagBuilder("li");
                // Messages are inserted as encoded text.
                li.SetInnerText(message);
                ul.InnerHtml += li;
            }
            divValidation.InnerHtml += ul;
            divValidationBox.InnerHtml += divValidation;
            return new MvcHtmlString(divValidationBox.ToString());
        }
        /// <summary>
        /// Copies the anonymous htmlAttributes object into a dictionary, turning underscores into
        /// hyphens (data_id becomes data-id), then delegates to the standard DropDownListFor. If
        /// htmlAttributes already has a property named readonly and readOnly is true, Add throws
        /// for the duplicate key.
        /// </summary>
        public static MvcHtmlString DropDownListFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression, IEnumerable<SelectListItem> list, string optionLabel, object htmlAttributes, bool readOnly)
        {
            var dictionary = new RouteValueDictionary();
            foreach (PropertyDescriptor attr in TypeDescriptor.GetProperties(htmlAttributes))
            {
                dictionary.Add(attr.Name.Replace('_', '-'), attr.GetValue(htmlAttributes));
            }
            if (readOnly)
            {
                dictionary.Add("readonly", "readonly");
            }
            return htmlHelper.DropDownListFor(expression, list, optionLabel, dictionary);
        }

        /// <summary>
        /// Returns null when CustomThemePath is unset or its mapped folder does not exist.
        /// Otherwise it renders a style reference for each .css file directly in that folder;
        /// subfolders are not searched.
        /// </summary>
        public static IHtmlString RenderCustomStyles(this HtmlHelper helper)
        {
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["CustomThemePath"])) return null;
            var customBase = ConfigurationManager.AppSettings["CustomThemePath"];
            // The trailing slash is needed so that appending a relative file name to customBase
            // gives a valid virtual path.
            if (!customBase.EndsWith("/"))
                customBase += "/";
            string pPath = helper.ViewContext.HttpContext.Server.MapPath(customBase);
            if (Directory.Exists(pPath))
            {
                // Each physical file path becomes a virtual one: the mapped folder's length is cut
                // from its front and customBase is put in its place.
                return Styles.Render(Directory.GetFiles(pPath, "*.css").Select(f => customBase + f.Substring(pPath.Length)).ToArray());
            }
            return null;
        }

        public static bool IsCustomBuild(this HtmlHelper helper)
        {
            return false;
        }

        /// <summary>
        /// Writes hidden inputs that model binding can read back as a list. For item i, each
        /// selected property becomes an input named Member[i].Prop, such as Items[0].Id and
        /// Items[1].Id. With no selectors, each item itself is written as Member[i].
        /// </summary>
        public static MvcHtmlString HiddenForEnumerable<TModel, TModelProperty>(this HtmlHelper<TModel> helper,
            Expression<Func<TModel, IEnumerable<TModelProperty>>> expression,
            params Expression<Func<TModelProperty, object>>[] memberPropsExpressions)
        {
            var retVal = new StringBuilder();
            string memberName = GetMemberName(expression);
            TModel model = helper.ViewData.Model;
            IEnumerable<TModelProperty> memberVal = expression.Compile().Invoke(model);
            var memberPropsExpressionsCltn = memberPropsExpressions
                .Select(x => new { MemberPropName = GetMemberName(x), ListItemPropGetter = x.Compile() }).ToList();
            // The collection must not be null, because Count() throws on null.
            for (int i = 0; i < memberVal.Count(); i++)
            {
                TModelProperty memberValElement = memberVal.ElementAt(i);
                if (memberPropsExpressionsCltn.Any())
                {
                    foreach (var memberPropLamb in memberPropsExpressionsCltn)
                    {
                        // A selector that is not a plain member access makes GetMemberName return
                        // null, so the input name then ends in the dot.
                        retVal.Append(helper.Hidden($"{memberName}[{i}].{memberPropLamb.MemberPropName}", memberPropLamb.ListItemPropGetter(memberValElement)));
                    }
                }
                else
                {
                    retVal.Append(helper.Hidden($"{memberName}[{i}]", memberValElement));
                }
            }
            return new MvcHtmlString(retVal.ToString());
        }

        /// <summary>
        /// When allPublicProps is true, every public instance property with both a public getter
        /// and a public setter is read by reflection, giving one input per property per item. When
        /// it is false, or when the type has no such property, the method falls back to one input
        /// per item.
        /// </summary>
        public static MvcHtmlString HiddenForEnumerable<TModel, TModelProperty>(this HtmlHelper<TModel> helper,
            Expression<Func<TModel, IEnumerable<TModelProperty>>> expression,
            bool allPublicProps)
        {
            // This call binds to the params overload with an empty selector array, not back to
            // this method.
            if(!allPublicProps) return HiddenForEnumerable(helper, expression);
            var retVal = new StringBuilder();
            string memberName = GetMemberName(expression);
            TModel model = helper.ViewData.Model;
            IEnumerable<TModelProperty> memberVal = expression.Compile().Invoke(model);
            var membersDynamic = typeof(TModelProperty).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetSetMethod(false) != null && x.GetGetMethod(false) != null);
            var memberPropsExpressionsCltn = membersDynamic
                .Select(x => new { MemberPropName = x.Name, ListItemPropGetter = (Func<TModelProperty, object>)((p) => x.GetValue(p)) }).ToList();
            if(memberPropsExpressionsCltn.Count == 0)
            {
                return HiddenForEnumerable<TModel, TModelProperty>(helper, expression);
            }
            for (int i = 0; i < memberVal.Count(); i++)
            {
                TModelProperty memberValElement = memberVal.ElementAt(i);
                foreach (var memberPropLamb in memberPropsExpressionsCltn)
                {
                    retVal.Append(helper.Hidden($"{memberName}[{i}].{memberPropLamb.MemberPropName}", memberPropLamb.ListItemPropGetter(memberValElement)));
                }
            }
            return new MvcHtmlString(retVal.ToString());
        }

        /// <summary>
        /// Returns the last member name of a lambda, such as Items for m =&gt; m.Items, or B for m
        /// =&gt; m.A.B. A Convert body appears when a value-type member is boxed to object, as in x
        /// =&gt; x.Id with an int Id, and is unwrapped to reach the member. A null input, or any
        /// other body such as a method call, yields null.
        /// </summary>
        public static string GetMemberName<TModel, T>(this Expression<Func<TModel, T>> input)
        {
            if (input == null)
            {
                return null;
            }

            MemberExpression memberExpression = null;

            if (input.Body.NodeType == ExpressionType.MemberAccess)
            {
                memberExpression = input.Body as MemberExpression;
            }
            else if (input.Body.NodeType == ExpressionType.Convert)
            {
                memberExpression = ((UnaryExpression)input.Body).Operand as MemberExpression;
            }

            return memberExpression?.Member.Name;
        }

        /// <summary>
        /// Runs the message through HtmlEncode2 and then through the HTML pipeline below, with no
        /// UrlHelper and no in-text upload id.
        /// </summary>
        public static HtmlTextModel PreparePlainTextMessageForAPI(this string message, Guid attachmentsUniqueUploadId = default(Guid))
        {
            return PrepareHtmlMessageForAPI(message.HtmlEncode2(true), null, attachmentsUniqueUploadId);
        }

        public static HtmlTextModel PrepareHtmlMessageForAPI(this string message, UrlHelper url = null, Guid attachmentsUniqueUploadId = default(Guid), Guid intextUniqueUploadId = default(Guid))
        {
            // A null message is treated as empty, so the steps below never see null.
            message = message ?? string.Empty;

            // For example, <div id="origmsg">Original</div><hr/> collapses to <hr id="origmsg">. A
            // div that contains any tag is not matched, because the pattern allows no < inside it.
            message = Regex.Replace(message, "<div\\s+id=\"origmsg\">[^<]*<\\/div><hr\\s*[\\/]{0,1}>", "<hr id=\"origmsg\">", RegexOptions.IgnoreCase);

            message = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct.ProcessHtmlAndImages(message, url, intextUniqueUploadId);

            var attachments = DocumentsStore.GetStore().ToApiAttachments(attachmentsUniqueUploadId);
            // Attachments from both upload ids are merged; Union drops duplicates according to the
            // element type's equality.
            attachments = attachments.Union(DocumentsStore.GetStore().ToApiAttachments(intextUniqueUploadId));

            return new HtmlTextModel(message, attachments);
        }

        /// <summary>
        /// Writes a form start tag that posts back to the request's raw URL, query string included,
        /// carrying the given attributes. Disposing the returned MvcForm writes the closing tag.
        /// </summary>
        public static MvcForm BeginForm(this HtmlHelper htmlHelper, IDictionary<string, object> htmlAttributes)
        {
            var url = htmlHelper.ViewContext.HttpContext.Request.RawUrl;
            return htmlHelper.FormHelper(url, FormMethod.Post, htmlAttributes);
        }
        private static MvcForm FormHelper(this HtmlHelper htmlHelper, string formAction, FormMethod method, IDictionary<string, object> htmlAttributes)
        {
            // When client validation runs without unobtrusive JavaScript, the built-in BeginForm
            // is used instead, and htmlAttributes is ignored.
            if (htmlHelper.ViewContext.ClientValidationEnabled && !htmlHelper.ViewContext.UnobtrusiveJavaScriptEnabled)
            {
                return htmlHelper.BeginForm();
            }

            var tagBuilder = new TagBuilder("form");
            tagBuilder.MergeAttributes(htmlAttributes);

            // MergeAttribute without replace keeps any action already given in htmlAttributes,
            // while the method attribute is forced to the requested value because replace is true.
            tagBuilder.MergeAttribute("action", formAction);
            tagBuilder.MergeAttribute("method", HtmlHelper.GetFormMethodString(method), true);
            htmlHelper.ViewContext.Writer.Write(tagBuilder.ToString(TagRenderMode.StartTag));

            return new MvcForm(htmlHelper.ViewContext);
        }
    }    
}
