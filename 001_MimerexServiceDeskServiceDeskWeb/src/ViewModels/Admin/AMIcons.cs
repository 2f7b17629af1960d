/*
 * View models for the icon admin pages: a list model that builds its grid on construction, an edit
 * model, and a suggestion item that carries an icon id, a name and a cache value. The edit model's
 * data flows in two steps. Its constructor pulls raw base64 SVG and BMP payloads out of data URL
 * strings, and ToDbModel then decodes those fields into bytes on a tblIcon database row. ToDbModel
 * therefore relies on SVG and BMP holding plain base64 without any data URL prefix.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class AMIconsViewModel
    {
        public AMIconsGrid Grid { get; set; }

        public AMIconsViewModel()
        {
            Grid = new AMIconsGrid();
        }
    }

    public class AMIconEditViewModel
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string SVG { get; set; }
        public string BMP { get; set; }
        public bool WasConverted { get; set; }

        public AMIconEditViewModel()
        {
        }

        /// <summary>
        /// Takes the first string in files that contains each data URL prefix and strips that
        /// prefix, leaving raw base64. For example, "data:image/bmp;base64,Qk0=" gives a BMP of
        /// "Qk0=". Strings with neither prefix are ignored, and when files is null, BMP stays null.
        /// </summary>
        public AMIconEditViewModel(string name, IEnumerable<string> files, int? id, bool wasConverted)
        {
            Id = id;
            Name = name;
            WasConverted = wasConverted;

            if (files != null)
            {
                SVG = files.FirstOrDefault(x => x.Contains("data:image/svg+xml;base64"))?.Replace("data:image/svg+xml;base64,", string.Empty);
                BMP = files.FirstOrDefault(x => x.Contains("data:image/bmp;base64"))?.Replace("data:image/bmp;base64,", string.Empty);
            }

            // When no SVG data URL matched, or files was null, SVG falls back to AMIconModel's
            // default icon, so ToDbModel never decodes a missing SVG taken from the input.
            if (string.IsNullOrEmpty(SVG))
            {
                SVG = AMIconModel.GetDefaultSVGIcon();
            }
        }

        /// <summary>
        /// A missing Id becomes 0 in the database model. A null BMP, which happens when no BMP
        /// data URL was given, gives an empty oleIcon, which an update leaves as stored.
        /// Convert.FromBase64String throws FormatException for malformed base64.
        /// </summary>
        internal API.Common.Model.Database.tblIcon ToDbModel()
        {
            return new API.Common.Model.Database.tblIcon
            {
                intIconId = Id.GetValueOrDefault(),
                oleIcon = Convert.FromBase64String(BMP ?? string.Empty),
                Svg = Convert.FromBase64String(SVG),
                txtDesc = Name,
            };
        }
    }

    public class SuggestIconModel
    {
        public int IconId { get; private set; }
        public string Name { get; private set; }
        public int Cache { get; set; }

        public SuggestIconModel()
        {
        }

        public SuggestIconModel(int id, string name)
        {
            IconId = id;
            Name = name;
            // Cache is read from CacheParams.ObjectIcons once, when the item is built. The
            // parameterless constructor leaves IconId, Name and Cache at their defaults.
            Cache = CacheParams.ObjectIcons.Value;
        }
    }
}
