/*
 * Maps one service desk section row for Dapper and Dapper.Contrib, and adds display helpers and
 * static data-access methods. The instance helpers derive tile colors, shortened localized texts,
 * the section time zone and language from the mapped fields, and they cache the type and color in
 * private fields. Most static readers query the localized view vHdSectionLoc filtered by the
 * current person's locale, so their results also carry the Localized* texts. The new-ticket form
 * column lists merge section-configured columns, the required columns of the ticket type's New
 * state and the remaining ticket-type columns. CreateOrUpdate writes a section and its related
 * rows inside one transaction opened on a ConnectionScope, and it calls the private helpers near
 * the end of the file.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.Utils;
using Mimerex.Global;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Dapper.Contrib's Get, Update, Insert and Delete use this table name, and they skip every
    /// property marked [Ignore], so those properties exist only in memory or come from query
    /// columns.
    /// </summary>
    [Table("dbo.tHdSection")]
    public class tHdSection
    {
        /// <summary>
        /// Category stamped on each NewTicketFormColumn built below: section and required columns
        /// get User, the fallback SLA column gets SLA, and columns added from the ticket type get
        /// Others.
        /// </summary>
        public enum FormColumnType
        { 
            User,
            SLA,
            System,
            Others
        }

        /// <summary>
        /// Enum view of the stored integer TileType through TileTypeEnum; with default numbering 0
        /// reads as Tile and 1 as Banner.
        /// </summary>
        public enum TileTypes
        {
            Tile,
            Banner
        }

        public const int DefaultTileColor = 0xB6730A;

        /// <summary>
        /// Cache behind Type, filled on the first read from GetType(iHdSectionId) and never reset,
        /// so later changes to iHdSectionId or TicketTypeId on the same instance are not reflected.
        /// </summary>
        private TicketType _type;
        /// <summary>
        /// Six-character hex color shared by TileColorHexaString, TileDarkerColorHexaString and
        /// DarkColor; it is filled once and never cleared, so TileColor must be set before any of
        /// them is read.
        /// </summary>
        private string _color;

        public virtual bool AllowSkipCustomForm { get; set; }
        public virtual bool bHdSectionDefault { get; set; }
        public virtual bool bHdSectionFolder { get; set; }
        public virtual bool bHdSectionHdTicketUserRead { get; set; }
        public virtual bool bHdSectionImapSsl { get; set; }
        public virtual bool bHdSectionMessageMarkRead { get; set; }
        public virtual bool bHdSectionMessageReadOnlyUnread { get; set; }
        public virtual bool bHdSectionMessageRemove { get; set; }
        public virtual bool CreateNewFollowingRequest { get; set; }
        public virtual int? CreateNewFollowingRequestToSection { get; set; }
        public virtual string CustomFeedbackUrl { get; set; }
        public virtual int? DefaultLanguageId { get; set; }
        public virtual int? DefaultTicketTemplateId { get; set; }

        /// <summary>
        /// Time zone can be empty. In that case use system global
        /// default time zone. I can be name if it is local time zone
        /// or like GMT[+/-]XX:YY.
        /// </summary>
        public virtual string DefaultTimeZone { get; set; }
        /// <summary>
        /// Soft-delete marker: the live-section queries below test it for NULL, and
        /// RemoveOrRecoverSection sets it to the UTC time or back to NULL for a whole subtree.
        /// </summary>
        public virtual DateTime? dHdSectionRemoved { get; set; }
        public virtual string EwsClientId { get; set; }
        public virtual string EwsClientSecret { get; set; }
        public virtual string EwsServerName { get; set; }
        public virtual string EwsTenantId { get; set; }
        public virtual bool ForceUseSolverLicense { get; set; }
        public virtual bool HomePage { get; set; }
        public virtual string IconName { get; set; }
        /// <summary>
        /// Dapper.Contrib key used by Get, Update and Delete; CreateOrUpdate treats the value 0 as
        /// a section that does not exist yet.
        /// </summary>
        [Key]
        public virtual int iHdSectionId { get; set; }
        public virtual int? ImapPort { get; set; }
        public virtual string Keywords { get; set; }
        [Ignore]
        public CustomColumns CustomColumns
        {
            // Builds a new CustomColumns object on every read, bound to the current iHdSectionId
            // and the "tHdSectionCust" name, so nothing is kept between reads.
            get { return new CustomColumns(this.iHdSectionId, "tHdSectionCust"); }
        }
        public virtual int LibraryIconId { get; set; }
        public virtual int? liHdSectionBuildingId { get; set; }
        public virtual int? liHdSectionParentHdSectionId { get; set; }
        public virtual string mHdSectionDesc { get; set; }
        public virtual double? nHdSectionOrder { get; set; }
        public virtual double? nHdSectionUserReopenDays { get; set; }

        /// <summary>
        /// Goes through the CustomColumns getter, so the values are saved under whatever
        /// iHdSectionId the instance holds at call time.
        /// </summary>
        public void SaveCustomColumns(IEnumerable<ColumnValue> values) => CustomColumns.UpdateValues(values);

        [Ignore]
        public TicketType Type
        {
            get
            {
                // If GetType finds no row, the cache stays null and every later read queries
                // again.
                if (_type == null)
                    _type = GetType(iHdSectionId);

                return _type;
            }
        }

        public virtual string sHdSection { get; set; }
        public virtual string sHdSectionEmail { get; set; }
        public virtual string sHdSectionHdTicketCustomWorkflowUrl { get; set; }
        public virtual string sHdSectionImapServer { get; set; }
        public virtual string sHdSectionMailboxLogin { get; set; }
        public virtual string sHdSectionMailboxPassword { get; set; }
        public virtual string sHdSectionMessageFolder { get; set; }
        public virtual string sHdSectionMessageTagPrefix { get; set; }
        public virtual string sHdSectionMessageTagSuffix { get; set; }
        public virtual string sHdSectionNewHdTicketUrl { get; set; }
        public virtual string sHdSectionQueueNewHdTicketUrl { get; set; }
        public virtual string sHdSectionPhone { get; set; }
        public virtual string sHdSectionShort { get; set; }
        public virtual string sHdSectionUserShowFields { get; set; }
        [Ignore]
        public string sHdSectionNonLocalized { get; set; }

        /// <summary>
        /// Reads the section name in the section's own language instead of the viewer's:
        /// DefaultLanguageId when set, else the database default locale id. SingleOrDefault yields
        /// null when the view has no row for that pair and throws if it has more than one.
        /// </summary>
        public string SectionInSectionLanguage()
        {
            using var scope = ConnectionScope.Get();
            return scope.Connection.Query<string>($@"
                    select
	                    LocalizedSection
                    from vHdSectionLoc where iHdSectionId=@id and iHdSectionLocaleId=@sectionLocaleId",
              new
              {   
                  id = iHdSectionId,
                  sectionLocaleId = DefaultLanguageId ?? tLocale.GetDefaultDbLocaleId()
              }, scope.Transaction).SingleOrDefault();
        }

        /// <summary>
        /// Stored per-section flag; GetShowInServiceCatalog reads it directly, while
        /// SuggestSectionForRequesterAvailableOnly uses the effective value from
        /// vHdSectionEffectiveShowInServiceCatalog instead.
        /// </summary>
        public virtual bool ShowInServiceCatalog { get; set; }
        public virtual int SlaRightsSectionId { get; set; }
        /// <summary>
        /// When set, CreateOrUpdate skips the message tag and custom column steps, SuggestForRights
        /// leaves the section out, and a changed value turns inheritance off through the API.
        /// </summary>
        public virtual int? TargetHdSectionId { get; set; }
        public virtual string TicketNameTemplate { get; set; }
        /// <summary>
        /// CreateOrUpdate compares this with the stored value and recalculates SLA paused hours for
        /// all of the section's tickets when it changes.
        /// </summary>
        public virtual int TicketTypeId { get; set; }
        public virtual int? TileColor { get; set; }
        public virtual int TileType { get; set; }
        public virtual bool UseFeedback { get; set; }
        public virtual bool UserManagerCanReadTickets { get; set; }
        /// <summary>
        /// Plain cast of the stored integer, with no lookup or cache.
        /// </summary>
        [Ignore]
        public TileTypes TileTypeEnum => (TileTypes)TileType;
        /// <summary>
        /// TileColor in format "FFAA00"
        /// </summary>
        [Ignore]
        public string TileColorHexaString
        {
            get
            {
                // A cached string is returned as is, even if TileColor has changed since.
                if (_color != null)
                    return _color;

                // The shared helper turns the nullable integer color into the hex string that the
                // two properties below parse two characters at a time.
                _color = API.Utils.StringExtensions.GetTileColorHexaString(TileColor);

                return _color;
            }
        }
        [Ignore]
        public string TileDarkerColorHexaString
        {
            get
            {
                // Fills the shared cache through TileColorHexaString when this property is read
                // first, so both color properties always work from the same string.
                if (_color == null)
                    _color = TileColorHexaString;

                // Each channel keeps its value minus the truncated value divided by 2.5, about 60
                // percent: FF is 255, 255 / 2.5 gives 102, and 255 - 102 = 153, which is 99; 80 is
                // 128, 128 / 2.5 truncates to 51, and 128 - 51 = 77, which is 4D.
                int red = int.Parse(string.Concat("", _color[0].ToString(), _color[1].ToString()), System.Globalization.NumberStyles.HexNumber);
                red -= (int)(red / 2.5);
                int green = int.Parse(string.Concat("", _color[2].ToString(), _color[3].ToString()), System.Globalization.NumberStyles.HexNumber);
                green -= (int)(green / 2.5);
                int blue = int.Parse(string.Concat("", _color[4].ToString(), _color[5].ToString()), System.Globalization.NumberStyles.HexNumber);
                blue -= (int)(blue / 2.5);

                // "X2" writes two uppercase hex digits per channel, so the result keeps the same
                // RRGGBB layout as its input.
                return red.ToString("X2") +
                       green.ToString("X2") +
                       blue.ToString("X2");
            }
        }

        [Ignore]
        public bool DarkColor
        {
            get
            {
                if (_color == null)
                    _color = TileColorHexaString;

                int red = int.Parse(string.Concat("", _color[0].ToString(), _color[1].ToString()), System.Globalization.NumberStyles.HexNumber);
                int green = int.Parse(string.Concat("", _color[2].ToString(), _color[3].ToString()), System.Globalization.NumberStyles.HexNumber);
                int blue = int.Parse(string.Concat("", _color[4].ToString(), _color[5].ToString()), System.Globalization.NumberStyles.HexNumber);
                // Weighted luminance with weights that add up to 1, so the range is 0 to 255. For
                // FFAA00: 255 × 0.3 = 76.5, 170 × 0.59 = 100.3, 0 × 0.11 = 0, total 176.8, so the
                // result is false. For FFFFFF the total is 255, so it is true. True therefore
                // marks bright tiles above 200.
                double brightness = (double)red * 0.3 + (double)green * 0.59 + (double)blue * 0.11;
                if (brightness > 200)
                    return true;
                else
                    return false;
            }
        }

        [Ignore]
        public string sHdSectionShortShortend
        {
            get
            {
                // Uses LocalizedSectionShort, which only the Dapper mapping sets, so instances
                // read from tHdSection without a localized alias give "" here.
                if (string.IsNullOrEmpty(LocalizedSectionShort))
                    return "";

                // Names longer than 36 characters keep their first 36 plus "...": a 40-character
                // name becomes 39 characters.
                return (LocalizedSectionShort.Length > 36)
                    ? LocalizedSectionShort.Substring(0, 36) + "..."
                    : LocalizedSectionShort;
            }
        }

        [Ignore]
        public string sHdSectionShortShortendForMediumTiles
        {
            get
            {
                if (string.IsNullOrEmpty(LocalizedSectionShort))
                    return "";

                // The limit is 22 but the cut is at 20: a 22-character name stays whole, and a
                // 23-character name becomes 20 characters plus "...", 23 in all.
                return (LocalizedSectionShort.Length > 22)
                    ? LocalizedSectionShort.Substring(0, 20) + "..."
                    : LocalizedSectionShort;
            }
        }

        [Ignore]
        public string mHdSectionDescShortend
        {
            get
            {
                // The short name and the description share a budget of 75 characters.
                if (string.IsNullOrEmpty(LocalizedSectionDesc))
                    return "";

                // A short name over 75 characters leaves the description at most 20 characters
                // plus "...".
                if (LocalizedSectionShort.Length > 75)
                {
                    return (LocalizedSectionDesc.Length > 20)
                        ? LocalizedSectionDesc.Substring(0, 20) + "..."
                        : LocalizedSectionDesc;
                }
                else if ((LocalizedSectionDesc.Length + LocalizedSectionShort.Length) > 75)
                    return LocalizedSectionDesc.Substring(0, 75 - LocalizedSectionShort.Length) + "...";
                else
                    return LocalizedSectionDesc;
            }
        }

        [Ignore]
        public string TimeZoneWithFallback
        {
            get
            {
                // An empty or null DefaultTimeZone triggers a database lookup; a set value is
                // returned as is.
                string ret = DefaultTimeZone;

                if (string.IsNullOrEmpty(DefaultTimeZone))
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        // The SQL CASE tests only for NULL, so a stored empty string comes back
                        // unchanged, while NULL falls back to the global DefaultTimeZone row in
                        // tProperty.
                        ret = scope.Connection.Query<string>(
                            @"
                            select
	                            case when DefaultTimeZone is null 
		                            then (select sPropertyValue from tProperty where sProperty='DefaultTimeZone') 
		                            else DefaultTimeZone
	                            end TimeZone
                            from tHdSection where iHdSectionId=@id",
                            new { id = iHdSectionId },
                            scope.Transaction).SingleOrDefault();

                        // Writes the result back so later reads skip the query. If both sources
                        // are NULL the field stays null and the query runs again on the next read.
                        DefaultTimeZone = ret;
                    }
                }

                return ret;
            }
            // The setter writes the raw field, so setting null or "" brings back the database
            // fallback on the next read.
            set => DefaultTimeZone = value;
        }
        
        [Ignore]
        public string LocalizedSection { get; set; }

        [Ignore]
        public string LocalizedSectionShort { get; private set; }

        [Ignore]
        public string LocalizedSectionDesc { get; private set; }

        // Converts the time from UTC to section local datetime
        public DateTime ConvertUtcDateToLocal(DateTime date)
        {
            // Resolves the section time zone through TimeZoneWithFallback, which may query the
            // database on the first call.
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneWithFallback);
                // ConvertTimeFromUtc throws when date has DateTimeKind.Local, so callers pass UTC
                // or unspecified values.
                return TimeZoneInfo.ConvertTimeFromUtc(date, tz);
            }
            catch (TimeZoneNotFoundException)
            {
                // An unknown zone id returns the input unchanged, still in UTC; only
                // TimeZoneNotFoundException is caught, so other failures, such as a null id, still
                // throw.
                return date;
            }
        }

        public System.Globalization.CultureInfo SectionLanguage()
        {
            // Only these six locale ids turn straight into a CultureInfo; any other value, and
            // null, which matches no constant pattern, falls back to the database default culture.
            return DefaultLanguageId switch
            {
                1029 or
                1031 or
                1033 or
                1045 or
                1051 or
                1038 => CultureInfo.GetCultureInfo(DefaultLanguageId.Value),
                _ => tLocale.GetDefaultDbCultureInfo(),
            };
        }

        /// <summary>
        /// The localized flag chooses between the view's localized texts and the raw fields. The
        /// icon URL carries LibraryIconId plus the cache parameter, whose anonymous member takes
        /// the name Value from the member access.
        /// </summary>
        public SuggestSectionModel GetSuggestModel(UrlHelper Url, bool localized = true)
        {
            // A section without its own new-ticket URL passes null; a set URL is resolved through
            // Url.Content, so app-relative paths become usable links.
            return new SuggestSectionModel(
                iHdSectionId,
                localized ? LocalizedSection : sHdSection,
                localized ? LocalizedSectionDesc : mHdSectionDesc,
                TileType,
                TileColorHexaString,
                Url.DefaultAction("Icon", "Section", new
                {
                    Id = LibraryIconId,
                    CacheParams.SectionIcons.Value
                }),
                string.IsNullOrEmpty(sHdSectionNewHdTicketUrl) ? null : Url.Content(sHdSectionNewHdTicketUrl),
                AllowSkipCustomForm,
                TargetHdSectionId,
                DefaultTicketTemplateId
            );
        }

        /// <summary>
        /// Instance form of the new-ticket column list. Unlike NewTicketTypeColumns it leaves out
        /// the four fixed ticket columns, adds no fallback SLA column, has no id check and breaks
        /// ties by the column's nOrder.
        /// </summary>
        public IEnumerable<object> GetNewTicketTypeColumns()
        {
            var type = TicketType.GetTicketTypeBySectionId(iHdSectionId);

            // The section's configured columns plus the required columns of the type's New state
            // that are not configured (see AllColumnsForUser).
            var cols =      AllColumnsForUser(iHdSectionId, type.id);
            var required =  type.RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.New);
            // Columns marked Required in the section's form editor; these rows hold only
            // iColumnId, so the match below is by id.
            var solver =    ReguiredColumnsSetInEditor(iHdSectionId);

            var tmp = new List<NewTicketFormColumn>();

            foreach (var col in cols)
            {
                // The title, description, attachments and requested-for columns are removed by
                // name, so callers that need them add them on their own.
                if (!new[] { "sHdTicket", "@Description", "@Attachments", "RequestedForPersonId" }.Contains(col.sColumn))
                {
                    // A column is required when the type's New state requires it, when the form
                    // editor marks it, or when it is the SLA column.
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = required.Any(reqCol => col.iColumnId == reqCol.iColumnId)
                                    || solver.Any(reqCol => col.iColumnId == reqCol.iColumnId)
                                    || col.sColumn == "liHdTicketSlaId",
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 0,
                        ColumnId = col.iColumnId
                    });

                }
            }

            // Adds the ticket type's remaining columns as optional Others; the ids already listed
            // are excluded, and Dapper expands the id list for the IN clause.
            var others = AllColumnsOthers(tmp.Select(x => x.ColumnId), type.id);

            foreach (var col in others)
            {
                tmp.Add(new NewTicketFormColumn
                {
                    Column = col,
                    Required = false,
                    ColumnType = FormColumnType.Others,
                    Order = col.Order ?? 0,
                    ColumnId = col.iColumnId

                });
            }

            // Sorts by form order, then by the column's own nOrder, so Others columns, whose null
            // Order counts as 0, come first unless nOrder separates them.
            return tmp.OrderBy(x => x.Order).ThenBy(x => x.Column.nOrder);            
        }

        /// <summary>
        /// Query returing section by name.
        /// </summary>
        /// <param name="sectionName">
        /// Return section by name.
        /// </param>
        /// <returns>
        /// Returns first section with specified name.
        /// </returns>
        public static tHdSection GetByName(string sectionName)
        {
            // Reads the raw table, not the localized view, so the Localized* properties stay null.
            // TOP 1 without ORDER BY means that with duplicate live names any one of them may come
            // back.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(
                    $"SELECT TOP 1 * FROM tHdSection WHERE sHdSection = @HdSection AND dHdSectionRemoved IS NULL",
                    new
                    {
                        HdSection = sectionName
                    },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// No removed-date filter here, so a soft-removed section that is still flagged default can
        /// be returned; null when no row has the flag.
        /// </summary>
        public static tHdSection Default()
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(
                    "SELECT * FROM tHdSection where bHdSectionDefault=@def",
                    new { def = true },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// Reads the localized view in the current person's locale; null when the section has no
        /// row for that locale. The includeRemoved flag only adds or drops the removed-date
        /// condition in the SQL text.
        /// </summary>
        public static tHdSection Get(int id, bool includeRemoved = false)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(@"
                        SELECT *
                        FROM vHdSectionLoc 
                        WHERE " + (!includeRemoved ? "dHdSectionRemoved IS NULL and" : "") + @" iHdSectionLocaleId = @LocaleId and iHdSectionId = @id
                        ORDER BY nHdSectionOrder, LocalizedSection",
                    new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), id = id },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// Builds the full new-ticket form for a section: configured and required columns, the
        /// fixed ticket columns when the form has no first column, a required SLA column when
        /// missing, then the remaining type columns. An id of 0 or below returns an empty list
        /// without any query.
        /// </summary>
        public static IEnumerable<NewTicketFormColumn> NewTicketTypeColumns(int iHdSectionId)
        {
            if (iHdSectionId > 0)
            {
                var type = TicketType.GetTicketTypeBySectionId(iHdSectionId);

                var cols = AllColumnsForUser(iHdSectionId, type.id);
                var required = type.RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.New);
                var solver = ReguiredColumnsSetInEditor(iHdSectionId);

                var tmp = new List<NewTicketFormColumn>();

                foreach (var col in cols)
                {
                    // Unlike the instance version, every column from AllColumnsForUser is kept
                    // here, including the fixed ones.
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = required.Any(reqCol => col.iColumnId == reqCol.iColumnId)
                                    || solver.Any(reqCol => col.iColumnId == reqCol.iColumnId)
                                    || col.sColumn == "liHdTicketSlaId",
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 0,
                        ColumnId = col.iColumnId
                    });
                }

                // The fixed columns are added when the list is empty or has no column with Order
                // 0. For example, a form configured with orders 1 and 2 gets them.
                if (!tmp.Any() || !tmp.Any(x => x.Order == 0))
                {
                    // Requested-for is optional; each default order after "??" (0 to 3) applies
                    // only when the column has no Order of its own.
                    var col = tColumn.GetByTableName("RequestedForPersonId", "tHdTicket");
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = false,
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 0,
                        ColumnId = col.iColumnId
                    });

                    // The ticket title is the only fixed column added as required.
                    col = tColumn.GetByTableName("sHdTicket", "tHdTicket");
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = true,
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 1,
                        ColumnId = col.iColumnId
                    });

                    col = tColumn.GetByTableName("@Description", "tHdTicket");
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = false,
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 2,
                        ColumnId = col.iColumnId
                    });

                    col = tColumn.GetByTableName("@Attachments", "tHdTicket");
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = false,
                        ColumnType = FormColumnType.User,
                        Order = col.Order ?? 3,
                        ColumnId = col.iColumnId
                    });
                }

                // A required SLA column is added when neither the form nor the New-state rules
                // supplied one, so every list built by this path holds exactly one SLA entry.
                if(!tmp.Any(x => x.Column.sColumn == "liHdTicketSlaId"))
                {
                    var col = tColumn.GetByTableName("liHdTicketSlaId", "tHdTicket");
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = true,
                        ColumnType = FormColumnType.SLA,
                        Order = col.Order ?? 0,
                        ColumnId = col.iColumnId
                    });
                }
                

                // Everything of the ticket type not yet listed, including the fixed columns added
                // above, is left out of the Others set by id.
                var others = AllColumnsOthers(tmp.Select(x => x.ColumnId), type.id);

                foreach (var col in others)
                {
                    tmp.Add(new NewTicketFormColumn
                    {
                        Column = col,
                        Required = false,
                        ColumnType = FormColumnType.Others,
                        Order = col.Order ?? 0,
                        ColumnId = col.iColumnId

                    });
                }

                // Sorts by Order only; LINQ OrderBy is stable, so entries with the same Order keep
                // the order in which they were added.
                return tmp.OrderBy(x => x.Order);
            }

            // Reached only for ids of 0 or below.
            return new List<NewTicketFormColumn>();
        }

        /// <summary>
        /// The first half returns the columns configured for the section with their own form order.
        /// The second half adds the required columns of the type's New state that are not
        /// configured, ordered after them: (highest configured Order, or 3 when none) + nOrder. For
        /// example, a highest order of 5 and nOrder 2 give 7, and with no configured columns the
        /// result is 3 + 2 = 5.
        /// </summary>
        public static IEnumerable<tColumn> AllColumnsForUser(int sectionId, int typeId)
        {

            // Dapper's Query buffers rows by default, so the results are complete before the scope
            // is disposed. The TicketStateId subquery uses "=", so a type must have at most one
            // non-removed New state or SQL Server raises an error.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tColumn>(
                    @"
select CL.*, NTFC.[Order] from NewTicketFormColumn NTFC
	left join vColumnLoc CL on CL.iColumnId = NTFC.ColumnId
where SectionId = @sectionId AND CL.ColumnLocaleId = @localeId and CL.Removed is NULL 

union all

SELECT CL.*, (ISNULL((select max([Order]) from NewTicketFormColumn where SectionId = @sectionId ), 3)+ CL.nOrder) as [Order]
FROM tColumn
    INNER JOIN TicketStateRequiredColumn Req ON Req.ColumnId=tColumn.iColumnId
	left join vColumnLoc CL on CL.iColumnId = tColumn.iColumnId
WHERE   Req.TicketStateId=(
            SELECT id FROM TicketState 
            WHERE TicketTypeId=@typeId AND TicketStateBehaviorId=@behavior AND Removed IS NULL
        )  AND CL.ColumnLocaleId = @localeId and CL.iColumnId NOT IN (select ColumnId from NewTicketFormColumn where SectionId = @sectionId)
order by [Order]",
                    new { typeId = typeId, sectionId = sectionId, localeId = PersonPrincipal.CurrentPerson.LocaleId(), behavior = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.New },
                    scope.Transaction);
        }

        /// <summary>
        /// Returns tColumn objects with only iColumnId filled, through the column alias; callers
        /// compare ids only.
        /// </summary>
        public static IEnumerable<tColumn> ReguiredColumnsSetInEditor(int sectionId)
        {

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tColumn>(
                    @"select ColumnId as iColumnId from NewTicketFormColumn where SectionId = @sectionId and Required = 1",
                    new { sectionId = sectionId },
                    scope.Transaction);
        }

        /// <summary>
        /// The ticket type's columns in the current locale, minus removed ones and the given ids.
        /// Dapper expands columnsId into a list, and an empty list excludes nothing.
        /// </summary>
        public static IEnumerable<tColumn> AllColumnsOthers(IEnumerable<int> columnsId, int typeId)
        {

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tColumn>(
                    @"
select  CL.* from TicketTypeColumn TTC
	left join vColumnLoc CL on CL.iColumnId = TTC.ColumnId
where CL.ColumnLocaleId = @localeId and CL.Removed is NULL AND TTC.TicketTypeId = @typeId
AND CL.iColumnId NOT IN @columnsId",
                    new { columnsId = columnsId,  typeId = typeId, localeId = PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction);
        }

        /// <summary>
        /// Same query as Get with includeRemoved set, but an id of 0 returns null without touching
        /// the database.
        /// </summary>
        public static tHdSection GetWithRemoved(int id)
        {
            if (id == 0)
                return null;

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(@"
                        SELECT *
                        FROM vHdSectionLoc 
                        WHERE iHdSectionLocaleId = @LocaleId and iHdSectionId = @id
                        ORDER BY nHdSectionOrder, LocalizedSection",
                    new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), id = id },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// After this call sHdSection, sHdSectionShort and mHdSectionDesc hold localized text, and
        /// the raw name sits in sHdSectionNonLocalized; writing such an instance back through
        /// Update would store the localized values in those columns.
        /// </summary>
        public static tHdSection GetLocalizedSection(int id)
        {
            var tmp = Get(id);

            if (tmp != null)
            {
                tmp.sHdSectionNonLocalized = tmp.sHdSection;
                tmp.sHdSection = tmp.LocalizedSection;
                tmp.sHdSectionShort = tmp.LocalizedSectionShort;
                tmp.mHdSectionDesc = tmp.LocalizedSectionDesc;
            }

            return tmp;
        }

        /// <summary>
        /// Suggests services where the user is the team member - solver, operator, manager (based on query)
        /// </summary>
        public static IEnumerable<tHdSection> SuggestInTeam(string query, int personId)
        {
            // The UNION of solver, operator and manager links removes duplicates, so a person in
            // several roles still matches each section once. The name filter from
            // LikeFilterWoDiacritics is placed into the SQL text at {0}.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
SELECT S.*
FROM vHdSectionLoc S
    INNER JOIN (
	    SELECT HdSectionId AS sectionId, PersonId AS personId FROM HdSectionSolver
	    UNION
	    SELECT HdSectionId AS sectionId, PersonId AS personId FROM vHdSectionOperator
	    UNION
	    SELECT HdSectionId AS sectionId, PersonId AS personId FROM HdSectionManager
    ) SectionTeam ON SectionTeam.sectionId = S.iHdSectionId AND SectionTeam.personId=@person
WHERE S.dHdSectionRemoved IS NULL {0}
AND S.iHdSectionLocaleId = @LocaleId
ORDER BY S.LocalizedSection", StringLib.LikeFilterWoDiacritics("LocalizedSection", query)),
                     new { person = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                     scope.Transaction);
        }

        public static IEnumerable<tHdSection> SuggestForRights(string query)
        {
            // Reads the raw table and aliases sHdSection to LocalizedSection so the name-based
            // properties work. Dapper ignores the sIcon and sHdSectionSort columns because no
            // property has those names. Sections with a target, and so link sections, are left
            // out, and no locale filter applies.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
select hds.sHdSection as LocalizedSection, hds.*, '' as sIcon, SWO.TreeSorting as sHdSectionSort from tHdSection hds 
left join vSectionWithTreeOrder SWO on SWO.iHdSectionId = hds.iHdSectionId 
where hds.dHdSectionRemoved IS NULL {0} AND hds.TargetHdSectionId IS NULL
ORDER BY LocalizedSection", StringLib.LikeFilterWoDiacritics("hds.sHdSection", query)),
                    null,
                     scope.Transaction);
        }

        public static IEnumerable<tHdSection> SuggestForTicketTemplate(string query, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Both filters are built with an empty joining word so they can be placed inside
                // one parenthesized OR.
                var sectionWhere = StringLib.LikeFilterWoDiacritics("LocalizedSection", query, string.Empty);
                var keywordsWhere = StringLib.LikeFilterWoDiacritics("LocalizedKeywords", query, string.Empty);

                // With no name filter the whole condition is dropped, so the keyword filter never
                // applies on its own.
                var filter = string.IsNullOrEmpty(sectionWhere)
                    ? string.Empty
                    : $"AND ( { sectionWhere } OR { keywordsWhere })";

                // Access comes from ftHdSectionAccess for the person with the fixed role value 7.
                // Folders, the home page and its direct children are excluded. If no home page
                // exists the subquery is NULL, the "!=" test is unknown, and only sections without
                // a parent pass.
                return scope.Connection.Query<tHdSection>($@"
SELECT S.* 
FROM ftHdSectionAccess(@person, @requiredRoles, 0) SectionAccess 
join vHdSectionLoc S on S.iHdSectionId=SectionAccess.SectionId
WHERE S.dHdSectionRemoved IS NULL { filter } AND bHdSectionFolder = 0
AND S.iHdSectionLocaleId = @LocaleId
AND S.HomePage != 1 
AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
ORDER BY S.LocalizedSection",
                    new { person = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), requiredRoles = 7 },
                    scope.Transaction);
            }
        }

        public static IEnumerable<tHdSection> SuggestSectionForRequester(string query, int personId, bool forNewTicketByOperator, bool isForMoveToService = false)
        {
            // The full-text flag is read before the scope opens and is used only when the caller
            // is not an operator creating a ticket.
            var useFts = PersonPrincipal.CurrentPerson.GetCachedFTSEnabled();

            using (var scope = ConnectionScope.Get())
            {
                if (forNewTicketByOperator)
                {
                    // Operator path: a stored procedure gets the current person as the caller and
                    // personId as the requester, with a limit of 100 rows; the query text and the
                    // move-to-service flag are passed through unchanged.
                    return scope.Connection.Query<tHdSection>(
                        "spHdSectionForRequesterSearch",
                        new
                        {
                            query = query,
                            personId = PersonPrincipal.CurrentPersonId,
                            requestedPersonId = personId,
                            limit = 100,
                            isForMoveToService = isForMoveToService
                        },
                        scope.Transaction,
                        commandType: System.Data.CommandType.StoredProcedure
                        );
                }

                if (useFts)
                {
                    // Full-text path: the name LIKE filter and the full-text keyword condition are
                    // ORed. Because AND binds tighter than OR, "1 = 1 {0}" forms one side and the
                    // keyword condition the other. DISTINCT removes the repeats that vSlaAccess
                    // can produce for one section.
                    return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT DISTINCT S.* 
                        FROM vSlaAccess SA
	                        INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SA.liSlaAccessHdSectionId AND S.iHdSectionLocaleId = @LocaleId
                            INNER JOIN HdSectionLoc SL ON SL.HdSectionId = S.iHdSectionId AND SL.LocaleId=S.iHdSectionLocaleId
                        WHERE liSlaAccessPersonId = @person AND S.dHdSectionRemoved IS NULL AND S.bHdSectionFolder = 0
	                        AND (1 = 1 {0} OR ({1}))
                        ORDER BY S.LocalizedSection", StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                SqlHelpers.FTSBuildCondition(query, new[] { "SL.HdSectionKeywords" }, null)),
                     new { person = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                     scope.Transaction);
                }

                // Without full text, both filters are LIKE conditions, and the keyword one is
                // joined with OR.
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                            SELECT DISTINCT S.* 
                            FROM vSlaAccess SA
	                            INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SA.liSlaAccessHdSectionId AND S.iHdSectionLocaleId = @LocaleId
                            WHERE liSlaAccessPersonId = @person AND S.dHdSectionRemoved IS NULL AND S.bHdSectionFolder = 0
	                            AND (1 = 1 {0} {1})
                            ORDER BY S.LocalizedSection", StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                        StringLib.LikeFilterWoDiacritics("LocalizedKeywords", query, "OR")),
                         new { person = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                         scope.Transaction);
            }
        }

        /// <summary>
        /// Searches every live section in the current locale with no access check. includeFolders
        /// goes in as a SQL parameter, while showLinks changes the SQL text itself.
        /// </summary>
        public static IEnumerable<tHdSection> SuggestAllSections(string query, bool includeFolders = false, bool showLinks = true)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                {
                    // With showLinks false the appended condition drops the home page, its direct
                    // children and any section that points to a target.
                    return scope.Connection.Query<tHdSection>(
                        string.Format(@"
                        SELECT DISTINCT S.* from  
                            vHdSectionLoc S 
                        INNER JOIN HdSectionLoc SL ON SL.HdSectionId = S.iHdSectionId AND SL.LocaleId=@LocaleId
                        WHERE  S.dHdSectionRemoved IS NULL AND (@includeFolders=1 OR S.bHdSectionFolder = 0)
                            AND (1 = 1 {0} OR ({1}))
                            AND S.iHdSectionLocaleId = @LocaleId
                            {2}
                        ORDER BY S.LocalizedSection", StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                            SqlHelpers.FTSBuildCondition(query, new[] { "SL.HdSectionKeywords" }, null),
                            showLinks == false ? @" AND S.HomePage != 1 AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null) AND TargetHdSectionId IS NULL "
                                : ""),
                    new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), includeFolders = includeFolders },
                    scope.Transaction);
                }

                // Same filters as the full-text branch, but keywords are matched with LIKE through
                // an OR-joined fragment.
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT DISTINCT S.* from  
                            vHdSectionLoc S 
                        WHERE  S.dHdSectionRemoved IS NULL AND (@includeFolders=1 OR S.bHdSectionFolder = 0)
                            AND (1 = 1 {0} {1})
                            AND S.iHdSectionLocaleId = @LocaleId
                            {2}
                        ORDER BY S.LocalizedSection",
                        StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                        StringLib.LikeFilterWoDiacritics("LocalizedKeywords", query, "OR"),
                        showLinks == false ? @" AND S.HomePage != 1 AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null) AND TargetHdSectionId IS NULL "
                            : ""),
                    new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), includeFolders = includeFolders },
                    scope.Transaction
                    );

            }
        }

        /// <summary>
        /// Knowledge-base suggestions: the section must be live, be in the current locale and match
        /// one of the person's links (manager, operator, solver, exceptional solver, reader or SLA
        /// access). The home page and its direct children are excluded.
        /// </summary>
        public static IEnumerable<tHdSection> SuggestSectionForKB(string query, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                {
                    // The EXISTS test keeps a single row per section without DISTINCT, since the
                    // role links are checked rather than joined.
                    return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT * 
                        FROM vHdSectionLoc as S
                        INNER JOIN HdSectionLoc SL ON SL.HdSectionId = S.iHdSectionId AND SL.LocaleId=S.iHdSectionLocaleId
                        WHERE S.dHdSectionRemoved IS NULL
	                        AND (1 = 1 {0} OR ({1}))
                            AND S.iHdSectionLocaleId = @LocaleId
	                        AND exists (
			                        SELECT HdSectionId AS SectionId FROM HdSectionManager vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId AS SectionId FROM vHdSectionOperator vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId AS SectionId FROM HdSectionSolver vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT SectionId AS SectionId FROM vHdSectionExceptionalSolver vsa
			                        WHERE PersonId = @userId AND vsa.SectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId FROM HdSectionReader vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT liSlaAccessHdSectionId FROM vSlaAccess vsa
			                        WHERE vsa.liSlaAccessPersonId = @userId AND vsa.liSlaAccessHdSectionId  = S.iHdSectionId
	                        )
                            AND S.HomePage != 1 
                            AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
                        ORDER BY S.LocalizedSection",
                StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                SqlHelpers.FTSBuildCondition(query, new[] { "SL.HdSectionKeywords" }, null)),
                    new { userId = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction);
                }

                // Same role and home-page rules as above, with LIKE matching on keywords instead
                // of the full-text condition.
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT * 
                        FROM vHdSectionLoc as S
                        WHERE S.dHdSectionRemoved IS NULL
	                        AND (1 = 1 {0} {1})
                            AND S.iHdSectionLocaleId = @LocaleId
	                        AND exists (
			                        SELECT HdSectionId AS SectionId FROM HdSectionManager vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId AS SectionId FROM vHdSectionOperator vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId AS SectionId FROM HdSectionSolver vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT SectionId AS SectionId FROM vHdSectionExceptionalSolver vsa
			                        WHERE PersonId = @userId AND vsa.SectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT HdSectionId FROM HdSectionReader vsa
			                        WHERE PersonId = @userId AND vsa.HdSectionId = S.iHdSectionId
			                        UNION ALL
			                        SELECT liSlaAccessHdSectionId FROM vSlaAccess vsa
			                        WHERE vsa.liSlaAccessPersonId = @userId AND vsa.liSlaAccessHdSectionId  = S.iHdSectionId
	                        )
                            AND S.HomePage != 1 
                            AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
                        ORDER BY S.LocalizedSection",
                    StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                    StringLib.LikeFilterWoDiacritics("LocalizedKeywords", query, "OR")),
                    new { userId = personId, LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction);
            }
        }

        /// <summary>
        /// Requester catalog search: only sections effectively shown in the service catalog, plus
        /// folders that point to a target. The person needs SLA access either to the section itself
        /// or to the section that a link points to.
        /// </summary>
        public static IEnumerable<tHdSection> SuggestSectionForRequesterAvailableOnly(string query, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                {
                    // The second half of the IN list maps SLA access on a target section to every
                    // link section whose TargetHdSectionId points to it.
                    return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT DISTINCT 
	                        S.*
                        FROM vHdSectionEffectiveShowInServiceCatalog SE
                            INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SE.iHdSectionId AND S.iHdSectionLocaleId = @iLocaleId
                            INNER JOIN HdSectionLoc SL ON SL.HdSectionId = S.iHdSectionId AND SL.LocaleId=S.iHdSectionLocaleId
                        WHERE S.dHdSectionRemoved IS NULL AND (S.bHdSectionFolder = 0 OR (S.bHdSectionFolder = 1 AND S.TargetHdSectionId IS NOT NULL))
                            AND (1 = 1 {0} OR ({1}))
                            AND SE.EffectiveShowInServiceCatalog = 1
                            AND SE.iHdSectionId IN 
							(
								SELECT liSlaAccessHdSectionId 
								FROM vSlaAccess  
								WHERE liSlaAccessPersonId = @person
								UNION ALL
								SELECT S.iHdSectionId 
								FROM vSlaAccess SA  
									JOIN tHdSection S ON SA.liSlaAccessHdSectionId = S.TargetHdSectionId
								WHERE liSlaAccessPersonId = @person
							)
                        ORDER BY LocalizedSection",
                StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                SqlHelpers.FTSBuildCondition(query, new[] { "SL.HdSectionKeywords" }, null)),
                     new { person = personId, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                     scope.Transaction);
                }

                // Same access and catalog rules, with LIKE matching on keywords.
                return scope.Connection.Query<tHdSection>(
                    string.Format(@"
                        SELECT DISTINCT 
	                        S.*
                        FROM vHdSectionEffectiveShowInServiceCatalog SE
                            INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SE.iHdSectionId AND S.iHdSectionLocaleId = @iLocaleId
                        WHERE S.dHdSectionRemoved IS NULL AND (S.bHdSectionFolder = 0 OR (S.bHdSectionFolder = 1 AND S.TargetHdSectionId IS NOT NULL))
                            AND (1 = 1 {0} {1})
                            AND SE.EffectiveShowInServiceCatalog = 1
                            AND SE.iHdSectionId IN 
							(
								SELECT liSlaAccessHdSectionId 
								FROM vSlaAccess  
								WHERE liSlaAccessPersonId = @person
								UNION ALL
								SELECT S.iHdSectionId 
								FROM vSlaAccess SA  
									JOIN tHdSection S ON SA.liSlaAccessHdSectionId = S.TargetHdSectionId
								WHERE liSlaAccessPersonId = @person
							)
                        ORDER BY LocalizedSection",
                StringLib.LikeFilterWoDiacritics("LocalizedSection", query),
                StringLib.LikeFilterWoDiacritics("LocalizedKeywords", query, "OR")),
                     new { person = personId, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                     scope.Transaction);
            }
        }

        public static void SaveCustomColumns(int id, IEnumerable<ColumnValue> values)
        {
            // Loads through Get, so a removed section or one with no row in the current locale is
            // skipped without error.
            var model = tHdSection.Get(id);
            model?.CustomColumns.UpdateValues(values);
        }

        /// <summary>
        /// Joins the section's TicketTypeId to TicketType.id; null when the section does not exist.
        /// </summary>
        public static TicketType GetType(int id)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<TicketType>(@"
SELECT TicketType.* 
FROM tHdSection
    INNER JOIN TicketType on TicketTypeId=id
WHERE iHdSectionId=@sectionId",
                    new { sectionId = id },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// A null id returns the live root sections, and a value returns the live direct children.
        /// Both use the current locale and sort by order and then by localized name.
        /// </summary>
        public static IEnumerable<tHdSection> GetChildSections(int? id)
        {
            IEnumerable<tHdSection> sections = null;

            using (var scope = ConnectionScope.Get())
            {
                if (id.HasValue)
                    sections = scope.Connection.Query<tHdSection>(@"
SELECT *
FROM vHdSectionLoc 
WHERE dHdSectionRemoved IS NULL and liHdSectionParentHdSectionId=@id and iHdSectionLocaleId = @LocaleId
ORDER BY nHdSectionOrder, LocalizedSection
",
                        new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), id = id },
                        scope.Transaction
                        );
                else
                    sections = scope.Connection.Query<tHdSection>(@"
SELECT *
FROM vHdSectionLoc 
WHERE dHdSectionRemoved IS NULL and liHdSectionParentHdSectionId IS NULL and iHdSectionLocaleId = @LocaleId
ORDER BY nHdSectionOrder, LocalizedSection",
                        new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                        scope.Transaction
                        );
            }

            return sections;
        }

        /// <summary>
        /// Returns true if at least one user if in section sectionId.
        /// </summary>
        public static bool HasSomeExceptionalSolvers(int sectionId)
        {
            // True when the count of persons in the exceptional solver view for the section is
            // above zero; an unknown section gives 0 and so false.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int>(
                    "select count(PersonId) cnt from vHdSectionExceptionalSolver where SectionId = @sectionId",
                    new { sectionId = sectionId }, scope.Transaction).FirstOrDefault() > 0;
        }



        /// <summary>
        /// Counts exceptional solvers of the section who, for every listed ticket, have a row whose
        /// requester role is one of that ticket's requester's roles. An empty id list adds no
        /// conditions and gives the same answer as HasSomeExceptionalSolvers(sectionId).
        /// </summary>
        public static bool HasSomeExceptionalSolversForTickets(int sectionId, string ids)
        {
            var idsList = ids.ToIntList(',');

            var query = 
                "select count(PersonId) cnt from vHdSectionExceptionalSolver es where es.SectionId = @sectionId \n";

            // Each parsed id adds one more AND EXISTS line, so the requirement grows with every
            // ticket; the id is formatted into the SQL text, and the section id stays a parameter.
            foreach (var id in idsList)
            {
                var subCond =                     
                    $@" AND EXISTS (SELECT 1 FROM vHdSectionExceptionalSolver WHERE SectionId = @sectionId
				                        AND RequesterRoleId IN (select liRolePersonRoleId
				                            from tRolePerson rp
				                            inner join tHdTicket t on t.liHdTicketUserPersonId = rp.liRolePersonPersonId
				                            where iHdTicketId = {id} and PersonId = es.PersonId))";

                query += subCond + "\n";
            }

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int>(query,
                    new { sectionId = sectionId }, scope.Transaction).FirstOrDefault() > 0;
        }

        /// <summary>
        /// Returns true if at least one user if in section sectionId and specified ticket.
        /// </summary>
        public static bool HasSomeExceptionalSolvers(int sectionId, int ticketId)
        {
            // Matches when any role of the ticket's requester, found through tRolePerson, is the
            // RequesterRoleId of an exceptional solver row of the section.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int>(@"
                    select count(PersonId) cnt 
                    from vHdSectionExceptionalSolver 
                    where SectionId = @sectionId
                    and RequesterRoleId IN (select liRolePersonRoleId from tRolePerson rp 
										inner join tHdTicket t on t.liHdTicketUserPersonId = rp.liRolePersonPersonId 
										where iHdTicketId = @ticketId)",
                    new
                    {
                        ticketId = ticketId,
                        sectionId = sectionId
                    },
                    scope.Transaction).FirstOrDefault() > 0;
        }

        /// <summary>
        /// Return true if the section has defined solver group(s)
        /// </summary>
        public static bool HasSolverGroups(int sectionId)
        {
            // The CASE is cast to bit so Dapper maps it to bool; with no solver-group rights row
            // it returns 0 and so false.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<bool>(@"
                    SELECT CAST(CASE WHEN (EXISTS(
                        SELECT *
                        FROM tHdSectionRights as sr
                        WHERE sr.liHdSectionRightsHdSectionId = @sectionId AND sr.SolverGroup = 1
                    )) THEN 1 ELSE 0 END AS bit)",
                    new { sectionId = sectionId }, scope.Transaction).FirstOrDefault();
        }

        public static bool GetShowInServiceCatalog(int sectionId)
        {
            // Dapper.Contrib Get by key on the raw table, called without the scope's transaction;
            // the section must exist, since the property is read straight off the result.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Get<tHdSection>(sectionId).ShowInServiceCatalog;
        }

        public static bool IsItSectionFolder(int sectionId)
        {
            // False both for a non-folder and for a missing section, since FirstOrDefault of bool
            // gives false.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<bool>(
                    @"
                     select bHdSectionFolder from tHdSection where iHdSectionId = @sectionId",
                    new { sectionId = sectionId },
                    scope.Transaction).FirstOrDefault();
        }

        public static int? GetDefaultTemplateId(int sectionId)
        {
            // Null both for a missing section and for an empty column; unlike
            // GetDefaultTicketTemplateId it does not check the removed date or the custom URL.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int?>(
                    @"
                     select DefaultTicketTemplateId from tHdSection where iHdSectionId = @sectionId",
                    new { sectionId = sectionId },
                    scope.Transaction).FirstOrDefault();
        }

        public static tHdSection GetByTicket(int ticketId)
        {
            // The WHERE test on the view's locale turns the LEFT JOIN into a filter, so a ticket
            // whose section has no row in the current locale returns null.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tHdSection>(@"
                        SELECT S.*
                        FROM tHdTicket T
                        LEFT JOIN vHdSectionLoc S ON S.iHdSectionId = T.liHdTicketHdSectionId
                        WHERE S.iHdSectionLocaleId = @LocaleId and T.iHdTicketId = @id
                        ORDER BY S.nHdSectionOrder, S.LocalizedSection",
                    new { LocaleId = PersonPrincipal.CurrentPerson.LocaleId(), id = ticketId },
                    scope.Transaction).FirstOrDefault();
        }

        public static int GetHomePageSectionId()
        {
            // Returns 0 when no live section has the home-page flag; with several flagged, which
            // one comes back is not fixed.
            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<int>(@"
                        SELECT iHdSectionId
                        FROM tHdSection 
                        WHERE HomePage = 1 and dHdSectionRemoved is null",
                    null, scope.Transaction);
        }

        /// <summary>
        /// Works out by how many characters the full section path would exceed the sHdSection
        /// column if the new short name were saved. For a new section it starts from the parent's
        /// path plus the name and one separator. For an update it takes the longest path in the
        /// section's subtree and adds the change in short-name length.
        /// </summary>
        private static int GetPathOversizeLength(SectionEditModel model, bool create)
        {
            using (var scope = ConnectionScope.Get())
            {
                var sql = @"
                    DECLARE @maxColumnLength INT
                    DECLARE @maxPathLength INT
                    DECLARE @maxLocalizedPathLength INT";
                // For a create, sectionId is the parent id, and the base is the parent's longest
                // raw or localized path.
                if (create)
                {
                    sql += @"
                    DECLARE @deltaLength INT = @newNameLength + 1

                    SELECT @maxPathLength = MAX(LEN(s.sHdSection)), @maxLocalizedPathLength = MAX(LEN(sl.HdSection))
                    FROM tHdSection AS s
                    INNER JOIN HdSectionLoc AS sl ON sl.HdSectionId = s.iHdSectionId
                    WHERE s.iHdSectionId = @sectionId";
                }
                else
                {
                    // For an update, a recursive CTE walks from the section through all of its
                    // descendants, because renaming a section lengthens every path below it.
                    sql += @"
                    DECLARE @currentLength INT = ISNULL((SELECT LEN(sHdSectionShort) FROM tHdSection WHERE iHdSectionId = @sectionId), 0)
                    DECLARE @deltaLength INT = @newNameLength - @currentLength

                    ;WITH cte
                    AS
                    (
	                    SELECT s.iHdSectionId, LEN(s.sHdSection) AS [Length], LEN(sl.HdSection) AS [LocalizedLength]
	                    FROM tHdSection AS s
	                    INNER JOIN HdSectionLoc AS sl ON sl.HdSectionId = s.iHdSectionId
	                    WHERE s.iHdSectionId = @sectionId

	                    UNION ALL

	                    SELECT s.iHdSectionId, LEN(s.sHdSection) AS [Length], LEN(sl.HdSection) AS [LocalizedLength]
	                    FROM cte
	                    INNER JOIN tHdSection AS s ON s.liHdSectionParentHdSectionId = cte.iHdSectionId
	                    INNER JOIN HdSectionLoc AS sl ON sl.HdSectionId = s.iHdSectionId
                    )
                    SELECT @maxPathLength = MAX(cte.[Length]), @maxLocalizedPathLength = MAX(cte.[LocalizedLength])
                    FROM cte";
                }
                // The larger of the raw and localized maxima is used; ISNULL covers a raw maximum
                // of NULL. The result is maxPath + delta - column length: with a 100-character
                // column, a 95-character parent path and a 9-character new name it gives 95 + 10 -
                // 100 = 5.
                sql += @"
                    IF ISNULL(@maxPathLength, 0) < @maxLocalizedPathLength
	                    SET @maxPathLength = @maxLocalizedPathLength

                    SELECT @maxColumnLength = CHARACTER_MAXIMUM_LENGTH
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = 'tHdSection' AND COLUMN_NAME = 'sHdSection'

                    SELECT @maxPathLength + @deltaLength - @maxColumnLength AS [OversizeLength]";
                // Reads the values from the unsaved model; only the new short name's length is
                // sent, not the name itself.
                return scope.Connection.ExecuteScalar<int>(sql,
                    new
                    {
                        sectionId = create ? model.liHdSectionParentHdSectionId : model.iHdSectionId,
                        newNameLength = model.sHdSectionShort.Length
                    },
                    scope.Transaction);
            }
        }

        /// <summary>
        /// Saves the edit model as one transaction: the row and the related settings for an
        /// existing section, or creation through the API for a new one. Then the message tag is
        /// stored, the path names are rebuilt and the custom columns are saved. A truncation error
        /// while rebuilding names rolls back and becomes a validation error on the short name.
        /// </summary>
        public static void CreateOrUpdate(SectionEditModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // Blank time zones are stored as NULL, because TimeZoneWithFallback's SQL falls
                // back to the global setting only for NULL.
                if (string.IsNullOrWhiteSpace(model.DefaultTimeZone))
                    model.DefaultTimeZone = null;


                var newSec = model.iHdSectionId == 0;
                if (!newSec)
                {
                    // The stored row is read inside the transaction before the update, so the old
                    // icon, target and ticket type can be compared with the new values.
                    var section = scope.Connection.Get<tHdSection>(model.iHdSectionId, scope.Transaction);
                    model.TicketNameTemplate = section.TicketNameTemplate;  //assign string from original data, because it is not editable in model

                    // A different library icon clears IconName.
                    if (model.LibraryIconId != section.LibraryIconId)
                        model.IconName = null;

                    // Dapper.Contrib writes every non-[Ignore] property of tHdSection from the
                    // model.
                    scope.Connection.Update<tHdSection>(model, scope.Transaction);

                    

                    // Inheritance is switched off only when a target is set and differs from the
                    // stored one; clearing the target does not turn it back on here.
                    if (model.TargetHdSectionId.HasValue && model.TargetHdSectionId != section.TargetHdSectionId)
                    {
                        API.SD.Section.EnableInheritance(model.iHdSectionId, false);
                    }

                    // The asset class list is changed only when the model asks for it.
                    if (model.UpdateMyAssetClasses)
                    {                        
                        UpdateMyAsssetClasses(model.iHdSectionId, model.MyAssetClasses);
                    }

                    // An id above 0 means a notification settings row already exists. It is
                    // deleted when the model holds the defaults and updated otherwise.
                    if (model.NotificationSettings.iHdSectionPersonId > 0)
                    {
                        if (model.NotificationSettingsDefault())
                        {
                            scope.Connection.Delete(model.NotificationSettings, scope.Transaction);
                        }
                        else
                        {
                            scope.Connection.Update(model.NotificationSettings, scope.Transaction);
                        }

                        // Each NotificationKind value sets bActive on the section's template of
                        // that kind, using CustomNotifications at the enum's numeric value, so
                        // that list must have an entry for every such index. This runs only when a
                        // settings row already existed.
                        foreach (var notificationKind in System.Enum.GetValues(typeof(NotificationKind)))
                        {
                            scope.Connection.Execute(@"update tEmailTemplate
                                set bActive = @Active
                                where liHdSectionId = @SectionId and sNotificationKind = @Kind;",
                            new
                            {
                                Active = model.CustomNotifications[(int)notificationKind].UseCustom,
                                SectionId = model.iHdSectionId,
                                Kind = notificationKind.ToString()
                            }, scope.Transaction);
                        }
                    }
                    else if(!model.NotificationSettingsDefault())
                    {
                        // With no row yet, one is inserted only for non-default settings.
                        scope.Connection.Insert(model.NotificationSettings, scope.Transaction);
                    }

                    if (model.TicketTypeId != section.TicketTypeId)
                    {
                        // A changed ticket type recalculates SLA paused hours for every ticket of
                        // the section, which can take long on large sections.
                        RecalcSlaPausedHoursForSection(model.iHdSectionId);
                    }

                }
                else
                {
                    // New sections are created through the API, and the returned id is stored on
                    // the model so the following steps refer to the new row.
                    model.iHdSectionId = API.SD.Section.Create(model.ToApiModel());

                    // The notification settings get the new section id before the optional insert.
                    model.NotificationSettings.liHdSectionPersonHdSectionId = model.iHdSectionId;
                    if (!model.NotificationSettingsDefault())
                    {
                        scope.Connection.Insert(model.NotificationSettings, scope.Transaction);
                    }

                    if (model.UpdateMyAssetClasses)
                    {
                        var myAssets = model.MyAssetClasses.ToIntList(',');
                        
                        // Only class ids that exist in tblClass and are not yet linked to the
                        // section are inserted.
                        scope.Connection.Query(
                            @"insert into HdSectionNodeClassMyAssets select @id as HdSectionId,intClassId as NodeClassId from tblClass where intClassId in @classes and intClassId not in (select NodeClassId from HdSectionNodeClassMyAssets where HdSectionId = @id)",
                            new { id = model.iHdSectionId, classes = myAssets },
                            scope.Transaction);
                    }
                }

                // Sections without a target store their tag prefix and suffix pair unless that
                // exact pair already exists.
                if (!model.TargetHdSectionId.HasValue)
                {
                    scope.Connection.Execute(
                        @"insert into HdSectionMessageTag (Prefix, Suffix)
                    select @Prefix, @Suffix
                    where not exists (select Prefix, Suffix from HdSectionMessageTag where Prefix = @Prefix and Suffix = @Suffix)",
                        new
                        {
                            Prefix = model.sHdSectionMessageTagPrefix,
                            Suffix = model.sHdSectionMessageTagSuffix
                        },
                        scope.Transaction);
                }

                //Set names with updated path
                try
                {
                    // Runs after all writes so the stored procedure rebuilds the path names from
                    // the saved values.
                    scope.Connection.Execute("exec spHdSection_UpdateName @SectionId", new { SectionId = model.iHdSectionId }, scope.Transaction);
                }
                catch (Microsoft.Data.SqlClient.SqlException e)
                {
                    // Rolls back before the oversize check, so GetPathOversizeLength reads the
                    // stored data and the model, not the half-saved changes.
                    scope.RollbackTransaction();
                    if (e.Number == 2628 || e.Number == 8152) //The string or binary data would be truncated. or String or binary data would be truncated.
                    {
                        // The computed number of extra characters goes into the validation
                        // exception together with the localized message.
                        var oversizeLength = GetPathOversizeLength(model, newSec);
                        throw new Models.Exceptions.ValidationException("sHdSectionShort", Resources.Localization.FullServiceNameTooLong, oversizeLength);
                    }
                    // Any other SQL error is rethrown after the rollback.
                    throw;
                }

                if (!model.TargetHdSectionId.HasValue)
                {
                    // A new section's custom columns still have id 0, so they are pointed at the
                    // new section id before saving.
                    if (model.CustomCols.Id == 0)
                    {
                        model.CustomCols.Id = model.iHdSectionId;
                    }

                    model.CustomCols.UpdateValues();
                }

                // Nothing is committed before this point, so an exception anywhere earlier leaves
                // the changes uncommitted.
                scope.CommitTransaction();               
            }
        }

        /// <summary>
        /// Syncs the section's asset classes with a comma-separated list. Links not in the list are
        /// deleted, and listed classes that exist in tblClass but are not linked are inserted. For
        /// example, stored {1, 2, 3} and a new value "2,4" delete 1 and 3 and add 4.
        /// </summary>
        private static void UpdateMyAsssetClasses(int id, string myAssetClasses)
        {
            using (var scope = ConnectionScope.Get())
            {
                // modify instead of simple delete in order to keep item id (no plugins generally uses it)
                var myAssets = myAssetClasses.ToIntList(',');

                scope.Connection.Query(
                            @"delete from HdSectionNodeClassMyAssets where HdSectionId = @id and NodeClassId not in @classes",
                            new { id = id, classes = myAssets },
                            scope.Transaction);

                scope.Connection.Query(
                            @"insert into HdSectionNodeClassMyAssets select @id as HdSectionId,intClassId as NodeClassId from tblClass where intClassId in @classes and intClassId not in (select NodeClassId from HdSectionNodeClassMyAssets where HdSectionId = @id)",
                            new { id = id, classes = myAssets },
                            scope.Transaction);
            }
        }

        private static void RecalcSlaPausedHoursForSection(int sectionId)
        {
            // Passed to Dapper as the command timeout in seconds, since the loop calls the
            // procedure once per ticket.
            var timeout = 300;
            // The temp table lists every ticket of the section; the loop takes any unprocessed id,
            // runs spUpdateSlaPausedHours for it and marks it done, until none is left.
            var sql = @"create table #ticketsToUpdate ( id int primary key, processed int)

            insert into #ticketsToUpdate select iHdTicketId,0 from tHdTicket where liHdTicketHdSectionId=@sectionId

            while(exists(select 1 from #ticketsToUpdate where processed=0))
            begin

	            declare @id int;
	            select @id=id from #ticketsToUpdate where processed=0

	            exec spUpdateSlaPausedHours @id
	            update #ticketsToUpdate set processed=1 where id = @id
            end

            drop table #ticketsToUpdate";

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { sectionId = sectionId }, scope.Transaction, timeout);
            }
        }

        /// <summary>
        /// Removes or recovers a section together with all of its descendants in one transaction.
        /// Removal stamps the UTC time, and recovery clears it and then recalculates inheritance
        /// for each section brought back.
        /// </summary>
        public static void RemoveOrRecoverSection(int sectionId, bool removeSection)
        {
            using (var sc = ConnectionScope.Get())
            {
                sc.BeginTransaction();

                //Get id's of sections to recover/remove
                var processSectionIds = sc.Connection.Query<int>(@"
                    with SectionTree(ParentId, SectionId) as 
		            ( 
		                select iHdSectionId, iHdSectionId 
		                from tHdSection 
		                where iHdSectionId = @sectionId
		                union all 
		                select SectionId, iHdSectionId 
		                from tHdSection S 
		                join SectionTree ST on S.liHdSectionParentHdSectionId = ST.SectionId 
		                where S.liHdSectionParentHdSectionId = ST.SectionId
                    )
                    select distinct SectionId from SectionTree",
                        new { sectionId = sectionId }, sc.Transaction);

                //Recover/remove sections
                sc.Connection.Query(@"
		            UPDATE tHdSection SET dHdSectionRemoved = (CASE WHEN @removed = 1 THEN GETUTCDATE() ELSE NULL END) 
		            WHERE iHdSectionId IN @processSectionIds",
                        new { processSectionIds = processSectionIds, removed = removeSection }, sc.Transaction);

                // Inheritance is recalculated only on recovery, once per recovered id, before the
                // commit.
                if (!removeSection)
                    foreach (int processSectionrecoveredId in processSectionIds)
                        //Recalculate inheritance for recovered sections
                        API.SD.Section.RecalculateInheritance(processSectionrecoveredId, false);

                sc.CommitTransaction();
            }
        }

        /// <summary>
        /// Null for a removed section, for one with its own new-ticket URL and for one without a
        /// default template.
        /// </summary>
        public static int? GetDefaultTicketTemplateId(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int?>(
                    "select DefaultTicketTemplateId from tHdSection where iHdSectionId = @Id and dHdSectionRemoved is null and sHdSectionNewHdTicketUrl is null",
                    new { Id = sectionId },
                    scope.Transaction).FirstOrDefault();
        }

        /// <summary>
        /// Returns the shared default template of several comma-separated sections, or null. For
        /// example, "3,5" where both use template 7 gives 7; if one has 7 and the other none,
        /// DISTINCT keeps both 7 and NULL, so the result is null.
        /// </summary>
        public static int? GetDefaultTicketTemplateId(string sectionIds)
        {
            if (string.IsNullOrEmpty(sectionIds)) return null;

            using (var scope = ConnectionScope.Get())
            {
                // The split strings are sent as the IN list and are left for SQL Server to compare
                // with the integer ids.
                var result = scope.Connection.Query<int?>(@"select distinct DefaultTicketTemplateId from tHdSection 
                        where iHdSectionId in @Ids and dHdSectionRemoved is null and sHdSectionNewHdTicketUrl is null",
                    new { Ids = sectionIds.Split(',') },
                    scope.Transaction);

                // Exactly one distinct value is needed; zero rows or several values give null.
                if (result.Count() == 1)
                    return result.First();
                else
                    return null;
            }
        }

        /// <summary>
        /// Builds the form title from localized resources: the generic request word when no ticket
        /// type is given, otherwise the type's localized name, with "Linked" inserted for linked
        /// tickets.
        /// </summary>
        public static string GetFormHeading(int? ticketTypeId, bool linkedTicket)
        {
            if (!ticketTypeId.HasValue)
            {
                if (!linkedTicket)
                    return Resources.Localization.New + " - " + Resources.Localization.Request;
                else
                    return Resources.Localization.New + " " + Resources.Localization.Linked + " - " + Resources.Localization.Request;
            }

            var heading = "";
            using (var scope = ConnectionScope.Get())
            {
                // Indexing [0] needs a localized type row for the current locale and throws when
                // the list is empty.
                heading = scope.Connection.Query<string>(
                            @"
                            SELECT c.LocalizedType TicketType FROM vTicketTypeLoc c
                            where id=@id AND TicketTypeLocaleId = @iLocaleId",
                            new { id = ticketTypeId.Value, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                            scope.Transaction).ToList()[0];
            }

            if (!linkedTicket)
                return Resources.Localization.New + " - " + heading;
            else
                return Resources.Localization.New + " " + Resources.Localization.Linked + " - " + heading;
        }

        /// <summary>
        /// True when the Impact or Urgency column is on the section's new-ticket form or among its
        /// ticket type's columns. With no match the query returns no row, and FirstOrDefault gives
        /// false.
        /// </summary>
        public static bool IsShowingImpactOrUrgency(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<bool>(@"
                    declare @ImpactId int = (SELECT iColumnId FROM tColumn WHERE sColumn = 'Impact')
                    declare @UrgencyId int = (SELECT iColumnId FROM tColumn WHERE sColumn = 'Urgency')
                    SELECT 1
                    WHERE EXISTS  
                    (
                        select id from NewTicketFormColumn 
                        where SectionId = @sectionId
                            and ColumnId IN (@ImpactId, @UrgencyId)
                        union
                        select id from TicketTypeColumn 
                        where TicketTypeId = (SELECT TOP 1 TicketTypeId FROM tHdSection WHERE iHdSectionId = @sectionId)
	                        AND ColumnId IN (@ImpactId, @UrgencyId)
                    )",
                    new { sectionId}, scope.Transaction).FirstOrDefault();
            }

        }
    }
}
