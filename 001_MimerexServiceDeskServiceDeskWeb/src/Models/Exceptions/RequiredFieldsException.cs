/*
 * Signals that required columns are missing and turns them into user-facing text. The constructor
 * fixes one format string, the given text or the localized default, which Message and
 * MessageNoLink fill with the comma-joined Fields. Message also inserts HTML from Link, built from
 * EditUrl, EditDeadline and the current request's Popup parameter. It therefore needs a live
 * HttpContext and both URLs set beforehand, while MessageNoLink and MessageNewTicket do not.
 */
using Mimerex.API.SD.Model;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class RequiredFieldsException : ValidationException
    {
        private string messageTextFormat;
        public IEnumerable<StateRequiredColumnModel> Fields { get; private set; }

        public string EditUrl { get; set; }
        public string EditDeadline { get; set; }

        /// <summary>
        /// Fields is enumerated again on every read of these and of the message properties.
        /// </summary>
        public bool IsDeadlineRequired => Fields.Any(f => f.IsDeadline);
        public bool IsObjectRequired => Fields.Any(f => f.AreObjects);

        public RequiredFieldsException(IEnumerable<StateRequiredColumnModel> fields, string messageText = null)
            : base("", messageText ?? Localization.MissingRequiredColumns, string.Join(", ", fields), "")
        {
            Fields = fields;
            messageTextFormat = messageText ?? Localization.MissingRequiredColumns;
        }

        public override string Message
        {
            get
            {
                return String.Format(messageTextFormat, string.Join(", ", Fields), Link);
            }
        }

        public string MessageNoLink
        {
            get
            {
                string mess = String.Format(messageTextFormat, string.Join(", ", Fields), "");
                // Everything from the last '.' on is cut off. The filled text must contain a '.',
                // or Remove gets -1 and throws.
                mess = mess.Remove(mess.LastIndexOf('.'));
                // The hint is added only when object fields are required. It uses the plural
                // wording when more than one field is missing, counting all fields, not just
                // object ones.
                if (IsObjectRequired) mess += " " + (Fields.Count() > 1 ? String.Format(Localization.ForStateChangeUseGoToStateAndFillColumns) : String.Format(Localization.ForStateChangeUseGoToStateAndFillColumn));
                return mess;
            }
        }

        public string MessageNewTicket
        {
            get
            {
                return String.Format(Localization.NewTicketMissingRequiredColumns, string.Join(", ", Fields), "");
            }
        }

        private string Link
        {
            get
            {
                // The Popup parameter must be exactly "True" to add an onclick calling openPopup
                // to both anchors.
                string popup = HttpContext.Current.Request.Params["Popup"];
                string addOnClickForLink = "";
                string addOnClickForDeadline = "";
                if (popup == "True")
                {
                    addOnClickForLink = "onclick=\"return openPopup(event, '" + EditUrl + "')\"";
                    addOnClickForDeadline = "onclick=\"return openPopup(event, '" + EditDeadline + "')\"";
                }

                string message = "";
                // This edit link survives only when the deadline is the sole missing field, since
                // otherwise the entries text below replaces message.
                if (messageTextFormat == Localization.MissingRequiredColumnsApproval)
                {
                    // special case for adding message for editing Action of p_name_action for approval
                    message = "<a href=\"" + EditUrl + "\" target=\"_blank\" " + addOnClickForLink + ">" + Localization.Edit + "</a>";
                }

                // Take fields Priority and Deadline: the entries sentence gets the And, Set and
                // deadline link appended. With Deadline alone, only the Set and deadline link text
                // is produced.
                bool deadlineIsOnly = IsDeadlineRequired && Fields.Count() == 1;
                string tagLink = "";
                string tagLinkEnd = "";
                // Without EditUrl the entries text still appears, just not as a link; EditDeadline
                // is used without such a check.
                if (EditUrl != null)
                {
                    tagLink = "<a href=\"" + EditUrl + "\" target=\"_blank\" " + addOnClickForLink + ">";
                    tagLinkEnd = "</a>";
                }

                if (!deadlineIsOnly)
                {
                    string the_entries = Localization.TheseEntries;
                    message = Localization.Fill + " " + tagLink + the_entries.ToLower() + tagLinkEnd;
                }

                if (IsDeadlineRequired)
                {
                    if (deadlineIsOnly)
                    {
                        message += Localization.Set + " <a href=\"" + EditDeadline + "\" target=\"_blank\" " + addOnClickForDeadline + ">" + Localization.Deadline.ToLower() + "</a>";
                    }
                    else
                    {
                        message += " " + Localization.And + " " + Localization.Set.ToLower() + " <a href=\"" + EditDeadline + "\" target=\"_blank\" " + addOnClickForDeadline + ">" + Localization.Deadline.ToLower() + "</a>";
                    }
                }

                return message;
            }
        }
    }
}
