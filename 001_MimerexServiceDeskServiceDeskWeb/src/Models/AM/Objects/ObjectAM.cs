/*
 * Turns the text of a print report template's files into a typed description. Setting RepFile
 * reads "type =", "sequence =" and "flags =" lines into Type, SequenceName and FlagList, and
 * setting HtmFile reads an "@Model.PrintTemplateType = Word" assignment into Type. Each setter
 * writes Type only on a match, so when both match, the one set last decides. SequenceInfo and
 * PrintTemplateTransferObject only carry data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects
{
    public class PrintReportTemplateInfo
    {
        public enum PrintTemplateType
        {
            Null,
            TransferInner,
            TransferInnerSummary,
            TransferOuter
        }

        public enum PrintTemplateRootNodeType
        {
            None,
            Report,
            Device
        }

        /// <summary>
        /// Each member is a distinct single bit from 1 up to 512, but parsed flags are kept as a
        /// list of members rather than OR-ed into one value.
        /// </summary>
        public enum Flag
        {
            Notice = 0b000000001,
            History = 0b000000010,
            OwnProp = 0b00000100,
            InheritedProp = 0b00001000,
            Children = 0b000010000,
            OwnInfo = 0b000100000,
            InheritedInfo = 0b001000000,
            SpecialInfo = 0b010000000,
            ObjectNameInfo = 0b100000000,
            Responsibility = 0b1000000000
        }

        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Write-only: the text is parsed, not stored, and a key with no matching line leaves its
        /// property unchanged.
        /// </summary>
        public string RepFile {
            set {
                // Multiline makes ^ and $ match per line. The value is one or more words joined by
                // spaces or tabs, with trailing blanks excluded, and only the first matching line
                // counts.
                Regex regexType = new Regex(@"^\s*type\s*=\s*(?<type>\S+([ \t]+\S+)*)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                Match match = regexType.Match(value);
                if (match.Success)
                {
                    // For example, "Type = Transfer Inner Summary" lowers to "transfer inner
                    // summary" and gives TransferInnerSummary. Words must be spaced exactly as in
                    // the case labels, so a double space falls to Null.
                    switch (match.Groups["type"].Value.ToLower())
                    {
                        case "null":
                            Type = PrintTemplateType.Null;
                            break;
                        case "transfer inner":
                            Type = PrintTemplateType.TransferInner;
                            break;
                        case "transfer inner summary":
                            Type = PrintTemplateType.TransferInnerSummary;
                            break;
                        case "transfer outer":
                            Type = PrintTemplateType.TransferOuter;
                            break;
                        default:
                            Type = PrintTemplateType.Null;
                            break;
                    }                       
                }

                Regex regexSequence = new Regex(@"^\s*sequence\s*=\s*(?<sequence>\S+([ \t]+\S+)*)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                Match match2 = regexSequence.Match(value);
                if (match2.Success)
                {
                    SequenceName = match2.Groups["sequence"].Value;
                }

                Regex regexFlags = new Regex(@"^\s*flags\s*=\s*(?<flags>\S+([ \t]+\S+)*)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                Match match3 = regexFlags.Match(value);
                if (match3.Success)
                {
                    // The list is created only if missing, so a later RepFile assignment appends
                    // to the flags already there, duplicates included.
                    FlagList = FlagList ?? new List<Flag>();                    
                    // "flags = Notice,history" yields Notice and History through case-insensitive
                    // parsing, and names that do not parse are skipped silently.
                    var flags = match3.Groups["flags"].Value.Split(',');
                    foreach (var f in flags)
                    {
                        if (Enum.TryParse(f, true, out Flag flag))
                        {
                            FlagList.Add(flag);
                        }
                    }                        
                }
            }
        }

        public string HtmFile {
            set {
                // Unlike the RepFile patterns, this one matches the "@Model.PrintTemplateType"
                // prefix case-sensitively, and the value is a single word of letters, digits or
                // underscores.
                Regex regexType = new Regex(@"@Model\.PrintTemplateType\s*=\s*(?<type>\w+)");
                Match match = regexType.Match(value);
                if (match.Success)
                {
                    // "TransferInnerDifferential" maps to TransferInner, and every other word,
                    // "null" included, falls to Null.
                    switch (match.Groups["type"].Value.ToLower())
                        {
                            case "transferinnerdifferential":
                                Type = PrintTemplateType.TransferInner;
                                break;
                            case "transferinnersummary":
                                Type = PrintTemplateType.TransferInnerSummary;
                                break;
                            case "transferouter":
                                Type = PrintTemplateType.TransferOuter;
                                break;
                            default:
                                Type = PrintTemplateType.Null;
                                break;
                        }
                }   
            }
        }

        public PrintTemplateType Type { get; set; }
        public string SequenceName { get; set; }
        public int SequenceId { get; set; }

        public List<Flag> FlagList { get; set; }
    }           

    public class SequenceInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Hint { get; set; }
    }

    public class PrintTemplateTransferObject
    {
        public int ObjectId { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string PersonalNumber { get; set; }        
    }
}
