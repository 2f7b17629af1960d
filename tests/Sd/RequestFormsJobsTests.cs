using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardHwRequestForm;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.StandardSwRequestForm;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// The standard HW and SW request forms (Controllers/StandardHwRequestForm, StandardSwRequestForm, custom pages of
    /// Infrastructure/Custom/CustomPageController). Index refuses both at LoadPage's licence check (the stand-in activates
    /// no module); the tests begin behind it: what Index did before the check stays, and its steps after it are called
    /// (the page with what LoadPage puts into the ViewData; the posted form's fields, the body and Process).
    /// </summary>
    public class RequestFormsJobsTests
    {
        private const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>Index, refused by the licence check; the page's model as Index left it.</summary>
        private static DynamicModel Refused(CustomPageController controller)
        {
            Assert.Equal(403, Assert.Throws<CustomHttpException>(() => controller.Index()).GetHttpCode());
            return (DynamicModel)typeof(CustomPageController).GetProperty("Model", Own).GetValue(controller);
        }

        /// <summary>The page as Index shows it, with the ViewData that LoadPage fills.</summary>
        private static string Page(WebRequest request, CustomPageController controller, Func<object> viewData)
        {
            controller.ViewData.Model = Refused(controller);
            foreach (var entry in new RouteValueDictionary(viewData()))
                controller.ViewData[entry.Key] = entry.Value;
            return request.Html(controller, new ViewResult { ViewName = "Index", ViewData = controller.ViewData, TempData = controller.TempData });
        }

        /// <summary>The form's fields as the page posts them (its hidden __fields__), with the given inputs.</summary>
        private static string Form(string html, string inputs) => "sectionId=" + ServiceDesk.SectionId + "&__fields__="
            + Uri.EscapeDataString(HttpUtility.HtmlDecode(Regex.Match(html, "name=\"__fields__\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value)) + "&" + inputs;

        /// <summary>The form posted: Index's steps behind the check; the body of the ticket it creates.</summary>
        private static string Post<T>(string form, string subject) where T : CustomPageController
        {
            using (var request = new WebRequest("admin", form))
            {
                var controller = request.Controller<T>();
                Refused(controller).FetchFromRequest(controller.ModelState);
                Assert.True(controller.ModelState.IsValid, WebRequest.Errors(controller));
                typeof(T).GetMethod("Process", Own).Invoke(controller, new[] { typeof(CustomPageController).GetMethod("MakeBody", Own).Invoke(controller, null) });
            }
            using (var c = AmRows.Open())
                return c.QuerySingle<string>("SELECT a.mActNotice FROM tHdTicket t JOIN tAct a ON a.iActId = t.liHdTicketStartingActId WHERE t.sHdTicket = @subject", new { subject }).Replace("\r\n", "\n");
        }

        [Fact]
        public void HwFormShowsTheCatalogsItemsAndPostingItRequestsTheChosenItem()
        {
            string item = AmRows.Unique("Laptop");
            int itemId;
            using (var c = AmRows.Open())
            {
                // The catalog as the form reads it by default (the section has no HW form settings): a top folder of
                // that name, a category in it and the category's item, priced by the price property (kind code 49).
                int catalog = c.ExecuteScalar<int?>("SELECT intNodeId FROM tblNode WHERE txtName = 'Request for HW - catalog' AND lintParentId IS NULL") ?? AmRows.Node(c, "Request for HW - catalog");
                int price = c.ExecuteScalar<int?>("SELECT intKindId FROM tblKind WHERE intKindCode = 49")
                    ?? c.ExecuteScalar<int>("INSERT INTO tblKind (txtName, intKindCode, KindDataTypeId) VALUES ('Price', 49, 3); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                itemId = AmRows.Node(c, item, parentId: AmRows.Node(c, AmRows.Unique("Notebooks"), parentId: catalog));
                AmRows.Property(c, itemId, price, "250");
            }
            string html;
            using (var request = new WebRequest("admin", "sectionId=" + ServiceDesk.SectionId))
            {
                var controller = request.Controller<StandardHwRequestFormController>();
                html = Page(request, controller, () =>
                {
                    var (folders, currency, priceName) = ((List<NodeFolderBaseHW>, string, string))typeof(StandardHwRequestFormController).GetMethod("LoadData", Own).Invoke(controller, new object[] { ServiceDesk.AdminId });
                    return new { Folders = folders, Currency = currency, PricePropertyName = priceName };
                });
            }
            // The item's box and its count, as the form names them.
            var fields = Regex.Match(html, "name=\"(NodeCheckBoxList\\d+)\" value=\"" + itemId + "\" /> " + item + "</label>.*?Price: 250.*?name=\"(ItemsCountName\\d+)\"", RegexOptions.Singleline);
            Assert.True(fields.Success, html);

            string body = Post<StandardHwRequestFormController>(Form(html, fields.Groups[1].Value + "=" + itemId + "&" + fields.Groups[2].Value + "=2&Duvod=New+starter&TotalPrice=500+EUR"), "Request for equipment: " + item);
            Assert.Contains(item + "\nPrice: 250\nCount: 2\n\nJustification of the request: New starter\n\nTotal price: 500 EUR", body);
        }

        [Fact]
        public void SwFormOffersTheProductsAndPostingItRequestsTheInstallationOnTheComputer()
        {
            string product = AmRows.Unique("Editor"), computer = AmRows.Unique("PC");
            int productId, computerId;
            using (var c = AmRows.Open())
            {
                productId = c.ExecuteScalar<int>("INSERT INTO tblProduct (txtName, ProductStateId, bolValid) VALUES (@product, 3, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { product });
                computerId = AmRows.Node(c, computer, AmRows.Class(c, computer: true));
            }
            string html;
            using (var request = new WebRequest("admin", "sectionId=" + ServiceDesk.SectionId))
            {
                // LoadPage's lists (its valid products, its computers) lie behind the check: the test's own.
                var controller = request.Controller<StandardSwRequestFormController>();
                html = Page(request, controller, () => new {
                    listOfSWs = new List<SelectListItem> { new SelectListItem { Text = product, Value = productId.ToString() } },
                    listOfPCs = new List<SelectListItem> { new SelectListItem { Text = computer, Value = computerId.ToString() } } });
            }
            Assert.Contains("<option value=\"" + productId + "\">" + product + "</option>", html);

            string body = Post<StandardSwRequestFormController>(Form(html, "SWDropList=" + productId + "&PCDropList=" + computerId + "&Duvod=Invoices"), "Application installation request: " + product + "  - " + computer);
            Assert.Equal("Application: " + product + "\nTarget computer: " + computer + "\nReason: Invoices", body);
        }

        [Fact]
        public void HtmlTextOfAFormKeepsItsMarkupInTheTicketsHtmlBodyButNotItsScript()
        {
            // A custom page's text field that holds HTML ([Note].CustomFormHtml), in the body of a ticket written as HTML.
            string fields = "[{\"type\":\"control\",\"ctrl\":\"text\",\"name\":\"Note\",\"text\":\"Note\",\"includeInBody\":true}]";
            using (var request = new WebRequest("admin", "sectionId=" + ServiceDesk.SectionId + "&BodyHtmlUniqueidUploadId=" + Guid.NewGuid() + "&__fields__=" + Uri.EscapeDataString(fields)
                + "&%5BNote%5D.CustomFormHtml=true"))
            {
                // The field's text as the page posts it (Mono's HttpRequest takes a form through its internal SetForm); the site
                // takes markup in a form (Web.config's request validation mode 2.0), which the tests' host would refuse.
                var form = (System.Collections.Specialized.NameValueCollection)Activator.CreateInstance(typeof(HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
                form.Add("[Note]", "<b onclick=\"expand()\">New</b> starter");
                typeof(HttpRequest).GetMethod("SetForm", Own).Invoke(request.Context.Request, new object[] { form });
                typeof(HttpRequest).GetField("checked_form", Own).SetValue(request.Context.Request, true);
                var controller = request.Controller<StandardSwRequestFormController>();
                Refused(controller).FetchFromRequest(controller.ModelState);
                Assert.True(controller.ModelState.IsValid, WebRequest.Errors(controller));
                Assert.Contains("Note: <b>New</b> starter<br>", (string)typeof(CustomPageController).GetMethod("MakeBody", Own).Invoke(controller, null));
            }
        }
    }
}
