using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using Mimerex.Tests.AmScreens;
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
        /// <summary>A file chosen by the form's attachment command: uploaded to its data-upload (Document/Upload of the form's attachments).</summary>
        private static void Attach(string form, string name)
        {
            string upload = HttpUtility.HtmlDecode(Regex.Match(form, "data-upload=\"([^\"]*)\"").Groups[1].Value);
            using (var web = new WebRequest())
            {
                PostedFile.Post(web.Context.Request, (name, Encoding.UTF8.GetBytes("page one")));
                Assert.IsType<JsonResult>(web.Controller<DocumentController>("Upload").Upload(Guid.Parse(HttpUtility.ParseQueryString(upload.Split('?').Last())["uniqueId"]), true));
            }
        }

        [Fact]
        public void ArticleWrittenForASectionIsFoundByItsWords()
        {
            string word = "Toner" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int articleId;
            using (var request = new WebRequest())
            {
                var form = request.Controller<KnowledgeController>("New");
                var opened = (ViewResult)form.New(ServiceDesk.SectionId);
                Assert.Contains("Help desk", request.Html(form, opened));
                var model = (Knowledge)opened.Model;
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
                var list = request.Controller<KnowledgeBaseController>("GetKnowledgeList");
                var found = (PartialViewResult)list.GetKnowledgeList(word.ToLowerInvariant() + " cartridge");
                Assert.Equal(articleId, ((KnowledgeListModel)found.Model).knowledgeList.Single().iArticleId);
                Assert.Contains("Replacing the toner", request.Html(list, found));
                var page = request.Controller<KnowledgeController>("Index");
                Assert.Contains(word + " cartridge", request.Html(page, page.Index(articleId)));
                var knowledgeBase = request.Controller<KnowledgeBaseController>("Index");
                Assert.Contains("searchedText=" + word, request.Html(knowledgeBase, knowledgeBase.Index(null, word)));
                var manage = request.Controller<KnowledgeBaseController>("Manage");
                Assert.Contains("Replacing the toner", request.Html(manage, manage.Manage()));
            }
        }

        [Fact]
        public void ArticlesUploadedAttachmentsAreListedAndDownloadedBack()
        {
            var files = new[] { ("steps.txt", System.Text.Encoding.UTF8.GetBytes("Hold the button for ten seconds.")), ("reset.bin", new byte[] { 0, 255, 13, 10, 128 }) };
            Knowledge model;
            string html;
            using (var request = new WebRequest())
            {
                var form = request.Controller<KnowledgeController>("New");
                var opened = (ViewResult)form.New(ServiceDesk.SectionId);
                html = request.Html(form, opened);
                model = (Knowledge)opened.Model;
            }
            // The page's upload control (the attachment command's input) sends the files to its upload id; the form posts the attachments' upload id.
            Func<string, Guid> id = pattern => Guid.Parse(Regex.Match(html, pattern).Groups[1].Value);
            using (var request = new WebRequest())
            {
                AmScreens.PostedFile.Post(request.Context.Request, files);
                Assert.IsType<JsonResult>(request.Controller<DocumentController>("Upload").Upload(id("data-upload=\"/Document/Upload\\?uniqueId=([^&\"]+)"), true));
            }
            int articleId;
            using (var request = new WebRequest())
            {
                model.sArticle = "Resetting the router";
                model.HtmlArticle = "<p>See the attached steps.</p>";
                model.Attachments = new AttachmentsModel(id("name=\"Attachments.UniqueUploadId\" type=\"hidden\" value=\"([^\"]+)\""));
                var controller = request.Controller<KnowledgeController>("Edit");
                var result = controller.Edit(model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                articleId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
            using (var request = new WebRequest())
            {
                var page = request.Controller<KnowledgeController>("Index");
                html = request.Html(page, page.Index(articleId));
                foreach (var (name, content) in files)
                {
                    int documentId = int.Parse(Regex.Match(html, "href=\"/Document/Get/(\\d+)\">" + name + "<").Groups[1].Value);
                    var file = (FileContentResult)request.Controller<DocumentController>("Get").Get(documentId);
                    Assert.Equal(content, file.FileContents);
                }
            }
        }

        [Fact]
        public void ArticleWithACommaTypedAfterItsServiceIsSavedForThatService()
        {
            using var request = new WebRequest();
            var model = (Knowledge)((ViewResult)request.Controller<KnowledgeController>("New").New(ServiceDesk.SectionId)).Model;
            model.sArticle = "Printer moved";
            model.HtmlArticle = "<p>It is on the second floor now.</p>";
            model.AttachedToServicesIds = ServiceDesk.SectionId + ",";
            var controller = request.Controller<KnowledgeController>("Edit");
            var result = controller.Edit(model);
            Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
            int articleId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            using var db = new SqlConnection(TestDb.ConnectionString);
            Assert.Equal(new int?[] { ServiceDesk.SectionId }, db.Query<int?>("SELECT SectionId FROM ArticleHdSection WHERE ArticleId = @articleId", new { articleId }));
        }

        [Fact]
        public void NewsPostWithACommaTypedAfterItsServiceIsSaved()
        {
            using var request = new WebRequest();
            var model = (NewsNewModel)((ViewResult)request.Controller<NewsController>("New").New()).Model;
            model.Subject = "Printer moved";
            model.HtmlText = "<p>It is on the second floor now.</p>";
            model.AttachedToServicesIds = ServiceDesk.SectionId + ",";
            model.EndShowDate = new CustomDateTimeModel();
            var controller = request.Controller<NewsController>("New");
            var result = controller.New(model);
            Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
            Assert.Equal("Printer moved", News.GetById((int)((RedirectToRouteResult)result).RouteValues["id"]).Subject);
        }

        [Fact]
        public void NewsPostKeepsTheFilesAttachedOnItsNewAndEditForms()
        {
            int sectionId = ServiceDesk.SectionId, newsId;
            string form;
            using (var request = new WebRequest())
            {
                var page = request.Controller<NewsController>("New");
                form = request.Html(page, page.New());
            }
            Attach(form, "outage.txt");
            using (var request = new WebRequest("admin", PostedForm.Fields(form, "/News/New", new Dictionary<string, string> { ["Subject"] = "Attached outage", ["HtmlText"] = "See the plan.", ["AttachedToServicesIds"] = sectionId.ToString() })))
            {
                var controller = request.Controller<NewsController>("New");
                var result = controller.New(PostedForm.Model<NewsNewModel>(controller));
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                newsId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
            using (var request = new WebRequest())
            {
                var page = request.Controller<NewsController>("Edit");
                form = request.Html(page, page.Edit(newsId));
            }
            Attach(form, "plan.txt");
            using (var request = new WebRequest("admin", PostedForm.Fields(form, "/News/Edit", new Dictionary<string, string> { ["SingleNews.HtmlText"] = "See the new plan." })))
            {
                var controller = request.Controller<NewsController>("Edit");
                Assert.True(controller.Edit(PostedForm.Model<NewsEditModel>(controller)) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            Assert.Equal(new[] { "outage.txt", "plan.txt" }, tDocument.GetBySingleNews(newsId, false, false).Select(d => d.sDocument).OrderBy(n => n));
        }

        /// <summary>A person who is no service's solver, operator or manager, to whom the news' New and Edit forms answer 403, posts them all the same.</summary>
        [Fact]
        public void NewsFormsPostedByAPersonWithoutAServiceRoleAreRefused()
        {
            string login = "reader" + Guid.NewGuid().ToString("N").Substring(0, 8), subject = "Canteen closed " + login;
            int newsId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                c.Execute("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Reader', @login)", new { login });
            using (var request = new WebRequest())
            {
                var controller = request.Controller<NewsController>("New");
                var result = controller.New(new NewsNewModel { Subject = "Canteen open", HtmlText = "<p>Lunch at noon.</p>", AttachedToServicesIds = ServiceDesk.SectionId.ToString(), EndShowDate = new CustomDateTimeModel() });
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                newsId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
            using (var request = new WebRequest(login))
            {
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(() => request.Controller<NewsController>("New").New()).GetHttpCode());
                var posted = new NewsNewModel { Subject = subject, HtmlText = "<p>No lunch today.</p>", AttachedToServicesIds = ServiceDesk.SectionId.ToString(), EndShowDate = new CustomDateTimeModel() };
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(() => request.Controller<NewsController>("New").New(posted)).GetHttpCode());
                var edited = new NewsEditModel { id = newsId, SingleNews = new News { Subject = subject, HtmlText = "<p>No lunch today.</p>" }, AttachedToServicesIds = ServiceDesk.SectionId.ToString(), EndShowDate = new CustomDateTimeModel() };
                Assert.Equal(403, Assert.Throws<Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException>(() => request.Controller<NewsController>("Edit").Edit(edited)).GetHttpCode());
            }
            using (var db = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM News WHERE Subject = @subject", new { subject }));
            Assert.Equal("Canteen open", News.GetById(newsId).Subject);
        }

        /// <summary>Hide for all (Scripts/news.js) posts with the page's token; another site's link or post, without it, hides nothing.</summary>
        [Fact]
        public void NewsPostIsHiddenOnlyByThePagesOwnPost()
        {
            using var request = new WebRequest();
            Assert.False(ForeignRequest.Reaches(request.Controller<NewsController>("Hide"), "GET"));
            Assert.False(ForeignRequest.Reaches(request.Controller<NewsController>("Hide"), "POST"));
            Assert.True(ForeignRequest.Reaches(request.Controller<NewsController>("Hide"), "POST", token: true));
        }

        [Fact]
        public void NewsPostIsPublishedAndSentToTheChosenRecipients()
        {
            int sectionId = ServiceDesk.SectionId;      // made before a page reads the administrator's rights (they are kept)
            int newsId;
            using (var request = new WebRequest())
            {
                var form = request.Controller<NewsController>("New");
                var opened = (ViewResult)form.New();
                Assert.Contains("name=\"Subject\"", request.Html(form, opened));
                var model = (NewsNewModel)opened.Model;
                model.Subject = "Planned outage";
                model.HtmlText = "<p>The mail server is down on Sunday.</p>";
                model.AttachedToServicesIds = sectionId.ToString();
                model.EndShowDate = new CustomDateTimeModel();      // the form's end date, left empty
                var controller = request.Controller<NewsController>("New");
                var result = controller.New(model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                newsId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }
            var news = News.GetById(newsId);
            Assert.Equal("Planned outage", news.Subject);
            Assert.Contains("The mail server is down on Sunday.", news.Text);
            using (var request = new WebRequest())
            {
                var edit = request.Controller<NewsController>("Edit");
                Assert.Contains("value=\"Planned outage\"", request.Html(edit, edit.Edit(newsId)));
                var manage = request.Controller<NewsController>("Manage");
                Assert.Contains("Planned outage", request.Html(manage, manage.Manage()));
                var page = request.Controller<NewsController>("ShowNews");
                string html = request.Html(page, page.ShowNews(newsId));
                Assert.Contains("Planned outage", html);
                Assert.Contains("<p>The mail server is down on Sunday.</p>", html);
                var list = request.Controller<NewsController>("Index");
                Assert.Contains("Planned outage", request.Html(list, list.Index()));
                var services = request.Controller<NewsController>("ShowNewsSections");
                Assert.Contains("Help desk", request.Html(services, services.ShowNewsSections(sectionId.ToString())));
            }

            string pickup = Path.Combine(Path.GetTempPath(), "jobsd-mail-" + Guid.NewGuid().ToString("N"));
            Rebex.Net.Smtp.PickupDirectory = pickup;
            using (var request = new WebRequest())
            {
                var form = request.Controller<NewsController>("Send");
                var opened = (ViewResult)form.Send(newsId);
                Assert.Contains("value=\"" + newsId + "\"", request.Html(form, opened));
                var model = (NewsSendModel)opened.Model;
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
            int sectionId = ServiceDesk.SectionId;      // made before a page reads the administrator's rights (they are kept)
            using (var request = new WebRequest())
            {
                var form = request.Controller<TicketTemplateController>("New");
                var opened = (ViewResult)form.New();
                Assert.Contains(">Help desk</option>", request.Html(form, opened));
                var model = (TicketTemplateModel)opened.Model;
                model.Name = name;
                model.SectionId = sectionId;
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
                var edit = request.Controller<TicketTemplateController>("Edit");
                Assert.Contains("value=\"I need a laptop\"", request.Html(edit, edit.Edit(templateId)));
                var schedule = request.Controller<TicketTemplateController>("Schedule");
                Assert.Contains("value=\"" + name + "\"", request.Html(schedule, schedule.Schedule(templateId)));
            }
        }

        [Fact]
        public void RequestTemplateKeepsItsDescriptionOrganizationAndDeviceCode()
        {
            string name = "Printer request " + Guid.NewGuid().ToString("N").Substring(0, 8);
            int sectionId = ServiceDesk.SectionId, accountId, templateId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                accountId = c.ExecuteScalar<int>("INSERT INTO tAccount (sAccount) VALUES ('Branch office'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            using (var request = new WebRequest())
            {
                var model = (TicketTemplateModel)((ViewResult)request.Controller<TicketTemplateController>("New").New()).Model;
                model.Name = name;
                model.SectionId = sectionId;
                model.TicketDescriptionEnabled = model.RelatedAccountIdEnabled = model.sHdTicketDeviceCodeEnabled = true;
                model.TicketDescription = "A printer for the second floor.";
                model.RelatedAccountId = accountId;
                model.sHdTicketDeviceCode = "PC-2F";
                var controller = request.Controller<TicketTemplateController>("New");
                Assert.True(controller.New(model) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            using (var c = new SqlConnection(TestDb.ConnectionString))
                templateId = c.QuerySingle<int>("SELECT id FROM TicketTemplate WHERE Name = @name", new { name });

            using (var request = new WebRequest())
            {
                var edit = request.Controller<TicketTemplateController>("Edit");
                string html = request.Html(edit, edit.Edit(templateId));
                Assert.Contains("A printer for the second floor.", html);
                Assert.Contains("value=\"" + accountId + "\"", html);
                Assert.Contains("value=\"PC-2F\"", html);
            }
        }

        /// <summary>A request template with a file attached (its document row); the file's content.</summary>
        private static (int templateId, int documentId, byte[] content) TemplateWithFile(string name)
        {
            byte[] content = Encoding.UTF8.GetBytes("The parts of " + name);
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                int templateId = c.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES (@name, @SectionId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, ServiceDesk.SectionId });
                int documentId = c.ExecuteScalar<int>("INSERT INTO tDocument (sDocument, sDocumentContentType, oDocument, TicketTemplateId) VALUES ('parts.txt', 'text/plain', @content, @templateId); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { content, templateId });
                return (templateId, documentId, content);
            }
        }

        /// <summary>The file that an address of the upload store (Document/Temporary) downloads.</summary>
        private static byte[] Download(WebRequest request, string address)
        {
            var file = (FileStreamResult)TicketJobsTests.Follow(request.Controller<DocumentController>("Temporary"), address);
            using (var read = new MemoryStream())
            {
                file.FileStream.CopyTo(read);
                return read.ToArray();
            }
        }

        [Fact]
        public void TemplatesFileChosenOnTheNewTicketFormIsDownloadedAndRemovedByItsLinks()
        {
            var (templateId, documentId, content) = TemplateWithFile("Spare parts");
            using (var request = new WebRequest())
            {
                var map = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>((string)request.Controller<TicketController>("GetTicketTemplateColumns")
                    .GetTicketTemplateColumns(templateId, Guid.NewGuid().ToString()).Data);
                string file = map["$Attachment-File" + documentId];
                Assert.Equal(content, Download(request, HttpUtility.HtmlDecode(Regex.Match(file, "href=\"([^\"]*)\"").Groups[1].Value)));
                Assert.IsType<EmptyResult>(TicketJobsTests.Follow(request.Controller<DocumentController>("RemoveTemporary"), HttpUtility.HtmlDecode(Regex.Match(file, "data-rmhref=\"([^\"]*)\"").Groups[1].Value)));
            }
        }

        [Fact]
        public void ExistingDocumentInsertedIntoAFormIsDownloadedFromItsUpload()
        {
            var (_, documentId, content) = TemplateWithFile("Cables");
            using (var request = new WebRequest())
            {
                var inserted = new System.Web.Routing.RouteValueDictionary(((JsonResult)request.Controller<DocumentController>("InsertExistingDocuments")
                    .InsertExistingDocuments(Guid.NewGuid(), new[] { documentId })).Data);
                Assert.Equal(content, Download(request, ((List<KeyValuePair<int, string>>)inserted["documents"]).Single().Value));
            }
        }

        [Fact]
        public void NewsPostsImageIsShownOnItsEditForm()
        {
            byte[] content = Encoding.UTF8.GetBytes("<svg id=\"" + Guid.NewGuid().ToString("N") + "\"/>");
            int newsId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                newsId = c.ExecuteScalar<int>("INSERT INTO News (Subject, HtmlText, CreatedByPersonId) VALUES ('Floor plan', '', @AdminId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { ServiceDesk.AdminId });
                c.Execute("INSERT INTO NewsHdSection (NewsId, HdSectionId) VALUES (@newsId, @SectionId)", new { newsId, ServiceDesk.SectionId });
                int documentId = c.ExecuteScalar<int>("INSERT INTO tDocument (sDocument, sDocumentContentType, oDocument, NewsId, EmbededImage) VALUES ('plan.svg', 'image/svg+xml', @content, @newsId, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { content, newsId });
                c.Execute("UPDATE News SET HtmlText = @html WHERE id = @newsId", new { html = "<p><img src=\"[$cid:" + documentId + "$]\"></p>", newsId });
            }
            using (var request = new WebRequest())
            {
                var form = (NewsEditModel)((ViewResult)request.Controller<NewsController>("Edit").Edit(newsId)).Model;
                Assert.Equal(content, Download(request, Regex.Match(form.SingleNews.HtmlText, "src=\"([^\"]*)\"").Groups[1].Value));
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
