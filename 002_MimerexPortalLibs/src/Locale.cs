/*
 * Picks the locale whose resource file exists, substituting a mapped fallback or the invariant
 * locale 127, and reads the default language stored in the database. LocaleWithFallback builds the
 * fallback map on first use and then only checks the file system, while DatabaseLocale opens its
 * own connection from the given string.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.SqlClient;

namespace Mimerex.PortalLibs
{
    /// <summary>
    /// Helper class for locale finding and localization support
    /// </summary>
    public class Locale
    {
        /// <summary>
        /// Keys are requested LCIDs and values are the LCID to use when the requested one has no
        /// resource file; LocaleWithFallback fills it on first use.
        /// </summary>
        private static Dictionary<int, int> _fallbackLocalMap;

        private static void LoadFallbackLocalMap()
        {
            _fallbackLocalMap = new Dictionary<int, int>();
            _fallbackLocalMap.Add(1051 /*sk*/, 1029 /*cs*/); 
        }

        /// <summary>
        /// Returns if exists and the requested lcid or its fallback lcid otherwise.
        /// </summary>
        public static int LocaleWithFallback(string globalResourcesPath, int requestedLCID)
        {
            return LocaleWithFallback(globalResourcesPath, requestedLCID, "GlobalResource.");
        }

        /// <summary>
        /// English cultures look for the neutral file, so base "GlobalResource." gives
        /// "GlobalResource.resx"; other cultures insert the two-letter code, so 1051 gives
        /// "GlobalResource.sk.resx". If that file is missing, 1051 becomes 1029 without checking
        /// for the cs file, and any unmapped LCID becomes 127.
        /// </summary>
        public static int LocaleWithFallback(string globalResourcesPath, int requestedLCID, string resourceFileNameBase)
        {
            int resultLCID = requestedLCID;
            if (_fallbackLocalMap == null)
                LoadFallbackLocalMap();
            string filePath;
            CultureInfo culture = new System.Globalization.CultureInfo(requestedLCID);
            if (culture.TwoLetterISOLanguageName == "en")
                filePath = Path.Combine(globalResourcesPath, string.Format("{0}resx",
                    resourceFileNameBase, culture.TwoLetterISOLanguageName));
            else
                filePath = Path.Combine(globalResourcesPath, string.Format("{1}{0}.resx",
                    culture.TwoLetterISOLanguageName, resourceFileNameBase));
            if (!File.Exists(filePath))
            {
                if (_fallbackLocalMap.ContainsKey(resultLCID))
                    resultLCID = _fallbackLocalMap[resultLCID];
                else
                    resultLCID = 127; // invariant locale for the application (and db)
            }
            return resultLCID;
        }

        /// <summary>
        /// Uses the DefaultLanguageId property when its row and value exist, otherwise tDb's
        /// iDbLocaleId; the scalar is unboxed straight to int.
        /// </summary>
        public static int DatabaseLocale(string connectionString)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT ISNULL((SELECT iPropertyValue FROM tProperty WHERE sProperty = 'DefaultLanguageId'), (SELECT iDbLocaleId FROM tDb))", conn))
                    return (int)cmd.ExecuteScalar();
            }
        }
    }
}
