/*
 * Builds the header and tab strip of a document detail page. LoadHeader stores the document,
 * builds the header, then the tab list, then marks the active tab. That order matters because
 * LoadTabs reads Id and the document type, and SetActiveTab reads Tabs. Each tab links to the
 * AMDocument Index action with the document id and tab name, and every tab except general carries
 * a count from the document service.
 */
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.API.Common.Repository;
using Mimerex.API.AM.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
	public class AMDocumentHeaderDetailModel : DetailBaseHeaderModel
	{
		private IAMDocumentService amDocumentService;

        public AMDocumentHeaderDetailModel(IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
        {
            amDocumentService = new Service.AM.Implementation.AMDocumentService(documentRepository, propertyRepository);
        }

        public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }

        /// <summary>
        /// Overload that loads the document itself and then uses the other LoadHeader.
        /// </summary>
        public void LoadHeader(int id, string tab, IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
		{
            LoadHeader(new AMDocumentDetailInfoModel(id, documentRepository, propertyRepository, false), tab);
        }

        public void LoadHeader(AMDocumentDetailInfoModel model, string tab)
        {
            Id = model.Document.id;
            AMDocumentDetail = model;
            //Prvne udelat hlavicku 
            Header = new AMDocumentDetailHeaderModel(AMDocumentDetail);

            Tabs = LoadTabs();
            SetActiveTab(tab);
        }

        private void SetActiveTab(string tab)
        {
            // default hodnota taby
            this.ActiveTab = ((!string.IsNullOrEmpty(tab)) && this.Tabs.Any(t => t.Name == tab)) ? tab : "general";


            // nastavim zda je taba vybrana nebo ne, proto aby bylo vice mozne odklikavat tab bez chyby v prohlizeci
            this.Tabs.Map(t => 
            {
                // Tab names are distinct, so exactly one tab ends up active.
                t.Active = (t.Name == this.ActiveTab); return true;
            }
            );
        }

        public override List<DetailBaseTabModel> LoadTabs()
        {
            DetailBaseTabModel generalTab = new DetailBaseTabModel("general", Localization.General, GetURl(Id, "general"));
            DetailBaseTabModel attachmentsTab = new DetailBaseTabModel("attachments", Localization.Attachments, GetURl(Id, "attachments"))
            {
                TabCount = this.amDocumentService.GetAttachmentCountForDocument(Id),
            };
            DetailBaseTabModel objectsTab = new DetailBaseTabModel("objects", Localization.Objects, GetURl(Id, "objects"))
            {
                TabCount = this.amDocumentService.GetObjectCountForDocument(Id),
            };
            DetailBaseTabModel licensesTab = new DetailBaseTabModel("licenses", Localization.Licenses, GetURl(Id, "licenses"))
            {
                TabCount = this.amDocumentService.GetLicenseCountForDocument(Id, PersonPrincipal.CurrentPersonId),
            };

            var tabs = new List<DetailBaseTabModel>() { generalTab, attachmentsTab, objectsTab };
            // Transfer protocols get only general, attachments and objects; every other document
            // type also gets licenses.
            if(AMDocumentDetail.DocumentType != AMDocumentTypes.TransferProtocol)
                tabs.Add(licensesTab);

            return tabs;
        }



        public string GetURl(int id, string tab)
        {
            // Reads HttpContext.Current, so it needs a live HTTP request. It returns the Index
            // action URL with id and tab as route values.
            return new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext).Action("Index", "AMDocument", new { id, tab });
        }
    }
}
