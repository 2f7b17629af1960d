using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Editing a news item: its text (in-text images go through the upload store
    /// UniqueUploadId as in NewsNewModel), its services, end of showing and attachments.
    /// </summary>
    public class NewsEditModel
    {
        public int id { get; set; }

        public Database.News SingleNews { get; set; }

        [Display(Name = "Attachments", ResourceType = typeof(Localization))]
        public AttachmentsModel Attachments { get; set; }

        public IEnumerable<tDocument> AttachmentList { get; set; }

        [Display(Name = "ShowEndDate", ResourceType = typeof(Localization))]
        public CustomDateTimeModel EndShowDate { get; set; }
        public string AttachedToServices { get; set; }
        public string AttachedToServicesIds { get; set; }
        public Guid UniqueUploadId { get; set; }
        public bool Popup { get; set; }

        public NewsEditModel()
        {
            Attachments = new AttachmentsModel();
        }

        /// <summary>The item as stored, with its in-text images put into a new upload store for the editor.</summary>
        public NewsEditModel(int id) : this()
        {
            this.id = id;
            SingleNews = Database.News.GetById(id);
            UniqueUploadId = Guid.NewGuid();
            SingleNews.HtmlText = AttachmentHelper.InsertIntextImageTemporaryToHtml(SingleNews.HtmlText, UniqueUploadId);
            EndShowDate = new CustomDateTimeModel(SingleNews.ShowEndDate, false);
            AttachmentList = tDocument.GetBySingleNews(id, false, false);
        }

        /// <summary>
        /// Saves the item: text with its in-text images, services (every service the author can
        /// reach becomes the one row for all services, as in NewsNewModel) and new attachments.
        /// </summary>
        public void Execute()
        {
            using (var conn = ConnectionScope.Get())
            {
                var news = conn.Connection.Get<Database.News>(id, conn.Transaction);
                news.Subject = SingleNews.Subject;
                news.Important = SingleNews.Important;
                news.PublishToTenants = SingleNews.PublishToTenants;
                news.Order = SingleNews.Order;
                news.ShowToRequesters = SingleNews.ShowToRequesters;
                news.ShowEndDate = EndShowDate?.Value;

                string html = Mimerex.API.Utils.StringExtensions.StripJavaScript(SingleNews.HtmlText ?? string.Empty, true);
                news.HtmlText = tAct.AddHtmlTags(tAct.SaveImagesFromStore(html, UniqueUploadId, "NewsId", id, tAct.HtmlObjectType.News, news, null, false));
                news.Text = tAct.GetPlaintextWithImages(news.HtmlText, UniqueUploadId);
                conn.Connection.Update(news, conn.Transaction);

                var personSections = conn.Connection.Query<int>(@"
select distinct ST.iHdSectionId
from
(select liSlaAccessHdSectionId iHdSectionId, liSlaAccessPersonId iPersonId from vSlaAccess
union
select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
union
select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
union
select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST
left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
where HDS.dHdSectionRemoved is null and ST.iHdSectionId is not null and ST.iPersonId = @personId",
                    new { personId = PersonPrincipal.CurrentPersonId }, conn.Transaction).ToList();
                var selectedSections = (AttachedToServicesIds ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).Distinct().Where(personSections.Contains).ToList();

                conn.Connection.Execute("delete from NewsHdSection where NewsId = @id", new { id }, conn.Transaction);
                if (personSections.Count > 0 && selectedSections.Count == personSections.Count)
                    conn.Connection.Insert(new NewsHdSection { NewsId = id }, conn.Transaction);
                else
                    foreach (var sectionId in selectedSections)
                        conn.Connection.Insert(new NewsHdSection { NewsId = id, HdSectionId = sectionId }, conn.Transaction);

                if (Attachments != null)
                {
                    var files = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);
                    foreach (var file in files.Values)
                        file.SaveAttachments(tAct.HtmlObjectType.News, id);
                }
            }
        }
    }
}
