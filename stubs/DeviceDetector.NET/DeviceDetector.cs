// Stand-in for DeviceDetectorNET.DeviceDetector (package DeviceDetector.NET, not served here): Parse reads
// the user-agent string; IsMobile is true for phones, tablets and other handheld devices, as in
// DeviceDetector, where tablets count as mobile.
using System.Text.RegularExpressions;

namespace DeviceDetectorNET
{
    public class DeviceDetector
    {
        private static readonly Regex Mobile = new Regex(
            @"Mobi|Android|iPhone|iPad|iPod|Windows Phone|IEMobile|BlackBerry|BB10|Opera Mini|Opera Mobi|webOS|Kindle|Silk/|PlayBook|Tablet|Symbian|Nokia|Fennec|Minimo|NetFront|UCBrowser|Palm",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static int versionTruncation;
        private readonly string userAgent;
        private bool isMobile;

        public DeviceDetector(string userAgent = "")
        {
            this.userAgent = userAgent ?? string.Empty;
        }

        /// <summary>How many parts of version numbers are kept (-1: all). Versions are not reported here.</summary>
        public static void SetVersionTruncation(int type)
        {
            versionTruncation = type;
        }

        public void Parse()
        {
            isMobile = Mobile.IsMatch(userAgent);
        }

        public bool IsMobile()
        {
            return isMobile;
        }
    }
}
