/*
 * Plain form model holding the software library update settings: the update source, a load path,
 * contact and sending options, and search flags.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM
{
    public class SwLibModel
    {
        /// <summary>
        /// Values start at 1, so an unset UpdateKindId, which is 0, matches no member.
        /// </summary>
        public enum UpdateKind
        {
            Internet = 1,
            File = 2,
            None = 3,
        }

        public UpdateKind UpdateKindId { get; set; }

        public string LoadFromPath { get; set; }

        public bool EvalAllDetAfterDownload { get; set; }

        public string SendContactEmail { get; set; }

        public bool SendAnonymously { get; set; }

        public int? CheckNewLibDays { get; set; }

        public bool SearchUnknownSW { get; set; }

        public bool SendAddUnknownReq { get; set; }

        public bool DownloadLib { get; set; }
    }
}
