/*
 * Backs the edit form for a service desk section: it loads one tHdSection row with its related
 * settings, derives the form-only fields, and supplies the option lists the view renders. Get is
 * the entry point for an existing section; the parameterless constructor supplies the defaults for
 * a new one. Get opens a transaction for the section row, its section-level notification row and
 * the shown-column summary, then reads asset classes, custom notifications and custom columns
 * outside it. Tile colours move between a stored integer in B-G-R byte order and an "#RRGGBB"
 * string, and ToApiModel maps the edited model back to the plain database type through AutoMapper.
 * Each option-list getter runs its own query every time it is read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using AutoMapper;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SectionEditModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionEditModel : Database.tHdSection
    {
        public enum EwsAuthenticationType
        {
            OAuth,
            Basic,
            /// <summary>
            /// OAuth 2 (client secret): the same as OAuth.
            /// </summary>
            Oauth2 = OAuth
        }

        public Database.tHdSectionPerson NotificationSettings { get; set; }
        public List<CustomNotification> CustomNotifications { get; set; }
        public bool SectionShortcutCheckbox { get; set; }
        public string TileColorHex { get; set; }
        public string TileColorPicker { get; set; }
        public bool UseExchangeServer { get; set; }
        public bool UseEwsOAuth { get; set; } // OAuth ON/OFF

        public string EwsLogin { get; set; }
        public bool UseMessageFolder { get; set; }
        public bool UseTargetSection { get; set; }
        public CustomColumns CustomCols { get; set; }
        public string ShowedColumnsString { get; set; }
        public string MyAssetClasses { get; set; }
        public bool Popup { get; set; }

        /// <summary>
        /// Read live from a database property on every access, not stored on the model.
        /// </summary>
        public bool IsEwsDelegatedPermsEnabled
        {
            get
            {
                return DbProperty.SD_LoadingMessages_EwsEnableDelegatedPermissions;
            }
        }

        /// <summary>
        /// True when at least one HdSectionEwsTokens row exists for iHdSectionId; it opens a
        /// connection and queries on every read.
        /// </summary>
        public bool IsTokenAvailable
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<bool>("SELECT 1 FROM HdSectionEwsTokens WHERE HdSectionId=@sectionId", new { sectionId = iHdSectionId }).Any();
                }
            }
        }

        public EwsAuthenticationType EwsAuthType { get; set; }

        /// <summary>
        /// Supplies the shown-column list that Get condenses into ShowedColumnsString.
        /// </summary>
        private INewTicketSectionFormService _sectionFormService = new NewTicketSectionFormService();

        public List<SuggestDictModel> MyAssetClassesSuggests { get; set; } = new List<SuggestDictModel>();
        public bool UpdateMyAssetClasses { get; set; } = true;

        /// <summary>
        /// Registers the map that ToApiModel uses, so posted form values can be turned back into a
        /// plain tHdSection.
        /// </summary>
        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<SectionEditModel, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection>();
            }
        }

        /// <summary>
        /// Defaults for a brand-new section; Get overwrites most of these for an existing one.
        /// Dapper builds its result through this constructor, so any value Get does not reassign
        /// keeps the default set here.
        /// </summary>
        public SectionEditModel()
        {
            NotificationSettings = new Database.tHdSectionPerson
            {
                liHdSectionPersonHdSectionId = 0
            };

            CustomNotifications = CustomNotification.GetEmptyCustomNotifications();

            // For a new section this uses the "true" overload; Get replaces it with the id-based
            // overload for an existing one.
            CustomCols = new CustomColumns(true, nameof(tHdSectionCust));
            // Placeholder until Get builds the real comma-separated list of shown columns.
            ShowedColumnsString = "-";
            LibraryIconId = 1;
            HomePage = false;
            UserManagerCanReadTickets = true;

            UseExchangeServer = true;
        }

        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection ToApiModel()
        {
            var mapper = Infrastructure.AutoMapperConfig.Configuration.CreateMapper();
            return mapper.Map<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection>(this);
        }

        /// <summary>
        /// The returned object is a new instance read from the database, not this one; the current
        /// instance only supplies _sectionFormService.
        /// </summary>
        public SectionEditModel Get(int id)
        {
            SectionEditModel result;

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                result = scope.Connection.Query<SectionEditModel>("select * from tHdSection where iHdSectionId = @SectionId", new { SectionId = id }, scope.Transaction).SingleOrDefault();

                // Only the row whose person id is null is read, which holds the section-wide
                // notification defaults; rows for individual people are ignored here.
                result.NotificationSettings = scope.Connection.Query<Database.tHdSectionPerson>("select * from tHdSectionPerson where liHdSectionPersonHdSectionId = @SectionId and liHdSectionPersonPersonId is null", new { SectionId = id }, scope.Transaction).SingleOrDefault();
                if (result.NotificationSettings is null)
                    result.NotificationSettings = new Database.tHdSectionPerson { liHdSectionPersonHdSectionId = id };

                // The request-name column is listed only when IsNameShown is set, and mandatory
                // columns get a trailing asterisk, so columns titled "Subject" (mandatory) and
                // "Note" produce "Subject*, Note".
                var showedColumnsNames =
                    _sectionFormService.GetShownColumns(id)
                        .Where(f => f.SpecificColumnType != SpecificColumnType.RequestName || f.IsNameShown)
                        .Select(x => x.Type == ColumnType.Mandatory ? x.Title + "*" : x.Title);

                result.ShowedColumnsString = string.Join(", ", showedColumnsNames);

                // A follow-up request with no target section defaults to the same section being
                // edited.
                if (result.CreateNewFollowingRequest)
                {
                    if (!result.CreateNewFollowingRequestToSection.HasValue)
                        result.CreateNewFollowingRequestToSection = id;
                }

                scope.CommitTransaction();
            }

            // These three reads open their own connections after the transaction above has been
            // committed.
            result.MyAssetClassesSuggests = GetObjectClasses(id);
            result.CustomNotifications = CustomNotification.GetCustomNotifications(id);
            result.CustomCols = new CustomColumns(id, nameof(tHdSectionCust));

            if (result.TileColor != null)
            {
                // The stored integer keeps red in its lowest byte, so B and R are swapped before
                // formatting: a stored 255 (0x0000FF) gives B=FF in the first Color and "#FF0000"
                // after the swap.
                Color color = Color.FromArgb(result.TileColor.Value);
                Color colorReverse = Color.FromArgb(color.B, color.G, color.R);
                result.TileColorHex = "#" + colorReverse.R.ToString("X2") + colorReverse.G.ToString("X2") + colorReverse.B.ToString("X2");
            }
            else if (result.AllColors.Any())
            {
                // With no stored color, the most used color among live sections is preselected. If
                // no live section has a color (the import stores none), the default tile color (below).
                result.AllColors.FirstOrDefault().Selected = true;
                result.TileColorHex = "#" + result.AllColors.FirstOrDefault().Value;

                Color color = ColorTranslator.FromHtml(result.TileColorHex);

                // This is the reverse of the swap above: "#FF0000" parses to R=FF, G=00, B=00,
                // which is written back as "0000FF" and parsed as hex to 255, so the stored byte
                // order is kept.
                string decRGB = color.B.ToString("X2") + color.G.ToString("X2") + color.R.ToString("X2");
                result.TileColor = int.Parse(decRGB, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                // The form posts TileColor back, and the binder's validation of the posted form reads DarkColor,
                // which needs a colour (and Edit stores TileColorHex).
                result.TileColor = DefaultTileColor;
                result.TileColorHex = "#" + result.TileColorHexaString;
            }

            // An EWS server name means Exchange. The presence of a client secret selects OAuth,
            // and in that case the mailbox login is copied into EwsLogin for the form.
            if (!string.IsNullOrEmpty(result.EwsServerName))
            {
                result.UseExchangeServer = true;
                result.EwsAuthType = !string.IsNullOrEmpty(result.EwsClientSecret) ? EwsAuthenticationType.OAuth : EwsAuthenticationType.Basic;
                if (result.EwsAuthType == EwsAuthenticationType.OAuth)
                    result.EwsLogin = result.sHdSectionMailboxLogin;
            }
            else
            {
                // Without an EWS server, any IMAP port or server switches to IMAP. With neither
                // set, UseExchangeServer keeps the constructor's true.
                if (result.ImapPort.HasValue || !string.IsNullOrEmpty(result.sHdSectionImapServer))
                    result.UseExchangeServer = false;
            }

            // The folder and target-section checkboxes are not stored; they are derived from
            // whether their values are present.
            if (!string.IsNullOrEmpty(result.sHdSectionMessageFolder))
                result.UseMessageFolder = true;

            if (result.TargetHdSectionId > 0)
                result.UseTargetSection = true;

            return result;
        }

        /// <summary>
        /// Lists the node classes assigned to the section's My Assets. Left joins keep a class even
        /// when it has no dictionary text or no icon, leaving Name or IconId null. A class's icon
        /// is the smallest lintIconId among nodes of that class that sit under a parent node of
        /// class 3, with self-links excluded.
        /// </summary>
        static List<SuggestDictModel> GetObjectClasses(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<SuggestDictModel>(@"select NodeClassId as [Id], txtText as [Name], null as [Icon], t.IconId as [IconId] 
from HdSectionNodeClassMyAssets SNC 
left join tblDict D on SNC.NodeClassId = D.lintClassId
left join 
(	select o.lintClassId, min(o.lintIconId) IconId
	from tblNode t
		join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
		join tblNode o on o.intNodeId = np.lintNodeId
		where t.lintClassId = 3
		group by o.lintClassId) t on t.lintClassId = SNC.NodeClassId
 where HdSectionId = @sectionId", new { sectionId }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// True only when every one of the ten section-level notification flags is null, meaning
        /// nothing has been stored yet; a single explicit false makes the settings count as set.
        /// </summary>
        public bool NotificationSettingsDefault()
        {
            if (
                NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketCreated == null &&
                NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged == null &&
                NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketOpen == null &&
                NotificationSettings.bHdSectionPersonNotifySolverOnHdTicketPassed == null &&
                NotificationSettings.bHdSectionPersonNotifySolverOnNewMessageReceived == null &&
                NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketCreated == null &&
                NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged == null &&
                NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketResolved == null &&
                NotificationSettings.bHdSectionPersonNotifyUserOnHdTicketSolverOpen == null &&
                NotificationSettings.bNotifySolverOnHdTicketReturnedToOperators == null)
                return true;

            return false;
        }

        /// <summary>
        /// Accepts only ASCII letters and the listed symbols, so digits and spaces fail; for
        /// example "AB-" passes and "AB1" does not. An empty string returns true, and a null input
        /// throws in the foreach.
        /// </summary>
        public bool ValidatePrefixSuffix(string input)
        {
            string allowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ#-/_:.$&@%§|()[]\\+";
            foreach (char c in input)
            {
                if (!allowedChars.Contains(c.ToString()))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// The first entry, with value " ", stands for "use the default language" and shows the
        /// default locale's name in its text. The enabled locales follow alphabetically, and the
        /// one matching DefaultLanguageId is preselected.
        /// </summary>
        public IEnumerable<SelectListItem> AllEnabledLocales
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    var locales = scope.Connection.Query(@"
                        select iLocaleId, sLocale from tLocale where bLocaleEnabled=1 order by sLocale
                        ", new { }, scope.Transaction);

                    List<SelectListItem> allLocales = new List<SelectListItem>();

                    var idDefaultLocale = tLocale.GetDefaultDbLocaleId();
                    var defaultLocale = scope.Connection.Query<string>("SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLocaleId", new { defaultLocaleId = idDefaultLocale }, scope.Transaction).FirstOrDefault();

                    allLocales.Add(new SelectListItem() { Value = " ", Text = String.Format(Resources.Localization.MIMEREXLanguage, defaultLocale) });
                    allLocales.AddRange(locales.Select(locale => new SelectListItem
                    {
                        Selected = DefaultLanguageId == locale.iLocaleId,
                        Value = locale.iLocaleId.ToString(),
                        Text = locale.sLocale
                    }));

                    return allLocales;
                }
            }
        }

        public IEnumerable<SelectListItem> AllTimeZones
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    // FindSystemTimeZoneById throws if the configured default id is not a time
                    // zone on this machine, and in that case the getter fails before any item is
                    // built.
                    var TZ = System.TimeZoneInfo.FindSystemTimeZoneById(DbProperty.DefaultTimeZone).DisplayName;

                    List<SelectListItem> allTimeZones = new List<SelectListItem>();
                    var timeZones = scope.Connection.Query(@"
                        select uid,DisplayName from TimeZone order by DisplayName
                        ", new { }, scope.Transaction);

                    // The " " entry means "use the default time zone", as in AllEnabledLocales; a
                    // zone is preselected when its uid equals DefaultTimeZone.
                    allTimeZones.Add(new SelectListItem() { Value = " ", Text = String.Format(Resources.Localization.DefaultTimeZone, TZ) });
                    allTimeZones.AddRange(timeZones.Select(timeZone => new SelectListItem
                    {
                        Selected = DefaultTimeZone == timeZone.uid,
                        Value = timeZone.uid,
                        Text = timeZone.DisplayName
                    }));

                    return allTimeZones;
                }
            }
        }

        /// <summary>
        /// Value "0" is the square tile and "1" is the ribbon under the icon; neither is
        /// preselected, so the view's bound value decides the selection.
        /// </summary>
        public IEnumerable<SelectListItem> TileTypeChooser
        {
            get
            {
                return new List<SelectListItem>()
                {
                    new SelectListItem
                    {
                        Selected = false,
                        Value = "0",
                        Text = String.Format(Localization.Square)
                    },
                    new SelectListItem
                    {
                        Selected = false,
                        Value = "1",
                        Text = String.Format(Localization.RibbonUnderIcon)
                    }
                };
            }
        }

        /// <summary>
        /// Colours used by sections that are not removed, ordered from most to least used, which is
        /// why Get takes the first one as the most common colour. The entry equal to this model's
        /// TileColor is marked selected.
        /// </summary>
        public IEnumerable<SelectListItem> AllColors
        {
            get
            {
                List<SelectListItem> items = new List<SelectListItem>();

                try
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        var types = scope.Connection.Query(@"select TileColor Color, count(TileColor) Usage from tHdSection
                                where dHdSectionRemoved is null
                                group by TileColor
                                order by Usage desc", new { }, scope.Transaction);

                        items.AddRange(types.Select(type => new SelectListItem
                        {
                            Value = API.Utils.StringExtensions.GetTileColorHexaString((int)type.Color),
                            Text = type.Value,
                            Selected = type.Color == TileColor
                        }));

                        return items;
                    }
                }
                catch
                {
                    return items;
                }
            }
        }

        public IEnumerable<string> AllRecommendedColors
        {
            get
            {
                // The property holds the recommended colours separated by semicolons, one list
                // entry each; a trailing semicolon would add an empty entry.
                var colors = DbProperty.ServiceDesk_RecommendedColors;

                List<string> items = new List<string>();
                items.AddRange(colors.Split(';'));
                return items;
            }
        }
    }
}
