/*
 * Wraps one service-desk section record for views and works out which section that is from request
 * parameters. The section id comes from the request when the object is built, or later through
 * FetchFromRequest. Each assignment to SectionId reloads the cached record, using the localized or
 * plain loader that CustomLocalization picks. The text properties read that cached record and
 * return "" when it is missing. SectionNavigation runs a separate query for the section's ancestor
 * chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Linq.Expressions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class HdSection
    {
        public enum ViewTileType
        {
            MyAsset_Sections_small,
            SectionCatalog_Sections_large,
            MainPage_Links_medium,
            Objects_Sections_small
        }

        /// <summary>
        /// Key prefix that FetchFromRequest combines with ".SectionId" to find the posted id.
        /// </summary>
        private string Name { get; set; }
        private System.Web.HttpContextBase _httpContext;

        /// <summary>
        /// Only the first constructor sets this, so a section built from a record keeps false and
        /// later reloads go through tHdSection.Get.
        /// </summary>
        private bool CustomLocalization;

        private int _sectionId;

        /// <summary>
        /// Cached record; null means nothing is loaded yet, and the name properties then return "".
        /// </summary>
        private tHdSection _section;
        public HdSection(string name, HttpContextBase httpContext, bool customLocalization = false)
        {
            Name = name;
            // Must be set before SectionId is assigned below, because the SectionId setter reads
            // it to choose the loader.
            CustomLocalization = customLocalization;
            // "sectionId" wins over "liHdTicketHdSectionId" when both are present; int.Parse
            // throws on a non-numeric value, and with no matching key SectionId stays 0.
            if (httpContext != null)
            {
                if (httpContext.Request.Params["sectionId"] != null)
                    SectionId = int.Parse(httpContext.Request.Params["sectionId"]);
                else if (httpContext.Request.Params["liHdTicketHdSectionId"] != null)
                    SectionId = int.Parse(httpContext.Request.Params["liHdTicketHdSectionId"]);
            }                
            // FetchFromRequest reads this context, so it needs a non-null one.
            _httpContext = httpContext;
        }
        /// <summary>
        /// Tries three key spellings in order and the first present one wins; for Name "Main" these
        /// are "Main.SectionId", "[Main].SectionId" and "Section[Main].SectionId". When none is
        /// present, the current id and record stay as they are.
        /// </summary>
        public void FetchFromRequest()
        {
            if (_httpContext.Request.Params[Name + ".SectionId"] != null)
            {
                this.SectionId = int.Parse(_httpContext.Request.Params[Name + ".SectionId"]);
            }
            else if (_httpContext.Request.Params["[" + Name + "].SectionId"] != null)
                this.SectionId = int.Parse(_httpContext.Request.Params["[" + Name + "].SectionId"]);
            else if (_httpContext.Request.Params["Section[" + Name + "].SectionId"] != null)
                this.SectionId = int.Parse(_httpContext.Request.Params[DynamicModel.SectionRequestKeyPrefix + "[" + Name + "].SectionId"]);
        }
        public int SectionId
        {
            get
            {
                return _sectionId;
            }
            // Reloads the record on every assignment, even when the value is unchanged.
            set
            {
                _sectionId = value;
                if (CustomLocalization)
                    _section = tHdSection.GetLocalizedSection(value);
                else
                    _section = tHdSection.Get(value);
            }
        }
        /// <summary>
        /// Uses the given record as is, with no database load; section must not be null because its
        /// id is read.
        /// </summary>
        public HdSection(string name, tHdSection section, HttpContextBase httpContext)
        {
            Name = name;
            _section = section;
            _httpContext = httpContext;
            _sectionId = section.iHdSectionId;
        }

        /// <summary>
        /// Loads lazily using the current SectionId, which is 0 if no id was ever found.
        /// </summary>
        public tHdSection Section
        {
            get
            {
                if (_section == null)
                {
                    if (CustomLocalization)
                        _section = tHdSection.GetLocalizedSection(SectionId);
                    else
                        _section = tHdSection.Get(SectionId);
                }
                return _section;
            }
        }

        /// <summary>
        /// Reads the cached field rather than Section, so it returns "" instead of causing a load.
        /// </summary>
        public string SectionName
        {
            get
            {
                if (_section == null)
                {
                    return "";
                }

                return _section.sHdSectionNonLocalized;
            }
        }
        public string SectionLocalizatedName
        {
            get
            {
                if (_section == null)
                {
                    return "";
                }

                return _section.LocalizedSection;
            }
        }

        public string SectionNameShort
        {
            get
            {
                if (_section == null)
                {
                    return "";
                }

                return _section.LocalizedSectionShort;
            }
        }

        /// <summary>
        /// A 40-character short name gives its first 36 characters plus "...", 39 in all; a name of
        /// 36 or fewer characters is returned unchanged.
        /// </summary>
        public string SectionNameShortShortened
        {
            get
            {
                if (SectionNameShort.Length > 36)
                {
                    return SectionNameShort.Substring(0, 36) + "...";
                }
                return SectionNameShort;
            }
        }

        public string SectionDescription
        {
            get
            {
                if (_section == null)
                {
                    return "";
                }

                return _section.LocalizedSectionDesc;
            }
        }

        /// <summary>
        /// This and the properties below read _section without a null check, so the record must
        /// already be loaded.
        /// </summary>
        public tHdSection.TileTypes TileType
        {
            get
            {
                return _section.TileTypeEnum;
            }
        }

        public string TileColorHexaString
        {
            get
            {
                return _section.TileColorHexaString;
            }
        }

        public bool IsFolder
        {
            get
            {
                return _section.bHdSectionFolder;
            }
        }

        public int? TargetHdSectionId
        {
            get
            {
                return _section.TargetHdSectionId;
            }
        }

        public int? DefaultTicketTemplateId
        {
            get
            {
                return _section.DefaultTicketTemplateId;
            }
        }

        /// <summary>
        /// Runs the query on every read. Dapper's Query buffers by default, so the rows are read
        /// before the scope is disposed.
        /// </summary>
        public IEnumerable<HdSectionNameId> SectionNavigation
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    // The recursive CTE pairs each section with every ancestor, with Distance 0
                    // for the direct parent. Only the start section's rows with a non-null
                    // ancestor are kept, named in the current person's locale. For C under B under
                    // A, this yields A then B: the root comes first and the start section itself
                    // is left out.
                    return scope.Connection.Query<HdSectionNameId>(@"with ParentSection(SectionId, ParentSectionId, Distance) AS
                            (
	                            select S.iHdSectionId, S.liHdSectionParentHdSectionId, 0
	                            from tHdSection S
	                            union all
	                            select PS.SectionId, S.liHdSectionParentHdSectionId, PS.Distance + 1
	                            from ParentSection PS
		                            join tHdSection S ON S.iHdSectionId=PS.ParentSectionId
                                where dHdSectionRemoved IS NULL
                            )
                            select ParentSectionId AS iHdSectionId, Loc.LocalizedSectionShort AS sHdSectionShort
                            from ParentSection PS
	                            JOIN vHdSectionLoc Loc ON PS.ParentSectionId = Loc.iHdSectionId
                            where SectionId = @StartId and ParentSectionId is not null AND Loc.iHdSectionLocaleId = @LangId AND Loc.dHdSectionRemoved IS NULL
                            order by Distance desc",
                        new { LangId = PersonPrincipal.CurrentPerson.LocaleId(), StartId = _section.iHdSectionId }, scope.Transaction);
                }

            }
        }

        public int LibraryIconId
        {
            get
            {
                return _section.LibraryIconId;
            }
        }
    }

    /// <summary>
    /// Dapper fills the properties by matching the column aliases iHdSectionShort and
    /// sHdSectionShort in the SectionNavigation query.
    /// </summary>
    public class HdSectionNameId
    {
        public string sHdSectionShort { get; set; }

        public int? iHdSectionId { get; set; }
    }
}
