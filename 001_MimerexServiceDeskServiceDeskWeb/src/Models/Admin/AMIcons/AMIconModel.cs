/*
 * Loads one icon row through IconService by id and copies its description, bitmap and SVG bytes
 * onto this tblIcon subclass. GetViewModel then turns those bytes into Base64 strings for the
 * admin edit view. When no SVG is stored, it falls back to the default SVG file in the web app's
 * content folder.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.IO;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons
{
    public class AMIconModel : tblIcon
    {
        /// <summary>
        /// Each AMIconModel instance creates its own IconService, so the parameterless constructor
        /// also builds one even though it never loads anything.
        /// </summary>
        private readonly IIconService iconService = new IconService();
        public AMIconModel()
        {
        }

        public AMIconModel(int id)
        {
            var model = iconService.GetById(id, true);
            intIconId = id;
            oleIcon = model.oleIcon;
            Svg = model.Svg;
            txtDesc = model.txtDesc;
        }

        public AMIconEditViewModel GetViewModel()
        {
            // Only SVG has a fallback; BMP is encoded straight from oleIcon as loaded by the id
            // constructor.
            return new AMIconEditViewModel
            {
                BMP = Convert.ToBase64String(oleIcon),
                SVG = Svg != null ? Convert.ToBase64String(Svg) : GetDefaultSVGIcon(),
                Id = intIconId,
                Name = txtDesc
            };
        }

        public static string GetDefaultSVGIcon()
        {
            // The file is read from disk on every call, and HttpContext.Current must be present,
            // so this only works inside a web request.
            return Convert.ToBase64String(File.ReadAllBytes(HttpContext.Current.Server.MapPath("~/Content/img/defaultObjectIcon.svg")));
        }
    }
}
