using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>Header block of a document's detail: its name, kind icon and link.</summary>
    public class AMDocumentDetailHeaderModel : DetailBaseHeaderInfoModel
    {
        public AMDocumentDetailInfoModel AMDocumentDetail { get; set; }
        public string Icon { get; set; }
        public string TypeName { get; set; }
        public bool Removed { get; set; }

        public AMDocumentDetailHeaderModel(AMDocumentDetailInfoModel model)
        {
            Path = "~/Views/AM/Document/Detail/_Header.cshtml";
            AMDocumentDetail = model;
            Name = model.Name;
            Icon = AMDocumentDetailInfoModel.GetTypeIcon(model.DocumentType);
            TypeName = AMDocumentDetailInfoModel.GetTypeName(model.DocumentType);
            Removed = model.Document.dteRemoved.HasValue;
            // Needs the current request: the link is absolute, in the request's scheme.
            UrlHelper helper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            Url = helper.Action("Index", "AMDocument", new { id = model.Document.id }, HttpContext.Current.Request.Url.Scheme);
        }
    }
}
