using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>A product's objects tab (Controllers/AM/ProductController, Models/AM/Product/ProductDetailObjectsTabGrid).</summary>
    public class ProductObjectsJobsTests
    {
        [Fact]
        public void ObjectsTabShowsTheComputerWithItsOwnIcon()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var created = (RedirectToRouteResult)web.Controller<ProductController>("Edit").Edit(new ProductEditViewModel { Name = AmRows.Unique("Viewer"), Version = "2", AddToSoftwareLibrary = true, Licensing = 1 });
                int productId = (int)created.RouteValues["id"];
                string computer = AmRows.Unique("PC");
                int nodeId = AmRows.Node(db, computer, AmRows.Class(db, computer: true));
                byte[] svg = Encoding.UTF8.GetBytes("<svg id=\"" + AmRows.Unique("icon") + "\"/>");
                int iconId = db.ExecuteScalar<int>("insert into tblIcon (txtDesc, Svg) values ('PC', @svg); select cast(SCOPE_IDENTITY() as int)", new { svg });
                db.Execute("update tblNode set lintIconId = @iconId where intNodeId = @nodeId; insert into tblInstHist (lintProductId, lintComputerNodeId, dteInstalled) values (@productId, @nodeId, getutcdate())",
                    new { iconId, nodeId, productId });

                var detail = web.Controller<ProductController>("GetDetailContent");
                string tab = System.Net.WebUtility.HtmlDecode(web.Html(detail, detail.GetDetailContent(productId.ToString(), "objects")));
                var icons = web.Controller<ObjectController>("Icon");
                Assert.Equal(svg, ((FileContentResult)TicketJobsTests.Follow(icons, Regex.Match(tab, "/Object/Icon[^\"']*\\b" + iconId + "\\b[^\"']*").Value)).FileContents);
            }
        }
    }
}
