using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings;
using Mimerex.Tests.AdminJobs;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>Periodic alerts, the rules for received messages and webhooks.</summary>
    public class AlertsAndRulesTests
    {
        private static int Insert(string sql, object args = null)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.ExecuteScalar<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", args, scope.Transaction);
        }

        [Fact]
        public void PeriodicAlertIsCreatedFromAnExampleThenDisabledAndDeleted()
        {
            using (var web = new WebRequest())
            {
                var model = (PeriodicAlertEditModel)Assert.IsType<ViewResult>(web.Controller<PeriodicAlertController>("Create").Create("DeviceWarantyExample")).Model;
                Assert.False(string.IsNullOrEmpty(model.SqlQuery));
                model.Name += " " + Guid.NewGuid();

                model.CustomStartDate = new CustomDateTimeModel();
                var noDate = web.Controller<PeriodicAlertController>("Edit");
                Assert.Contains(Localization.EnterDateInRightFormat, web.Html(noDate, noDate.Edit(model, false)));
                noDate.ModelState.Clear();

                var start = new DateTime(2031, 1, 2, 8, 0, 0, DateTimeKind.Utc);
                model.CustomStartDate = new CustomDateTimeModel(start);
                int id = (int)Assert.IsType<RedirectToRouteResult>(web.Controller<PeriodicAlertController>("Edit").Edit(model, false)).RouteValues["id"];

                var stored = PeriodicAlertEditModel.GetById(id);
                Assert.Equal(model.Name, stored.Name);
                Assert.Equal(3, stored.PeriodicAlertPeriodId);
                Assert.Equal("Monthly", stored.PeriodName);
                Assert.Equal(start, stored.StartDate);
                Assert.True(stored.IsEnabled);
                var page = web.Controller<PeriodicAlertController>("Index");
                Assert.Contains(HttpUtility.HtmlEncode(model.Name), web.Html(page, page.Index(id)));
                Assert.Contains("<dd>Monthly</dd>", web.Html(page, page.Detail(id)));

                var alerts = web.Controller<PeriodicAlertController>("SetEnabled");
                alerts.SetEnabled(id + ",x", false);
                Assert.False(PeriodicAlert.GetById(id).IsEnabled);
                alerts.Delete(id.ToString());
                Assert.Null(PeriodicAlert.GetById(id));
            }
        }

        /// <summary>Allow / Forbid (Scripts/periodicAlerts.js) post with the page's token; another site's post, without it, changes no alert.</summary>
        [Fact]
        public void PeriodicAlertIsEnabledOrDisabledOnlyByThePagesOwnPost()
        {
            using (var web = new WebRequest())
            {
                Assert.False(ForeignRequest.Reaches(web.Controller<PeriodicAlertController>("SetEnabled"), "POST"));
                Assert.True(ForeignRequest.Reaches(web.Controller<PeriodicAlertController>("SetEnabled"), "POST", token: true));
            }
        }

        [Fact]
        public void ReceivedMessageRulesKeepTheirOrderWhenMovedAndRemoved()
        {
            using (var web = new WebRequest())
            {
                var invalid = (ReceivedMessageRuleEditModel)Assert.IsType<ViewResult>(web.Controller<ReceivedMessageRuleController>("Create").Create()).Model;
                invalid.RuleName = "Rule " + Guid.NewGuid();
                invalid.SendMessage = true;
                var refused = web.Controller<ReceivedMessageRuleController>("Edit");
                string form = web.Html(refused, refused.Edit(invalid, false));
                Assert.True(refused.ModelState.ContainsKey("SubjectCondition"));
                Assert.Contains($"{Localization.FillInThisField}</span>", form);
                refused.ModelState.Clear();

                int Create(string name, string subject)
                {
                    var rule = ReceivedMessageRuleEditModel.Get(0);
                    rule.RuleName = name;
                    rule.SubjectCondition = subject;
                    rule.MailTo = "ignored@example.com";
                    return (int)Assert.IsType<RedirectToRouteResult>(web.Controller<ReceivedMessageRuleController>("Edit").Edit(rule, false)).RouteValues["ruleId"];
                }
                int first = Create("First " + Guid.NewGuid(), "urgent"), second = Create("Second " + Guid.NewGuid(), "invoice");
                var firstRule = ReceivedMessageRuleEditModel.Get(first);
                Assert.Null(firstRule.MailTo);
                Assert.Equal(firstRule.OrderNum + 1, ReceivedMessageRuleEditModel.Get(second).OrderNum);

                int position = firstRule.OrderNum;
                web.Controller<ReceivedMessageRuleController>("MoveDown").MoveDown(position);
                Assert.Equal(position, ReceivedMessageRuleEditModel.Get(second).OrderNum);
                Assert.Equal(position + 1, ReceivedMessageRuleEditModel.Get(first).OrderNum);

                web.Controller<ReceivedMessageRulesController>("RemoveRules").RemoveRules(second.ToString(), position.ToString());
                Assert.Null(ReceivedMessageRuleEditModel.Get(second));
                Assert.Equal(position, ReceivedMessageRuleEditModel.Get(first).OrderNum);
                Assert.Equal("urgent", ReceivedMessageRuleDetailsModel.Get(first).SubjectCondition);
                var rule = web.Controller<ReceivedMessageRuleController>("Index");
                Assert.Contains("<dd>urgent</dd>", web.Html(rule, rule.Index(first)));
                var rules = web.Controller<ReceivedMessageRulesController>("Index");
                Assert.Contains("<dd>urgent</dd>", web.Html(rules, rules.GetDetail(first)));
                var list = Assert.IsType<ViewResult>(rules.Index());
                ListFilter.Set(((ReceivedMessageRulesModel)list.Model).Grid, "RuleName", ReceivedMessageRuleDetailsModel.Get(first).RuleName);
                Assert.Contains(ReceivedMessageRuleDetailsModel.Get(first).RuleName, web.Html(rules, list));
            }
        }

        [Fact]
        public void ReceivedMessageRulesEditCommandsOpenTheRulesForm()
        {
            string name = "Edited " + Guid.NewGuid();
            CommandsWrapper[] pages;
            using (var web = new WebRequest())
            {
                var rule = ReceivedMessageRuleEditModel.Get(0);
                rule.RuleName = name;
                rule.SubjectCondition = "refund";
                int id = (int)Assert.IsType<RedirectToRouteResult>(web.Controller<ReceivedMessageRuleController>("Edit").Edit(rule, false)).RouteValues["ruleId"];
                // The list's commands for the chosen rule (as its grid asks for them) and the rule's own page.
                pages = new[] { CommandsWrapper.SetCommands(CommandsForPage.ReceivedMessageRuleSingleSelect, "1,1", id.ToString()),
                    (CommandsWrapper)((ViewResult)web.Controller<ReceivedMessageRuleController>("Index").Index(id)).ViewBag.Navigation };
            }
            foreach (var commands in pages)
                using (var web = new WebRequest())
                    Assert.Equal(name, ((ReceivedMessageRuleEditModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<ReceivedMessageRuleController>(), commands, "Edit")).Model).RuleName);
        }

        [Fact]
        public void WebhooksOfTheTopicAreCalledAndOneThatFailsIsLeftOutUntilEnabled()
        {
            int closed = FreePort();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var web = new WebRequest())
            {
                // The receiving end of the call (a plain socket: Mono's HttpListener answers nothing in the
                // test runner), on a thread of its own: the call waits for the answer on the test's thread.
                string body = null;
                var receiver = new Thread(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        int length = 0;
                        for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                length = int.Parse(line.Substring(15).Trim());
                            if (line.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                        }
                        var chars = new char[length];
                        for (int read = 0; read < length;)
                            read += reader.Read(chars, read, length - read);
                        body = new string(chars);
                        Write(stream, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    }
                });
                receiver.Start();
                int working = Insert("INSERT INTO Webhook (Name, TopicId, Url, Enabled, Created) VALUES ('Working', 1, @url, 1, GETUTCDATE())", new { url = $"http://127.0.0.1:{port}/hook/" });
                int failing = Insert("INSERT INTO Webhook (Name, TopicId, Url, Enabled, Created) VALUES ('Failing', 1, @url, 1, GETUTCDATE())", new { url = $"http://127.0.0.1:{closed}/hook/" });
                try
                {
                    Mimerex.API.Common.Webhook.WhenRequestFieldChanged(42, 7, new[] { "Name", "Name", "" });
                    Assert.True(receiver.Join(10000));
                    Assert.Contains("\"ChangedFields\":[\"Name\"]", body);
                    Assert.Contains("\"TicketId\":42", body);
                    var called = Mimerex.API.Common.Webhook.GetById(working);
                    Assert.NotNull(called.LastInvoked);
                    Assert.Null(called.ErrorMessage);
                    Assert.NotNull(Mimerex.API.Common.Webhook.GetById(failing).ErrorMessage);

                    var webhook = web.Controller<WebhookController>("Index");
                    var detail = Assert.IsType<ViewResult>(webhook.Index(failing));
                    Assert.Equal("Request field changed", ((WebhookDetailViewModel)detail.Model).TopicName);
                    Assert.Contains("<h1>Failing</h1>", web.Html(webhook, detail));
                    Assert.Contains($"<dd>http://127.0.0.1:{closed}/hook/</dd>", web.Html(webhook, webhook.Detail(failing)));
                    var webhooks = web.Controller<WebhookController>("EnableOrDisable");
                    webhooks.EnableOrDisable(new[] { failing }, true);
                    Assert.Null(Mimerex.API.Common.Webhook.GetById(failing).ErrorMessage);
                    webhooks.EnableOrDisable(new[] { working }, false);
                    Assert.False(Mimerex.API.Common.Webhook.GetById(working).Enabled);
                }
                finally
                {
                    web.Controller<WebhookController>("Delete").Delete(new[] { working, failing });
                    listener.Stop();
                }
                Assert.Null(Mimerex.API.Common.Webhook.GetById(working));
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
