/*
 * Builds the header shown above a licence's detail pane. It produces the name, an icon colour
 * class, an available-versus-total count, and an absolute URL to the licence's Index action. The
 * URL is built from the current HTTP request.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicenseDetailHeaderModel: DetailBaseHeaderInfoModel
    {
        public SoftwareLicenseModel SoftwareLicenseDetail { get; set; }
        public string IconColor { get; set; }
        public string CountString { get; set; }
        public int SoftwareLicenseId { get; set; }


        /// <summary>
        /// SoftwareLicenseDetail is assigned before GetIconColor and GetLicenseCountString run,
        /// because both read it.
        /// </summary>
        public SoftwareLicenseDetailHeaderModel(SoftwareLicenseModel model)
        {
            Path = "~/Views/AM/SoftwareLicense/Detail/_Header.cshtml";
            SoftwareLicenseDetail = model;
            Name = SoftwareLicenseDetail.LicenseName;
            IconColor = GetIconColor();
            CountString = GetLicenseCountString();
            SoftwareLicenseId = model.Id;
            // HttpContext.Current must be set, so this constructor only works while a request is
            // being handled.
            UrlHelper helper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            Url = helper.Action("Index", "SoftwareLicense", new { id = model.Id }, HttpContext.Current.Request.Url.Scheme);
        }

        /// <summary>
        /// A valid licence gets no extra class. An invalid licence whose ValidFrom is after today
        /// gets the yellow class, and any other invalid licence gets the disabled class.
        /// </summary>
        private string GetIconColor()
        {
            return SoftwareLicenseDetail.Valid
                ? string.Empty
                : SoftwareLicenseDetail.ValidFrom > DateTime.Today
                    ? "fabric-icon__yellow"
                    : "disabled-color";
        }

        /// <summary>
        /// For every type except Unlimited, the text is available over total, so CountAvailable 3
        /// and Quantity 10 give "3/10". Unlimited licences show the localized Unlimited2 text
        /// instead.
        /// </summary>
        private string GetLicenseCountString()
        {
            return SoftwareLicenseDetail.LicenseTypeEnum != API.Common.Model.Database.tblLicHist.LicenseType.Unlimited ?
                string.Format("{0}/{1}", SoftwareLicenseDetail.CountAvailable, SoftwareLicenseDetail.Quantity) :
                Localization.Unlimited2;
        }
    }
}
