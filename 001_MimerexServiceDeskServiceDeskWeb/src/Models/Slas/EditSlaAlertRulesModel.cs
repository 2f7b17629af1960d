/*
 * Loads one SLA alert rule and its receivers for an edit form, turns the rule's hour values into
 * "hh:mm" text and back, and builds the receiver-role and severity dropdown lists. Get reads the
 * rule row, its receiver list and the global sender address within one connection scope, and keeps
 * a JSON copy of the receivers and a copy of the sender address as they were loaded.
 * ConvertDoubleToTime formats hours for display, while IsCorrectTimeFormat and ConvertTimeToDouble
 * check posted text and parse it back into hours. AllRoles and SeverityList are rebuilt on every
 * read from liToRoleStringId and TicketAlertSeverityId. A second small model for SLA rights
 * creates its sections grid up front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    /// <summary>
    /// Edit-form model that adds form-only fields to the tSlaAlertRule columns it inherits and
    /// fills them in Get.
    /// </summary>
    public class EditSlaAlertRulesModel : tSlaAlertRule
    {
        /// <summary>
        /// Sets the time-text fields to empty strings so a new rule (id 0) renders without null
        /// values.
        /// </summary>
        public EditSlaAlertRulesModel()
        {
            InactiveHours = string.Empty;
            FirstReaction = string.Empty;
            Deadline = string.Empty;
            InternalTarget = string.Empty;
            Repeat = string.Empty;
            Summary = string.Empty;
        }

        public int? ReceiverId { get; set; } 
        public int NotificationType { get; set; }

        /// <summary>
        /// What NotificationType (the kind of the alert) holds: inactivity of the request, its
        /// first reaction, its deadline or its internal target.
        /// </summary>
        public enum eTypeOfNotification
        {
            Inactivity,
            FirstReaction,
            Deadline,
            InternalTarget
        }
        /// <summary>
        /// liToRoleStringId of a rule that goes to the receivers chosen in SlaRuleReceivers (the
        /// "other receivers" option of AllRoles).
        /// </summary>
        public enum eRoleMember
        {
            Custom = 29
        }

        /// <summary>Whether a sender address is set; its errors are shown under this name.</summary>
        public bool SenderAddressFilled => !string.IsNullOrEmpty(SlaAlertFromEmail);

        public bool NotificationSendIndividually  { get; set; }
        public bool NotificationSendRepeat { get; set; }
        /// <summary>
        /// Filled in Get from the global DbProperty setting rather than from the rule row, so it is
        /// the same for every rule.
        /// </summary>
        public string SlaAlertFromEmail { get; set; }
        /// <summary>
        /// Copy of SlaAlertFromEmail taken in Get, so the value as loaded can be compared with what
        /// is posted back.
        /// </summary>
        public string oldSlaAlertFromEmail { get; set; }
        public List<SuggestUserOrGroupModel> SlaRuleReceivers { get; set; }
        /// <summary>
        /// JSON of SlaRuleReceivers as loaded in Get, produced by JavaScriptSerializer.
        /// </summary>
        public string oldSlaRuleReceivers { get; set; }

        /// <summary>
        /// These hold "hh:mm" text of the rule's hour columns, made by ConvertDoubleToTime in Get.
        /// </summary>
        public string InactiveHours { get; set; } 
        public string FirstReaction { get; set; } 
        public string Deadline { get; set; } 
        public string InternalTarget { get; set; } 
        public string Repeat { get; set; } 
        public string Summary { get; set; } 

        public static EditSlaAlertRulesModel Get(int slaRuleId)
        {
            // Id 0 means a new rule, so a blank model is returned without opening a connection.
            if(slaRuleId == 0)
                return new EditSlaAlertRulesModel();
            using (var scope = ConnectionScope.Get())
            {
                var serializer = new JavaScriptSerializer();

                var model = scope.Connection.Query<EditSlaAlertRulesModel>(@"SELECT id
      ,liSlaId
      ,liToRoleStringId
      ,liInactiveRoleStringId
      ,fInactiveHours
      ,fDeadlineExpireHours
      ,fRepeatEveryHours
      ,fSummarySendHour
      ,dSummaryLastSent
      ,InternalTargetExpireHours
      ,FirstReactionExpireHours
      ,TicketAlertSeverityId
      ,SendByEmail
  FROM tSlaAlertRule
  WHERE id = @id", new {id = slaRuleId}, scope.Transaction).SingleOrDefault();
                
                    // Each receiver row holds either a person or a role: ISNULL picks the person
                    // id if there is one, otherwise the role id, and IsPerson is 1 only when
                    // PersonId is set.
                    model.SlaRuleReceivers = scope.Connection.Query<SuggestUserOrGroupModel>(@"
select ar.id, ISNULL(ar.PersonId, ar.RoleId) Id, coalesce(p.sPerson,r.sRole) Name, CASE WHEN ar.PersonId IS NULL THEN 0 ELSE 1 END IsPerson, p.PersonPortraitHash
from SlaAlertRuleReceiver ar
left join tPerson p on p.iPersonId=ar.PersonId
left join tRole r on r.iRoleId=ar.RoleId where SlaAlertRuleId=@id", new { id = slaRuleId }, scope.Transaction).ToList();

                    foreach (var receiver in model.SlaRuleReceivers)
                    {
                        // The portrait shows an image only when the person has a portrait hash;
                        // role receivers have none and get the name-based portrait.
                        receiver.Portrait = new PortraitModel(receiver.Name, receiver.Id, "portrait-20", !string.IsNullOrEmpty(receiver.PersonPortraitHash), 
                            64, receiver.IsPerson);
                    }    
                
                    model.oldSlaRuleReceivers = serializer.Serialize(model.SlaRuleReceivers);
                
                    model.SlaAlertFromEmail = DbProperty.SlaAlert_FromEmail;
                    model.oldSlaAlertFromEmail = model.SlaAlertFromEmail;
                    // The hour columns are turned into text with the current culture, which may
                    // use ',' or '.' as the decimal separator; ConvertDoubleToTime accepts either.
                    model.InactiveHours = ConvertDoubleToTime(model.fInactiveHours.ToString());
                    model.FirstReaction = ConvertDoubleToTime(model.FirstReactionExpireHours.ToString());
                    model.Deadline = ConvertDoubleToTime(model.fDeadlineExpireHours.ToString());
                    model.InternalTarget = ConvertDoubleToTime(model.InternalTargetExpireHours.ToString());
                    model.Repeat = ConvertDoubleToTime(model.fRepeatEveryHours.ToString());
                    // The summary hour is optional; without it the summary text stays empty.
                    if (model.fSummarySendHour.HasValue)
                    {
                        model.Summary = model.fSummarySendHour.Value.GetLocalSendingTimeString(); 
                    }
                    else
                    {
                        model.Summary = "";
                    }

                return model;
            }
        }

        /// <summary>
        /// Builds the receiver-role options on every read and marks the one equal to
        /// liToRoleStringId; the value 29 is eRoleMember.Custom.
        /// </summary>
        public IEnumerable<SelectListItem> AllRoles
        {
            get
            {
                var AllRoles = new List<SelectListItem>();
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 9), Value = "9", Text = Localization.MainSolvers });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 10), Value = "10", Text = Localization.Managers });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 11), Value = "11", Text = Localization.RequestSolver });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 99), Value = "99", Text = Localization.SolverGroup });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 12), Value = "12", Text = Localization.Requester });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 13), Value = "13", Text = Localization.Approvers });
                AllRoles.Add(new SelectListItem { Selected = (liToRoleStringId == 29), Value = "29", Text = Localization.OtherReceivers });
                return AllRoles;
            }
        }

        /// <summary>
        /// Accepts an optional leading '-' followed by "h:mm" with minutes 0–59, or else a plain
        /// integer; "1:5", "-2:30" and "4" pass, while "1:60", "1:2:3", "" and null fail.
        /// </summary>
        public static bool IsCorrectTimeFormat(string time)
        {
            if (!string.IsNullOrEmpty(time) && time.Contains(":"))
            {
                if (time.First() == '-')
                {
                    time = time.Remove(0, 1);
                }

                var split = time.Split(':');
                int minutes;
                int hours;
                return split.Length == 2 && int.TryParse(split[0], out hours) && int.TryParse(split[1], out minutes) && 0 <= minutes && minutes <= 59;
            }
            int hoursWithoutMinutes;
            return int.TryParse(time, out hoursWithoutMinutes);
        }

        /// <summary>
        /// Turns "h:mm" text into hours, e.g. "1:30" gives 1.5 and "-2:15" gives -2.25; any text
        /// without ':' must be an integer such as "4", and null or empty input throws
        /// FormatException.
        /// </summary>
        public static double? ConvertTimeToDouble(string time)
        {
            if (!string.IsNullOrEmpty(time) && time.Contains(":"))
            {
                var isNegative = false;
                if (time.First() == '-')
                {
                    time = time.Remove(0, 1);
                    isNegative = true;
                }

                var split = time.Split(':');
                int hours, minutes;
                if (!(
                    int.TryParse(split[0], out hours) &&
                    int.TryParse(split[1], out minutes)
                ))
                {
                    throw new FormatException("Incorrect time format.");
                }

                // Minutes under 10 are padded, so "1:5" means 1 h 5 min (about 1.0833) and not 50
                // minutes; a negative minute such as "1:-5" becomes "0-5", which fails to parse
                // below and throws.
                if (minutes < 10)
                {
                    split[1] = "0" + minutes.ToString();
                }
                else if (minutes > 59)
                {
                    throw new FormatException("Incorrect time format.");
                }

                int minutesParsed;
                TimeSpan minutesSpan;

                // The minutes go through TimeSpan "0:m" so that TotalHours gives their fraction of
                // an hour, e.g. 30 minutes gives 0.5.
                if (!(
                    int.TryParse(split[1], out minutesParsed) &&
                    TimeSpan.TryParse("0:" + minutesParsed.ToString(), out minutesSpan)
                ))
                {
                    throw new FormatException("Incorrect time format.");
                }

                
                var spanHours = minutesSpan.TotalHours;

                // The sign taken off the front is applied to the whole value, hours and minutes
                // alike.
                return isNegative ? (hours + spanHours)*-1 :(hours + spanHours);
            }

            int hoursWithoutMinutes;
            if (!int.TryParse(time, out hoursWithoutMinutes))
            {
                throw new FormatException("Incorrect time format.");
            }
            return hoursWithoutMinutes;
        }

        /// <summary>
        /// Turns an hour value given as text into "hh:mm", keeping a leading '-'; null, empty or
        /// unparsable text without a separator gives null.
        /// </summary>
        public static string ConvertDoubleToTime(string hours)
        {
            int hoursInt;
 
            if (!string.IsNullOrEmpty(hours))
            {
                bool isNegative = false;
                if (hours.First() == '-')
                {
                    hours = hours.Remove(0, 1);
                    isNegative = true;
                }
                // Hours are taken from the integer part and minutes from TimeSpan, e.g. "1.5"
                // gives hoursInt 1 and "01:30", so the result is "01:30"; "-2.25" gives "-02:15".
                if (hours.Contains(",") || hours.Contains("."))
                {
                    hoursInt = int.Parse(hours.Split(',', '.')[0]);
                    // Only the minutes of this TimeSpan string are used, so values of 24 hours or
                    // more still keep their full hours from hoursInt.
                    var minuteString = TimeSpan.FromHours(Convert.ToDouble(hours)).ToString("hh\\:mm");
                    int? minutes = int.Parse(minuteString.Split(':')[1]);
                    minuteString = (minutes < 10) ? ("0" + minutes.ToString()) : minutes.ToString();
                    return (isNegative ? "-" : "") + ((hoursInt < 10) ? "0" + hoursInt.ToString() : hoursInt.ToString()) + ":" + minuteString;
                }
                if (int.TryParse(hours, out hoursInt))
                {
                    // A whole number gets ":00" and a leading zero under 10, e.g. "5" gives
                    // "05:00" and "36" gives "36:00".
                    return (isNegative ? "-" : "") + ((hoursInt < 10) ? "0" + hoursInt.ToString() : hoursInt.ToString()) + ":00";
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Queries the database on every read, returning the severity names in the current person's
        /// locale with the rule's severity selected.
        /// </summary>
        public IEnumerable<SelectListItem> SeverityList
        {
            get
            {
                var severityList = new List<SelectListItem>();
                using (var scope = ConnectionScope.Get())
                {
                    var allSeverity = scope.Connection.Query(@"
                    SELECT * FROM TicketAlertSeverityLoc WHERE LocaleId = @localeId",
                        new { localeId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction).ToList();
                    // When the rule has no severity yet (0), the first row returned is selected;
                    // if the locale has no rows, First throws InvalidOperationException.
                    int operatorSeverity = allSeverity.First().TicketAlertSeverityId;
                    foreach (var item in allSeverity)
                    {
                        var severity = new SelectListItem();
                        severity.Text = item.TicketAlertSeverity;
                        severity.Value = item.TicketAlertSeverityId.ToString();
                        severity.Selected = (TicketAlertSeverityId == 0) ? item.TicketAlertSeverityId == operatorSeverity : item.TicketAlertSeverityId == TicketAlertSeverityId;
                        severityList.Add(severity);
                    }
                }
                
                return severityList;
            }
        }
    }

    /// <summary>
    /// Model for editing SLA rights for a user or role; it adds a sections grid to
    /// EditSlaRightsModel.
    /// </summary>
    public class EditSlaRightsUserOrRoleModel : EditSlaRightsModel
    {
        public EditSlaRightsUserOrRoleModel()
        {
            // The grid is created here, so it is never null when a new instance is made.
            this.sectionsGrid = new SlasSectionsList();
        }

        public SlasSectionsList sectionsGrid { get; set; }
    }
}
