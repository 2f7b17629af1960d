/*
 * Carries the detection settings form: duplicate handling, the agent auth code, computer creation,
 * a scheduled evaluation window and folder or storage auto-loading. The view shows schedule times
 * as local time strings, while DetectionModel stores them as UTC fractional hours. The AutoMapper
 * profile converts between the two with the current user's time-zone conversion. It also turns the
 * excluded days between ScheduleDays and an int through DaysToInt and IntToDays.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using AutoMapper;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM
{
    public class DetectionViewModel
    {
        #region properties

        public bool KeepOnlyOneDetection { get; set; }

        public string AgentAuthCode { get; set; }

        public bool CreateNewComputers { get; set; }

        public bool SchedEvalActive { get; set; }
        public string SchedEvalTimeFromString { get; set; }
        public string SchedEvalTimeToString { get; set; }
        public ScheduleDays ScheduleEvalDaysExc { get; set; }

        public bool AutoLoadActive { get; set; }
        public string AutoLoadFolder { get; set; }
        public string AutoLoadStorageConString { get; set; }
        public string AutoLoadStorageConStringFake { get; set; }
        public bool AutoLoadDeleteOnSucc { get; set; }
        public bool AutoloadDeleteOnFail { get; set; }
        public bool AutoLoadFolderActive { get; set; }


        #endregion

        #region private methods

        /// <summary>
        /// Parses a time of day, places it on a fixed date, converts local time to UTC and returns
        /// the hours with minutes and seconds as fractions. For example, "14:30" for a user at
        /// UTC+2 becomes 12:30 UTC and returns 12.5. The offset used is the one in effect on that
        /// fixed date. An unparsable string throws FormatException, and null throws
        /// ArgumentNullException.
        /// </summary>
        private static double GetUTCHourFromString(string timeString)
        {
            var dateTime = DateTime.Parse(timeString).TimeOfDay;
            var dt = PersonPrincipal.Current.LocalIdentity.Details.ConvertLocalDateToUtc(new DateTime(2010, 10, 10, dateTime.Hours, dateTime.Minutes, dateTime.Seconds));
            return dt.Hour + (double)dt.Minute / 60 + (double)dt.Second / 60 / 60;
        }

        /// <summary>
        /// This is the reverse of GetUTCHourFromString. For example, 12.5 becomes 12:30 UTC and
        /// shows as 14:30 at UTC+2, in the culture's short time format. A null value counts as 0,
        /// which is midnight UTC. Values of 24 or more lose their whole days, because only Hours,
        /// Minutes and Seconds of the TimeSpan are used.
        /// </summary>
        private static string GetStringLocalDateFromUTCHour(double? utcHours)
        {
            var ttt = TimeSpan.FromHours(utcHours.GetValueOrDefault());
            return PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(new DateTime(2010, 10, 10, ttt.Hours, ttt.Minutes, ttt.Seconds)).ToString("t");
        }

        #endregion

        #region AutoMapper

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<DetectionViewModel, DetectionModel>()
                    .ForMember(dest => dest.SchedEvalTimeFrom, m => m.MapFrom(src => GetUTCHourFromString(src.SchedEvalTimeFromString)))
                    .ForMember(dest => dest.SchedEvalTimeTo, m => m.MapFrom(src => GetUTCHourFromString(src.SchedEvalTimeToString)))
                    .ForMember(dest => dest.SchedEvalDayExc, m => m.MapFrom(src => src.ScheduleEvalDaysExc.DaysToInt()));

                // A null SchedEvalDayExc is read as 0 before IntToDays converts it back to
                // ScheduleDays.
                CreateMap<DetectionModel, DetectionViewModel>()
                    .ForMember(dest => dest.SchedEvalTimeFromString, m => m.MapFrom(src => GetStringLocalDateFromUTCHour(src.SchedEvalTimeFrom)))
                    .ForMember(dest => dest.SchedEvalTimeToString, m => m.MapFrom(src => GetStringLocalDateFromUTCHour(src.SchedEvalTimeTo)))
                    .ForMember(dest => dest.ScheduleEvalDaysExc, m => m.MapFrom(src => ScheduleDays.IntToDays(src.SchedEvalDayExc ?? 0)));
            }
        }
        #endregion
    }
}
