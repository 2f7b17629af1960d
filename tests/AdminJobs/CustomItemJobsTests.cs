using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>A custom item's pages and the values of its value list.</summary>
    public class CustomItemJobsTests
    {
        [Fact]
        public void ValueOfACustomItemIsAddedListedAndShownWithTheItem()
        {
            using var web = new WebRequest();
            var item = new CustomItemEditModel { sTable = "tHdTicketCust", sColumn = AmRows.Unique("Colour"), sTitle = AmRows.Unique("Colour "), DbTypeName = "nvarchar", Length = 20 };
            item.CreateOrUpdate();
            int id = item.iColumnId;

            var add = web.Controller<CustomItemController>("AddColumnValue");
            var form = Assert.IsType<PartialViewResult>(add.AddColumnValue(id, null));
            Assert.Contains($"name=\"liColumnId\" type=\"hidden\" value=\"{id}\"", web.Html(add, form));
            var value = (EditColumnValueModel)form.Model;
            value.ColumnValueShort = "Ruby red";
            Assert.IsType<JsonResult>(web.Controller<CustomItemController>("EditColumnValue").EditColumnValue(value));

            var values = web.Controller<CustomItemController>("ColumnValues");
            Assert.Contains(">Ruby red</a>", web.Html(values, values.ColumnValues(id)));
            var edit = web.Controller<CustomItemController>("EditColumnValue");
            Assert.Contains("value=\"Ruby red\"", web.Html(edit, edit.EditColumnValue(value.iColumnValueId)));
            var page = web.Controller<CustomItemController>("Index");
            string html = web.Html(page, page.Index(id));
            Assert.Contains("<h1>" + item.sTitle + "</h1>", html);
            Assert.Contains("<li>Ruby red</li>", html);
            var editItem = web.Controller<CustomItemController>("Edit");
            Assert.Contains($"value=\"{item.sTitle}\"", web.Html(editItem, editItem.Edit(id)));
        }
    }
}
