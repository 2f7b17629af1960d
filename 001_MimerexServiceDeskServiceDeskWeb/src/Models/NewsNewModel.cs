/*
 * Takes the form for a new news item and saves it. Execute inserts the row to obtain its id, then
 * stores the cleaned HTML with its images, the plain text and the section links, and finally the
 * attachments. The overridden properties only attach localized display labels.
 * AttachedToServicesIds decides which sections the item is linked to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsNewModel : Database.News
    {
        /// <summary>
        /// Each override passes straight through to the base property; only the Display attribute
        /// is added.
        /// </summary>
        [Display(Name = "Title", ResourceType = typeof(Localization))]
        public override string Subject
        {
            get => base.Subject;
            set => base.Subject = value;
        }

        [Display(Name = "Text", ResourceType = typeof(Localization))]
        public override string HtmlText
        {
            get => base.HtmlText;
            set => base.HtmlText = value;
        }
        [Display(Name = "OrderNews", ResourceType = typeof(Localization))]
        public override int Order
        {
            get => base.Order;
            set => base.Order = value;
        }

        [Display(Name = "Important", ResourceType = typeof(Localization))]
        public override bool Important
        {
            get => base.Important;
            set => base.Important = value;
        }

        [Display(Name = "PublishToRequesters", ResourceType = typeof(Localization))]
        public override bool ShowToRequesters
        {
            get => base.ShowToRequesters;
            set => base.ShowToRequesters = value;
        }

        [Display(Name = "PublishToTenants", ResourceType = typeof(Localization))]
        public override bool PublishToTenants
        {
            get => base.PublishToTenants;
            set => base.PublishToTenants = value;
        }

        [Display(Name = "Attachments", ResourceType = typeof(Localization))]
        public AttachmentsModel Attachments { get; set; }

        [Display(Name = "ShowEndDate", ResourceType = typeof(Localization))]
        public CustomDateTimeModel EndShowDate { get; set; }
        /// <summary>
        /// AttachedToServicesIds is the comma-separated list that Execute parses into section ids.
        /// </summary>
        public string AttachedToServices { get; set; }
        public string AttachedToServicesIds { get; set; }
        /// <summary>
        /// Upload key for images embedded in the HTML. It is separate from
        /// Attachments.UniqueUploadId, which keys the attached files.
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }

        /// <summary>
        /// Defaults for a new form: order 10, shown to requesters, empty attachments and a fresh
        /// upload key. Building the UrlHelper requires a current HTTP request.
        /// </summary>
        public NewsNewModel()
        {
            Order = 10;
            ShowToRequesters = true;
            Attachments = new AttachmentsModel();
            UniqueUploadId = Guid.NewGuid();
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        public void Execute()
        {
            using (var conn = ConnectionScope.Get())
            {
                // AttachedToServicesIds is a comma-separated list of service ids. Empty entries are
                // skipped; a non-numeric entry makes int.Parse throw.
                var hdSections = AttachedToServicesIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // The row is inserted before the HTML is processed because saving images needs the
                // new id; the HTML and plain text are added by the update further down.
                Database.News news = new Database.News();
                
                news.CreatedDate = DateTime.UtcNow;
                news.Subject = Subject;
                news.Important = Important;
                news.PublishToTenants = PublishToTenants;
                news.Order = Order;
                news.ShowToRequesters = ShowToRequesters;
                news.ShowEndDate = EndShowDate.Value;
                news.CreatedByPersonId = PersonPrincipal.CurrentPersonId;
                // id is the inherited key of the base news type; later steps use it for images,
                // section links and attachments.
                id = (int)conn.Connection.Insert(news, conn.Transaction);

                // JavaScript is stripped before images are moved out of the upload store. The
                // result is then wrapped in a div carrying the configured service desk style.
                HtmlText = Mimerex.API.Utils.StringExtensions.StripJavaScript(HtmlText, true);
                news.HtmlText = "<div style=\"" + Mimerex.API.Common.DbProperty.ServiceDesk_HtmlStyle + "\">" + tAct.SaveImagesFromStore(HtmlText, UniqueUploadId, "NewsId", id, tAct.HtmlObjectType.News, news, null, false) + "</div>";

                try
                {
                    // If TruncateInnerText throws, the stored HTML gets one more outer div. If it
                    // succeeds, news.HtmlText stays as built above.
                    tAct.TruncateInnerText(news.HtmlText, 500, 10, new List<string>() { "p", "li", "h1", "h2", "h3", "h4", "br" });
                }
                catch (Exception)
                {
                    news.HtmlText = "<div>" + news.HtmlText + "</div>";
                }

                // The plain text is derived from the final HTML, so it reflects the wrapped and
                // image-processed version.
                news.Text = tAct.GetPlaintextWithImages(news.HtmlText, UniqueUploadId);

                conn.Connection.Update(news, conn.Transaction);

                // Lists the non-removed sections the person reaches through SLA access, solver,
                // operator or manager assignments.
                var personSections = conn.Connection.Query<int>(
                    
                    @"select distinct ST.iHdSectionId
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
                    new
                    {
                        personId = PersonPrincipal.CurrentPersonId
                    },
                    conn.Transaction).ToList();

                // The form ids are parsed, duplicates are dropped, and only sections the person
                // can reach are kept.
                var selectedSections = hdSections
                    .Select(int.Parse)
                    .Distinct()
                    .Where(personSections.Contains)
                    .ToList();

                // Choosing every reachable section stores one link row with no section id, which
                // the read checks treat as all sections. For example, with reachable sections 3, 5
                // and 7, the input "5,3,7,7" gives {5,3,7}, which has count 3, so one row is
                // stored. The input "3,9" gives {3}, so one row for section 3 is stored. Empty
                // input, or a person with no sections, stores no link rows.
                if (personSections.Count > 0 && selectedSections.Count == personSections.Count)
                {
                    NewsHdSection newsHdSection = new NewsHdSection();
                    newsHdSection.NewsId = id;
                    conn.Connection.Insert(newsHdSection, conn.Transaction);
                }
                else
                {
                    foreach (var hdSection in selectedSections)
                    {
                        NewsHdSection newsHdSection = new NewsHdSection();
                        newsHdSection.NewsId = id;
                        newsHdSection.HdSectionId = hdSection;
                        conn.Connection.Insert(newsHdSection, conn.Transaction);
                    }
                }
                // Runs inside the open scope and after the id exists, because attachments are
                // saved against that id.
                SaveAttachmentsFromStore();
            }
        }

        private void SaveAttachmentsFromStore()
        {
            using (var conn = ConnectionScope.Get())
            {
                // Files are read under the attachments' own upload key. Each stored group is saved
                // against this news item.
                var ds = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);
                foreach (var uploadId in ds.Keys)
                {
                    ds[uploadId].SaveAttachments(tAct.HtmlObjectType.News, id);
                }
            }
        }
    }
}
