using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>An object's diary tab (Controllers/AM/ObjectController, Models/AM/Object/ObjectDiaryGrid).</summary>
    public class ObjectDiaryJobsTests
    {
        [Fact]
        public void DiaryShowsTheObjectWithItsOwnIcon()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int nodeId = AmRows.Node(db, AmRows.Unique("Plotter"));
                byte[] svg = Encoding.UTF8.GetBytes("<svg id=\"" + AmRows.Unique("icon") + "\"/>");
                int iconId = db.ExecuteScalar<int>("insert into tblIcon (txtDesc, Svg) values ('Plotter', @svg); select cast(SCOPE_IDENTITY() as int)", new { svg });
                db.Execute("update tblNode set lintIconId = @iconId where intNodeId = @nodeId; insert into tblNotice (lintNodeId, liPersonId, dteDateTime, txtSubject) values (@nodeId, 1, getutcdate(), 'Paper jam')",
                    new { iconId, nodeId });

                var controller = web.Controller<ObjectController>("GetDetailContent");
                string diary = System.Net.WebUtility.HtmlDecode(web.Html(controller, controller.GetDetailContent(nodeId, "diary")));
                var icons = web.Controller<ObjectController>("Icon");
                Assert.Equal(svg, ((FileContentResult)TicketJobsTests.Follow(icons, Regex.Match(diary, "/Object/Icon[^\"']*\\b" + iconId + "\\b[^\"']*").Value)).FileContents);
            }
        }

        [Fact]
        public void DiaryShowsTheAdministratorARemovedNote()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int nodeId = AmRows.Node(db, AmRows.Unique("Scanner"));
                string subject = AmRows.Unique("Lamp replaced");
                db.Execute("insert into tblNotice (lintNodeId, liPersonId, dteDateTime, txtSubject, RemovedDate, RemovedByPersonId) values (@nodeId, 1, getutcdate(), @subject, getutcdate(), 1)",
                    new { nodeId, subject });

                var controller = web.Controller<ObjectController>("GetDetailContent");
                Assert.Contains(subject, web.Html(controller, controller.GetDetailContent(nodeId, "diary")));
            }
        }
    }
}
