/*
 * Reads the print page layout from the AssetManagement_TransferProtocol_PageSettings database
 * property in the constructor. The values it finds override the field defaults: portrait, no page
 * numbers, margins 10/10/15/15. The setting is a run of name=value; pairs, and any unknown name or
 * bad value throws instead of being ignored.
 */
using Mimerex.API.Utils;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common;
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects
{
    public class PrintPageSettings
    {
        public enum Orientation
        {
            Portrait,
            Landscape
        }

        public bool ShowPageNumbers = false;
        public Orientation PageOrientation = Orientation.Portrait;
        public int MarginLeft = 10;
        public int MarginRight = 10;
        public int MarginTop = 15;
        public int MarginBottom = 15;

        public PrintPageSettings()
        {
            // Each pair must end with ';', so a final pair without it is skipped, and nothing is
            // trimmed, so a space before a name makes it unknown. E.g.
            // "PageOrientation=Landscape;Margins=5,5,10,10;PageNumbering=1;" gives landscape, left
            // 5, right 5, top 10, bottom 10 and page numbers.
            Regex regex = new Regex("(?<attr>[^=]*)=(?<value>[^;]*);", RegexOptions.IgnoreCase);
            foreach (Match match in regex.Matches(DbProperty.AssetManagement_TransferProtocol_PageSettings))
            {
                string attributeName = match.Groups["attr"].ToString();
                string attributeValue = match.Groups["value"].ToString();

                // Names and orientation values are compared after ToLower, so their case does not
                // matter.
                switch (attributeName.ToLower())
                {
                    case "pageorientation":
                        switch (attributeValue.ToLower())
                        {
                            case "portrait":
                                PageOrientation = Orientation.Portrait;
                                break;
                            case "landscape":
                                PageOrientation = Orientation.Landscape;
                                break;
                            default:
                                throw new Exception("Unknown page orientation '" + attributeValue + "'");
                        }
                        break;
                    case "margins":
                        // Exactly four values are required, assigned in order left, right, top,
                        // bottom by the counter i.
                        var mgns = attributeValue.Split(',');
                        if (mgns.Length != 4)
                        {
                            throw new Exception("Bad number of margins. Margins must be array of four whole numbers separated by comma.");
                        }
                        int i = 1;
                        foreach (var margin in mgns)
                        {
                            int value = 0;
                            // The error names the failing value and its 1-based position.
                            if (!int.TryParse(margin, out value))
                            {
                                throw new Exception("Margins must be whole numbers. Unknown number '" + margin + "' (" + i + ") in margins.");
                            }
                            switch (i)
                            {
                                case 1: MarginLeft = value; break;
                                case 2: MarginRight = value; break;
                                case 3: MarginTop = value; break;
                                case 4: MarginBottom = value; break;
                            }
                            i++;
                        }
                        break;
                    case "pagenumbering":
                        int enableNumbering = 0;
                        // Only 0 or 1 pass; e.g. 2 or "yes" throws.
                        if ((int.TryParse(attributeValue, out enableNumbering) == false) || (enableNumbering < 0) || (enableNumbering > 1))
                        {
                            throw new Exception("PageNumbering value must be 0 or 1.");
                        }
                        switch (enableNumbering)
                        {
                            case 0: //numbering is disabled
                                ShowPageNumbers = false;
                                break;
                            case 1: //numbering is enabled
                                ShowPageNumbers = true;
                                break;
                        }
                        break;
                    default:
                        throw new Exception("Unknown page settings '" + attributeName + "'");
                }
            }
        }
    }
}
