/*
 * Reads and writes rows of the [Server] table for the server administration screens, running each
 * Dapper query inside a ConnectionScope and passing along its transaction. ServerModel is a short
 * read-only view of one server, and ServerEditModel extends Server with fields that exist only on
 * the form. Get loads a row, unpacks the exception-day bitmasks into ScheduleDays and the stored
 * UTC hour values into local "HH:mm" strings, and derives the library update kind. After a post,
 * Validate checks the form and SetValues packs those fields back, copying defaults into any
 * disabled section. Insert and Update map only through Server, so the form fields reach the
 * database only after SetValues has packed them.
 */
using System;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model.Database;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web.Mvc;
using Newtonsoft.Json;
using Mimerex.API.Utils;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    /// <summary>
    /// Model for existing server
    /// </summary>
    public class ServerModel
    {
        /// <summary>
        /// ServerId
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// Server name
        /// </summary>
        public string Hostname { get; set; }
        /// <summary>
        /// Server description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// NetScan enabled status
        /// </summary>
        public Nullable<bool> NetScanActive { get; set; }
        /// <summary>
        /// Approved as collector
        /// </summary>
        public bool ApprovedCollector { get; set; }
        /// <summary>
        /// gets basic server info
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static ServerModel GetServer(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Unknown servers report NetScanActive as null instead of their stored flag.
                // SingleOrDefault gives null when no row has this id.
                ServerModel result = scope.Connection.Query<ServerModel>(@"
select
    id,
	Hostname,
	[Desc] as Description,
    ApprovedCollector,
	cast(case when Unknown=1 then null else NetScanActive end as bit) NetScanActive
from [Server]
where id = @id", new { id }, scope.Transaction).SingleOrDefault();
                // A missing id yields a model with id 0 and the localized not-found text as
                // Hostname, so callers always get an object and never null.
                return result ?? new ServerModel() { Hostname = Localization.RecordDoesNotExist };
            }
        }

        /// <summary>
        /// Returns true if detection is deleting in Eval -> Detect
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool IsDetectionEvalActive(int id)
        {
            // Counts approved, non-default servers other than the given id whose DetEvalCntAtOnce
            // is non-zero. The server being edited is left out, so the result is true only when
            // some other server has detection evaluation on.
            using (ScopeInfo scope = ConnectionScope.Get())
                return scope.Connection.Query<int>(@"select count(*) cnt from [Server] where [Default]=0 and id!=@id and DetEvalCntAtOnce!=0 and ApprovedCollector=1", new { id }, scope.Transaction).SingleOrDefault() > 0;
        }
    }
    /// <summary>
    /// Model for server popup
    /// </summary>
    public class ServerEditModel : Server
    {
        /// <summary>
        /// Gets or sets if popup is used
        /// </summary>
        public bool Popup { get; set; }
        /// <summary>
        /// schedule of exceptions
        /// </summary>
        public ScheduleDays ScheduleDetectionDaysExc { get; set; }
        /// <summary>
        /// schedule of exceptions
        /// </summary>
        public ScheduleDays ScheduleEvalDaysExc { get; set; }
        #region properties that converts string time to utc hours
        /// <summary>
        /// Local-time "HH:mm" text for the four schedule bounds. Get fills them from the stored UTC
        /// hours, and SetValues converts them back.
        /// </summary>
        public string SchedDetTimeFromString { get; set; }
        public string SchedDetTimeToString { get;  set; }
        public string SchedEvalTimeFromString { get; set;  }
        public string SchedEvalTimeToString { get; set; }
        #endregion
        /// <summary>
        /// if it is enabled.
        /// </summary>
        public bool IsFeaturesMovedToMimerexServiceEnabled { get; set; }

        /// <summary>
        /// Chosen on the form. Get derives it from SwLibDownloadLib and SwLibLoadFromPath, and
        /// SetValues writes it back into those fields.
        /// </summary>
        public SwLibUpdateKind SwLibUpdateKindId { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public ServerEditModel()
        {
        }

        /// <summary>
        /// The values 1 to 3 are explicit, so a posted number always maps to the same kind.
        /// </summary>
        public enum SwLibUpdateKind
        {
            Internet = 1,
            File = 2,
            None = 3
        }

        /// <summary>
        /// Parses input parameters.
        /// </summary>
        /// <param name="id">Server id.</param>
        /// <returns>ServerModel object.</returns>
        public static ServerEditModel Get(int id)
        {
            ServerEditModel result;
            // The left join keeps the server row when the property row is missing, and isnull
            // turns that case into false.
            using (ScopeInfo scope = ConnectionScope.Get())
                result = scope.Connection.Query<ServerEditModel>(@"select 
    s.*,
    isnull(p.bPropertyValue,0) IsFeaturesMovedToMimerexServiceEnabled
from [Server] s
    left join tProperty p on p.sProperty='AM.Collector.EnableFeaturesMovedToMimerexService'
where s.id = @id", new { id }, scope.Transaction).SingleOrDefault();
            // When no row has this id, the Default row's settings become the template. An empty
            // model is used when that row is missing too.
            result = result ?? GetDefault() ?? new ServerEditModel(); //special case for Server.Default record

            // Forces the requested id, so a template copied from the Default row, or an empty
            // model, still points at this server.
            result.id = id;
            //collector doesn't make the difference between null and false - null = false
            result.ScheduleDetectionDaysExc = new ScheduleDays();
            result.ScheduleEvalDaysExc = new ScheduleDays();
            // A null mask reads as 0, so every exception day starts unchecked. A stored 65 sets
            // Sunday (1) and Saturday (64).
            result.ScheduleDetectionDaysExc.IntToDays(result.SchedDetDayExc ?? 0);
            result.ScheduleEvalDaysExc.IntToDays(result.SchedEvalDayExc ?? 0);

            // A null UTC hour shows as the local time of midnight UTC.
            result.SchedDetTimeFromString = GetStringLocalDateFromUTCHour(result.SchedDetTimeFrom);
            result.SchedDetTimeToString = GetStringLocalDateFromUTCHour(result.SchedDetTimeTo);
            result.SchedEvalTimeFromString = GetStringLocalDateFromUTCHour(result.SchedEvalTimeFrom);
            result.SchedEvalTimeToString = GetStringLocalDateFromUTCHour(result.SchedEvalTimeTo);
            // Download on with no path gives Internet. No path and download off gives None. Any
            // non-empty path gives File, even when download is on.
            result.SwLibUpdateKindId = result.SwLibDownloadLib && string.IsNullOrEmpty(result.SwLibLoadFromPath) ? SwLibUpdateKind.Internet : string.IsNullOrEmpty(result.SwLibLoadFromPath) ? SwLibUpdateKind.None : SwLibUpdateKind.File;
            return result;
        }
        /// <summary>
        /// Returns default for Server.Default=1
        /// </summary>
        /// <returns></returns>
        public static ServerEditModel GetDefault()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                return scope.Connection.Query<ServerEditModel>(@"select
    s.*,
    isnull(p.bPropertyValue,0) IsFeaturesMovedToMimerexServiceEnabled
from [Server] s
    left join tProperty p on p.sProperty='AM.Collector.EnableFeaturesMovedToMimerexService'
where s.[Default] = 1", new { }, scope.Transaction).SingleOrDefault();
        }
        /// <summary>
        /// Validates input model data.
        /// </summary>
        /// <param name="modelState">The state of the model object.</param>
        public void Validate(ModelStateDictionary modelState)
        {
            //custom validations
            if (string.IsNullOrEmpty(Hostname))
                modelState.AddModelError("Hostname", Localization.FieldIsMandatory2);
            else if (Hostname.Length > 20)
                modelState.AddModelError("Hostname", Localization.WarningNameCanNotBeLongerThan20);
            else if (!HostnameIsUnique())
                modelState.AddModelError("Hostname", String.Format(Localization.ServerIsNotUnique, Hostname));
            TimeSpan ts;
            // Each bound must parse only when its schedule is active. SetValues replaces the
            // bounds of an inactive schedule with defaults, so bad text there does no harm.
            if (!TimeSpan.TryParse(SchedDetTimeFromString, out ts) && SchedDetActive)
                modelState.AddModelError("SchedDetTimeFromString", String.Format(Localization.InvalidFormat, Hostname));
            if (!TimeSpan.TryParse(SchedDetTimeToString, out ts) && SchedDetActive)
                modelState.AddModelError("SchedDetTimeToString", String.Format(Localization.InvalidFormat, Hostname));
            if (!TimeSpan.TryParse(SchedEvalTimeFromString, out ts) && SchedEvalActive)
                modelState.AddModelError("SchedEvalTimeFromString", String.Format(Localization.InvalidFormat, Hostname));
            if (!TimeSpan.TryParse(SchedEvalTimeToString, out ts) && SchedEvalActive)
                modelState.AddModelError("SchedEvalTimeToString", String.Format(Localization.InvalidFormat, Hostname));
            // Only negative values are rejected; zero passes.
            if (DetAfterPcOffMinutes < 0)
                modelState.AddModelError("DetAfterPcOffMinutes", string.Format(Localization.EnterPositiveNumber, Hostname));
            if (DetAafterErrorMinutes < 0)
                modelState.AddModelError("DetAafterErrorMinutes", string.Format(Localization.EnterPositiveNumber, Hostname));
            if (DetCntAtOnce < 0)
                modelState.AddModelError("DetCntAtOnce", string.Format(Localization.EnterPositiveNumber, Hostname));
            if (DetEvalCntAtOnce < 0)
                modelState.AddModelError("DetEvalCntAtOnce", string.Format(Localization.EnterPositiveNumber, Hostname));
            if (DetBlockSleepTimeMinutes < 0)
                modelState.AddModelError("DetBlockSleepTimeMinutes", string.Format(Localization.EnterPositiveNumber, Hostname));

            // The day interval is checked only for Internet updates, and a path is required only
            // for File updates.
            if (SwLibUpdateKindId == SwLibUpdateKind.Internet && SwlibCheckNewLibDays < 0)
                modelState.AddModelError("SwlibCheckNewLibDays", string.Format(Localization.EnterPositiveNumber, Hostname));
            if (SwLibUpdateKindId == SwLibUpdateKind.File && string.IsNullOrEmpty(SwLibLoadFromPath))
                modelState.AddModelError("SwLibLoadFromPath", Localization.FieldIsMandatory2);
    }
        /// <summary>
        /// Checks whether name is unique compared to database
        /// </summary>
        /// <returns></returns>
        private bool HostnameIsUnique()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                return string.IsNullOrEmpty((scope.Connection.Query<string>("select Hostname from Server where Hostname = @Hostname and id != @id", new { Hostname, id }, scope.Transaction).SingleOrDefault()));
        }
        /// <summary>
        /// Insert to db
        /// </summary>
        public void Insert()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Insert<Server>(this);
        }
        /// <summary>
        /// Update to db
        /// </summary>
        public void Update()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Update<Server>(this);
        }

        /// <summary>
        /// Sets values relevant to model if checkbox/radiobutton is not checked
        /// </summary>
        public void SetValues()
        {
            // Disabled sections take the Default row's values in place of the posted ones. A
            // Default row must therefore exist whenever any of the sections below is off.
            var defaultValue = GetDefault();

            // A saved server is always known and non-default, and its last connect time is set to
            // now in UTC.
            this.Unknown = false;
            Default = false;
            LastConnectDate = DateTime.Now.ToUtc();

            if (SchedDetActive)
            {
                // Runs only for active schedules, whose strings Validate has already checked.
                // GetUTCHourFromString would throw on text that does not parse.
                SchedDetTimeFrom = GetUTCHourFromString(SchedDetTimeFromString);
                SchedDetTimeTo = GetUTCHourFromString(SchedDetTimeToString);
                SchedDetDayExc = this.ScheduleDetectionDaysExc.DaysToInt();
            }
            else
            {
                // An inactive schedule keeps the default's times and exception days, not the
                // posted ones.
                SchedDetTimeFrom = defaultValue.SchedDetTimeFrom;
                SchedDetTimeTo = defaultValue.SchedDetTimeTo;
                SchedDetDayExc = defaultValue.SchedDetDayExc;
            }

            if (SchedEvalActive)
            {
                SchedEvalTimeFrom = GetUTCHourFromString(SchedEvalTimeFromString);
                SchedEvalTimeTo = GetUTCHourFromString(SchedEvalTimeToString);
                SchedEvalDayExc = this.ScheduleEvalDaysExc.DaysToInt();
            }
            else
            {
                SchedEvalTimeFrom = defaultValue.SchedEvalTimeFrom;
                SchedEvalTimeTo = defaultValue.SchedEvalTimeTo;
                SchedEvalDayExc = defaultValue.SchedEvalDayExc;
            }

            // With autoload active, the posted folder and delete flags are kept as sent.
            if (AutoLoadActive)
            {
                //nothing
            }
            else
            {
                AutoLoadFolder = defaultValue.AutoLoadFolder;
                AutoLoadDeleteOnSucc = defaultValue.AutoLoadDeleteOnSucc;
                AutoloadDeleteOnFail = defaultValue.AutoloadDeleteOnFail;
            }

            // Internet and File both set the download flag, and Internet clears the path. Any other
            // kind clears the path and the evaluate-after-download flag as well.
            switch (SwLibUpdateKindId)
            {
                case SwLibUpdateKind.Internet:
                    SwLibDownloadLib = true;
                    SwLibLoadFromPath = null;
                    break;
                case SwLibUpdateKind.File:
                    // File keeps the posted path, which Validate required to be non-empty.
                    SwLibDownloadLib = true;
                    break;
                default:
                    SwLibDownloadLib = false;
                    SwLibLoadFromPath = null;
                    SwlibEvalAllDetAfterDownload = false;
                    break;
        }

        }

        /// <summary>
        /// Converts a local time string to UTC through the current principal's conversion and
        /// returns it as fractional hours. For example, 08:30 local at UTC+2 becomes 06:30 UTC and
        /// returns 6.5.
        /// </summary>
        double GetUTCHourFromString(string timeString)
        {
            TimeSpan time = TimeSpan.Parse(timeString);
            // The fixed date only carries the time. The offset used is the one in effect on that
            // date, and the date part of the result is dropped, so a shift past midnight wraps:
            // 01:00 local at UTC+2 gives 23.0.
            DateTime result = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(new DateTime(2010, 10, 10, time.Hours, time.Minutes, time.Seconds));

            // Seconds count as fractions of an hour: 06:30:36 gives 6 + 30/60 + 36/3600 = 6.51.
            return result.Hour + result.Minute / 60.0 + result.Second / 60.0 / 60.0;
        }

        /// <summary>
        /// Reverses GetUTCHourFromString for display, and the HH:mm format drops the seconds. For
        /// example, 6.5 at UTC+2 shows as 08:30.
        /// </summary>
        static string GetStringLocalDateFromUTCHour(double? utcHours)
        {
            TimeSpan time = TimeSpan.FromHours(utcHours ?? 0);
            DateTime result = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(new DateTime(2010, 10, 10, time.Hours, time.Minutes, time.Seconds));

            return result.ToString(@"HH\:mm");
        }

    }

    /// <summary>
    /// utilized for schedule settings
    /// </summary>
    public class ScheduleDays
    {
        /// <summary>
        /// mon
        /// </summary>
        public bool Monday { get; set; }
        /// <summary>
        /// tue
        /// </summary>
        public bool Tuesday { get; set; }
        /// <summary>
        /// wed
        /// </summary>
        public bool Wednesday { get; set; }
        /// <summary>
        /// thu
        /// </summary>
        public bool Thursday { get; set; }
        /// <summary>
        /// fri
        /// </summary>
        public bool Friday { get; set; }
        /// <summary>
        /// sat
        /// </summary>
        public bool Saturday { get; set; }
        /// <summary>
        /// sun
        /// </summary>
        public bool Sunday { get; set; }
        /// <summary>
        /// decodes days to boolean
        /// </summary>
        /// <param name="inp"></param>
        public void IntToDays(int inp)
        {
            // Bit 0 is Sunday and bit 6 is Saturday; any higher bits are ignored.
            Sunday = (inp & 1) == 1;
            Monday = (inp & 2) == 2;
            Tuesday = (inp & 4) == 4;
            Wednesday = (inp & 8) == 8;
            Thursday = (inp & 16) == 16;
            Friday = (inp & 32) == 32;
            Saturday = (inp & 64) == 64;

        }
        /// <summary>
        /// Encodes days to int
        /// </summary>
        /// <returns></returns>
        public int DaysToInt()
        {
            // Reverses IntToDays. Monday and Friday give 2 | 32 = 34, and no checked day gives 0.
            return (0 | (Sunday ? 1 : 0) | (Monday ? 2 : 0) | (Tuesday ? 4 : 0) | (Wednesday ? 8 : 0) | (Thursday ? 16 : 0) | (Friday ? 32 : 0) | (Saturday ? 64 : 0));
        }
    }
}
