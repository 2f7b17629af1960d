using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Object icons (Controllers/Admin/AMIconController, AMIconsController).</summary>
    public class AMIconJobsTests
    {
        [Fact]
        public void IconIsUploadedFoundByNameSuggestedDownloadedAsZipAndDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            using (var bitmap = new Bitmap(16, 16))
            using (var bmp = new MemoryStream())
            {
                bitmap.Save(bmp, ImageFormat.Bmp);
                string name = AmRows.Unique("Printer"), svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"/>";
                var create = web.Controller<AMIconController>("Create");
                var created = create.Create(name, new[] {
                    "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg)),
                    "data:image/bmp;base64," + Convert.ToBase64String(bmp.ToArray()) });
                Assert.Contains("value=\"" + name + "\"", web.Html(create, created));
                var form = (AMIconEditViewModel)((PartialViewResult)created).Model;

                int id = (int)((JsonResult)web.Controller<AMIconController>("Edit").Edit(form)).Data;
                Assert.Equal(id, ((JsonResult)web.Controller<AMIconController>("IconNameAlreadyExist").IconNameAlreadyExist(name)).Data);
                var list = web.Controller<AMIconsController>("Index");
                Assert.Contains(name, web.Html(list, list.Index()));
                Assert.Equal(bmp.Length - 14, db.ExecuteScalar<byte[]>("select oleIcon from tblIcon where intIconId = @id", new { id }).Length);

                var suggested = (System.Collections.Generic.IEnumerable<SuggestIconModel>)web.Controller<AMIconsController>("SuggestIcon")
                    .SuggestIcon(new SuggestQueryModel { Type = "suggestion", Query = name.Substring(3) }, CancellationToken.None).Result.Data;
                Assert.Equal(id, suggested.Single().IconId);

                var zip = (FileContentResult)web.Controller<AMIconsController>("Download").Download(new[] { id });
                string entries = System.Text.Encoding.ASCII.GetString(zip.FileContents);
                Assert.Contains(name + ".bmp", entries);
                Assert.Contains(name + ".svg", entries);

                Assert.Equal(1, ((JsonResult)web.Controller<AMIconsController>("Delete").Delete(new[] { id })).Data);
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tblIcon where intIconId = @id", new { id }));
            }
        }

        /// <summary>On a new database the first uploaded icon is renamed in place too (the code keeps id 1 for the icon of data.sql).</summary>
        [Fact]
        public void UploadedIconIsRenamedInPlace()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            using (var bitmap = new Bitmap(16, 16))
            using (var bmp = new MemoryStream())
            {
                bitmap.Save(bmp, ImageFormat.Bmp);
                var created = (PartialViewResult)web.Controller<AMIconController>("Create").Create(AmRows.Unique("Scanner"), new[] {
                    "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"/>")),
                    "data:image/bmp;base64," + Convert.ToBase64String(bmp.ToArray()) });
                int id = (int)((JsonResult)web.Controller<AMIconController>("Edit").Edit((AMIconEditViewModel)created.Model)).Data;
                var form = (AMIconEditViewModel)((PartialViewResult)web.Controller<AMIconController>("Edit").Edit(id)).Model;
                form.Name = AmRows.Unique("Copier");

                Assert.Equal(id, ((JsonResult)web.Controller<AMIconController>("Edit").Edit(form)).Data);
                Assert.Equal(form.Name, db.QuerySingle<string>("select txtDesc from tblIcon where intIconId = @id", new { id }));
            }
        }

        /// <summary>An icon's form posted without a bitmap (only its SVG) is saved and keeps the stored bitmap.</summary>
        [Fact]
        public void IconPostedWithoutABitmapKeepsItsStoredBitmap()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            using (var bitmap = new Bitmap(16, 16))
            using (var bmp = new MemoryStream())
            {
                bitmap.Save(bmp, ImageFormat.Bmp);
                var created = (PartialViewResult)web.Controller<AMIconController>("Create").Create(AmRows.Unique("Router"), new[] {
                    "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"/>")),
                    "data:image/bmp;base64," + Convert.ToBase64String(bmp.ToArray()) });
                int id = (int)((JsonResult)web.Controller<AMIconController>("Edit").Edit((AMIconEditViewModel)created.Model)).Data;
                var form = (AMIconEditViewModel)((PartialViewResult)web.Controller<AMIconController>("Edit").Edit(id)).Model;
                form.Name = AmRows.Unique("Switch");
                form.BMP = null;

                Assert.Equal(id, ((JsonResult)web.Controller<AMIconController>("Edit").Edit(form)).Data);
                Assert.Equal(form.Name, db.QuerySingle<string>("select txtDesc from tblIcon where intIconId = @id", new { id }));
                Assert.Equal(bmp.Length - 14, db.ExecuteScalar<byte[]>("select oleIcon from tblIcon where intIconId = @id", new { id }).Length);
            }
        }
    }
}
