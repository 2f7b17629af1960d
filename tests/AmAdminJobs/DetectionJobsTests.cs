using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DetectProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Detection profiles, collector servers and SCCM connections (Controllers/Admin).</summary>
    public class DetectionJobsTests
    {
        [Fact]
        public void NewDefaultProfileTakesTheDefaultsSettingsAndTheDefaultMarkAndIsDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var controller = web.Controller<DetectProfileController>("Edit");
                var first = new DetectProfileEditModel { ProfileName = AmRows.Unique("Daily"), DefaultProfile = true, DetectPeriod = 24, DetectHw = true, DetectSw = true,
                    IsHwAndSwSettingsCommon = true, CommonMethodId = 5, CommonTcpIpPort = 8080, SwIsFull = true };
                controller.Edit(first, false);

                var create = web.Controller<DetectProfileController>("Create");
                var form = (ViewResult)create.Create();
                string method = db.QuerySingle<string>("select Name from DetectMethod where id = 5");
                Assert.Contains("value=\"5\">" + method + "</option>", web.Html(create, form));
                var second = (DetectProfileEditModel)form.Model;
                Assert.Equal(8080, second.CommonTcpIpPort);
                second.ProfileName = AmRows.Unique("Weekly");
                second.DefaultProfile = true;
                second.DetectSw = false;
                var saved = (RedirectToRouteResult)web.Controller<DetectProfileController>("Edit").Edit(second, false);

                int id = (int)saved.RouteValues["id"];
                var row = db.QuerySingle("select HwMethodId, HwTcpIpPort, SwMethodId, SwIsFull from DetectProfile where id = @id", new { id });
                Assert.Equal(5, (int)row.HwMethodId);
                Assert.Null(row.SwMethodId);
                Assert.False((bool)row.SwIsFull);
                Assert.Equal(new[] { id }, db.Query<int>("select id from DetectProfile where DefaultProfile = 1"));
                Assert.False(web.Controller<DetectProfileController>("IsProfileUsed").IsProfileUsed(id));
                var detail = web.Controller<DetectProfileController>("Index");
                string html = web.Html(detail, detail.Index(id));
                Assert.Contains(second.ProfileName, html);
                Assert.Contains(method, html);
                var list = web.Controller<DetectProfilesController>("Index");
                Assert.Contains(second.ProfileName, web.Html(list, list.Index()));
                web.Controller<DetectProfileController>("Delete").Delete(first.id);
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from DetectProfile where id = @id", new { id = first.id }));
            }
        }

        [Fact]
        public void CollectorIsSavedUniqueWithItsScheduleAndIsApprovedForbiddenAndRemoved()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var form = (ServerEditModel)((ViewResult)web.Controller<ServerController>("New").New()).Model;
                string host = AmRows.Unique("COL");
                form.Hostname = host;
                form.SchedEvalActive = true;
                form.SchedEvalTimeFromString = "22:00";
                form.SchedEvalTimeToString = "23:30";
                form.ScheduleEvalDaysExc.Saturday = false;
                form.DetEvalCntAtOnce = 2;
                Assert.Equal("PopupEmpty", ((ViewResult)web.Controller<ServerController>("Edit").Edit(form)).ViewName);
                var again = web.Controller<ServerController>("Edit");
                Assert.Contains(string.Format(Localization.ServerIsNotUnique, host), web.Html(again, again.Edit(new ServerEditModel { Hostname = host })));

                var server = db.QuerySingle("select id, [Default], SchedDetDayExc, SchedEvalDayExc, SchedEvalTimeTo, ApprovedCollector from Server where Hostname = @host", new { host });
                int id = server.id;
                Assert.False((bool)server.Default);
                Assert.Equal(65, (int)server.SchedDetDayExc);
                Assert.Equal(1, (int)server.SchedEvalDayExc);
                Assert.False((bool)server.ApprovedCollector);
                var detail = web.Controller<ServerController>("Index");
                Assert.Contains(host, web.Html(detail, detail.Index(id)));

                var servers = web.Controller<ServersController>("Index");
                Assert.Contains(host, web.Html(servers, servers.Index()));
                int active = db.ExecuteScalar<int>("select count(*) from Server where [Default] = 0 and DetEvalCntAtOnce != 0 and ApprovedCollector = 1");
                Assert.Equal(active + 1, new RouteValueDictionary(servers.GetActiveDetectionCount(id.ToString()).Data)["count"]);
                servers.AllowServers(id.ToString());
                Assert.True(db.ExecuteScalar<bool>("select ApprovedCollector from Server where id = @id", new { id }));
                Assert.True((bool)new RouteValueDictionary(web.Controller<ServerController>("IsDetectionEvalActive").IsDetectionEvalActive(0).Data)["success"]);
                servers.ForbidServers(id.ToString());
                Assert.False(db.ExecuteScalar<bool>("select ApprovedCollector from Server where id = @id", new { id }));
                servers.RemoveServers(id.ToString());
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from Server where id = @id", new { id }));
            }
        }

        [Fact]
        public void NetworkScanIsTurnedOnAndItsRangesAreAddedWithoutOverlapAndDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int id = db.ExecuteScalar<int>("insert into Server (Hostname) values (@host); select cast(SCOPE_IDENTITY() as int)", new { host = AmRows.Unique("SCAN") });
                var settings = (NetScanSettingsModel)((PartialViewResult)web.Controller<ServerController>("NetScanSettings").NetScanSettings(id)).Model;
                settings.Active = true;
                settings.AlwaysSaveIP = true;
                web.Controller<ServerController>("NetScanSettings").NetScanSettings(settings);
                Assert.True(db.ExecuteScalar<bool>("select NetScanAlwaysSaveIP from Server where id = @id", new { id }));

                string net = "198.51." + new Random().Next(0, 255) + ".";
                var range = (NetScanRangeModel)((PartialViewResult)web.Controller<ServerController>("EditNetScanRange").EditNetScanRange(id)).Model;
                range.FromIPAddress = net + "10";
                range.ToIPAddress = net + "20";
                range.nPeriodHours = 12;
                Assert.IsType<JsonResult>(web.Controller<ServerController>("EditNetScanRange").EditNetScanRange(range));
                var overlap = new NetScanRangeModel { FromIPAddress = net + "15", UseOneAddress = true };
                var refused = web.Controller<ServerController>("EditNetScanRange");
                Assert.Contains(Localization.InvalidIPRange, web.Html(refused, refused.EditNetScanRange(overlap)));

                var ranges = db.Query<int>("select intRangeId from tblNetScanRange where intFromIP = @from and intToIP = @to", new { from = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Person.IPStringToLong(net + "10"), to = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Person.IPStringToLong(net + "20") }).ToList();
                Assert.Single(ranges);
                Assert.Equal(net + "20", NetScanRangeModel.Get(id, ranges[0]).ToIPAddress);
                var scan = web.Controller<ServerController>("NetScan");
                var result = scan.NetScan(id);
                Assert.Contains(net + "20", web.Html(scan, result));
                var page = (NetScanModel)((ViewResult)result).Model;
                Assert.True(page.Settings.AlwaysSaveIP);
                Assert.True((bool)AdminGridsTests.Rows(page.Grid, "Name", range.txtCollector).Single(r => (int)r["id"] == ranges[0])["ShowIcon"]);
                web.Controller<ServerController>("DeleteNetScanRange").DeleteNetScanRange(ranges[0].ToString());
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tblNetScanRange where intRangeId = @id", new { id = ranges[0] }));
            }
        }

        [Fact]
        public void SccmConnectionIsSavedWithOnlyTheFieldsOfItsKindAndDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var refused = web.Controller<SccmConnectionController>("Edit");
                Assert.Contains(Localization.FillInThisField, web.Html(refused, refused.Edit(new EditSccmConnectionViewModel { SccmConnectionKindId = 1, Url = "https://sccm/" }, true)));
                refused.ModelState.Clear();
                string connection = "Server=sccm;Database=" + AmRows.Unique("CM");
                var model = new EditSccmConnectionViewModel { SccmConnectionKindId = 2, Url = "https://sccm/", ConnectionString = connection };
                var saved = (RedirectToRouteResult)web.Controller<SccmConnectionController>("Edit").Edit(model, true);
                int id = (int)saved.RouteValues["id"];
                var connections = web.Controller<SettingsAMController>("SccmConnections");
                var page = connections.SccmConnections();
                Assert.Contains(connection, web.Html(connections, page));
                var list = (SccmConnectionsViewModel)((ViewResult)page).Model;
                var row = AdminGridsTests.Rows(list.Grid, "ConnectionString", connection, "ConnectionKind", "Url").Single();
                Assert.Equal(id, (int)row["id"]);
                Assert.Equal("Database", (string)row["ConnectionKind"]);
                Assert.Null(row["Url"]);

                web.Controller<SccmConnectionController>("Delete").Delete(id + ",x");
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from SccmConnection where id = @id", new { id }));
            }
        }
    }
}
