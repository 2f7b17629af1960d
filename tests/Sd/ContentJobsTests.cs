using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// The service desk's other writing jobs (knowledge base, news, request templates, approval
    /// schemes), through their forms, read back as the program shows them.
    /// </summary>
    public class ContentJobsTests
    {
        [Fact]
        public void ArticleWrittenForASectionIsFoundByItsWords()
        {
            string word = "Toner" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int articleId;
            using (var request = new WebRequest())
            {
                var model = (Knowledge)((ViewResult)request.Controller<KnowledgeController>("New").New(ServiceDesk.SectionId)).Model;
                model.sArticle = "Replacing the toner";
                model.HtmlArticle = "<p>Open the front cover and pull out the " + word + " cartridge.</p>";
                model.Published = true;
                var controller = request.Controller<KnowledgeController>("Edit");
                var result = controller.Edit(model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                articleId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }

            using (var request = new WebRequest())
            {
                var article = Knowledge.GetArticle(articleId);
                Assert.Equal("Replacing the toner", article.sArticle);
                Assert.Contains(word, article.HtmlArticle);
                var found = (KnowledgeListModel)((PartialViewResult)request.Controller<KnowledgeBaseController>("GetKnowledgeList")
                    .GetKnowledgeList(word.ToLowerInvariant() + " cartridge")).Model;
                Assert.Equal(articleId, found.knowledgeList.Single().iArticleId);
            }
        }

        [Fact]
        public void NewsPostIsPublishedAndSentToTheChosenRecipients()
        {
            int newsId;
            using (var request = new WebRequest())
            {
                var model = (NewsNewModel)((ViewResult)request.Controller<NewsController>("New").New()).Model;
                model.Subject = "Planned outage";
                model.HtmlText = "<p>The mail server is down on Sunday.</p>";
                model.AttachedToServicesIds = ServiceDesk.SectionId.ToString();
                model.EndShowDate = new CustomDateTimeModel();      // the form's end date, left empty
                var controller = request.Controller<NewsController>("New");
                var result = controller.New(model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                newsId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
            var news = News.GetById(newsId);
            Assert.Equal("Planned outage", news.Subject);
            Assert.Contains("The mail server is down on Sunday.", news.Text);

            string pickup = Path.Combine(Path.GetTempPath(), "jobsd-mail-" + Guid.NewGuid().ToString("N"));
            Rebex.Net.Smtp.PickupDirectory = pickup;
            using (var request = new WebRequest())
            {
                var model = (NewsSendModel)((ViewResult)request.Controller<NewsController>("Send").Send(newsId)).Model;
                model.SpecificRecipients = true;
                model.Recipients = "all@example.test";
                var controller = request.Controller<NewsController>("Send");
                Assert.True(controller.Send(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            string mail = File.ReadAllText(Directory.GetFiles(pickup).Single());
            Assert.Contains("all@example.test", mail);
            Assert.Contains("Planned outage", mail);
            Assert.NotNull(News.GetById(newsId).LastSendDate);
            Directory.Delete(pickup, true);
        }

        [Fact]
        public void RequestTemplateFillsTheNewTicketForm()
        {
            string name = "Laptop request " + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var request = new WebRequest())
            {
                var model = (TicketTemplateModel)((ViewResult)request.Controller<TicketTemplateController>("New").New()).Model;
                model.Name = name;
                model.SectionId = ServiceDesk.SectionId;
                model.TicketNameEnabled = true;
                model.TicketName = "I need a laptop";
                var controller = request.Controller<TicketTemplateController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            int templateId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                templateId = c.QuerySingle<int>("SELECT id FROM TicketTemplate WHERE Name = @name", new { name });

            using (var request = new WebRequest())
            {
                var form = (RecordTicketViewModel)((ViewResult)request.Controller<TicketController>("New")
                    .New(null, null, null, null, templateId)).Model;
                Assert.Equal(ServiceDesk.SectionId, form.liHdTicketHdSectionId);
                Assert.Equal("I need a laptop", form.sHdTicket);
            }
        }

        [Fact]
        public void ApprovalSchemeIsCreatedWithAGroupStep()
        {
            int schemeId, groupId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                groupId = c.ExecuteScalar<int>("INSERT INTO tRole (sRole) VALUES ('Approvers'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            using (var request = new WebRequest())
            {
                var model = (tApprovalSchema)((ViewResult)request.Controller<ApprovalSchemeController>("Create").Create()).Model;
                model.sApprovalSchema = "Purchases";
                var result = request.Controller<ApprovalSchemeController>("Edit").Edit(model, false);
                schemeId = (int)((RedirectToRouteResult)result).RouteValues["id"];

                var item = (tApprovalSchemaItem)((PartialViewResult)request.Controller<ApprovalSchemeController>("EditApprovalItem").EditApprovalItem(0, schemeId)).Model;
                item.ApprovalItemType = "Group";
                item.liApprovalSchemaItemAuthorityRoleId = groupId;
                var controller = request.Controller<ApprovalSchemeController>("EditApprovalItem");
                var saved = controller.EditApprovalItem(item);
                Assert.True(saved is HttpStatusCodeResult s && s.StatusCode == (int)System.Net.HttpStatusCode.NoContent, WebRequest.Errors(controller));
            }

            Assert.Equal("Purchases", tApprovalSchema.GetSchemaById(schemeId).sApprovalSchema);
            using (var request = new WebRequest())
            {
                var controller = request.Controller<ApprovalSchemeController>("Index");
                Assert.Contains("Purchases", request.Html(controller, controller.Index(schemeId)));
            }
            var step = Assert.Single(tApprovalSchemaItem.GetItemsForSchema(schemeId));
            Assert.Equal(groupId, step.liApprovalSchemaItemAuthorityRoleId);
            Assert.Equal(1, step.iApprovalSchemaItemOrder);
        }
    }
}
