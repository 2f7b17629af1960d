/*
 * Form models for asset-management detection settings, plus ScheduleDays, which converts between
 * seven weekday flags and an integer bitmask.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM
{
    public class DetectionModel
    {
        public bool KeepOnlyOneDetection { get; set; }

        public string AgentAuthCode { get; set; }

        public bool CreateNewComputers { get; set; }

        public bool SchedEvalActive { get; set; }

        public double SchedEvalTimeFrom { get; set; }

        public double SchedEvalTimeTo { get; set; }

        public int? SchedEvalDayExc { get; set; }

        public bool AutoLoadActive { get; set; }

        public string AutoLoadFolder { get; set; }

        public string AutoLoadStorageConString { get; set; }

        public bool AutoLoadDeleteOnSucc { get; set; }

        public bool AutoloadDeleteOnFail { get; set; }
    }

    public class ScheduleDays
    {
        public bool Monday { get; set; }

        public bool Tuesday { get; set; }

        public bool Wednesday { get; set; }

        public bool Thursday { get; set; }

        public bool Friday { get; set; }

        public bool Saturday { get; set; }

        public bool Sunday { get; set; }

        /// <summary>
        /// Sunday is bit value 1, Monday 2 and so on up to Saturday 64; higher bits are ignored.
        /// For example, 65 gives Sunday and Saturday, and 0 gives no day.
        /// </summary>
        public static ScheduleDays IntToDays(int inp)
        {
            return new ScheduleDays
            {
                Sunday = (inp & 1) == 1,
                Monday = (inp & 2) == 2,
                Tuesday = (inp & 4) == 4,
                Wednesday = (inp & 8) == 8,
                Thursday = (inp & 16) == 16,
                Friday = (inp & 32) == 32,
                Saturday = (inp & 64) == 64
            };
        }

        /// <summary>
        /// Inverse of IntToDays, giving 0 to 127; for any input in that range,
        /// IntToDays(x).DaysToInt() returns x.
        /// </summary>
        public int DaysToInt()
        {
            return 0 | 
                (Sunday ? 1 : 0) | 
                (Monday ? 2 : 0) |
                (Tuesday ? 4 : 0) | 
                (Wednesday ? 8 : 0) |
                (Thursday ? 16 : 0) | 
                (Friday ? 32 : 0) |
                (Saturday ? 64 : 0);
        }
    }
}
