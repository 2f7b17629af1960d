/*
 * Loads a read-only summary of one SLA in three queries that share one connection scope and its
 * transaction: the SLA row with its opening hours name, the help desk sections that hold rights to
 * it, and a count of alert rule receivers grouped by name. A missing SLA gives a placeholder model
 * rather than null. SlaSections reads the same section names on its own, without the removal
 * filters.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlaDetailsModel
    {
        public int iSlaId { get; set; }
        public string sSla { get; set; }
        public string mSlaDesc { get; set; }
        public string sOpeningHours { get; set; }
        public double? nSlaReactionHours { get; set; }
        public double? nSlaDeadlineHours { get; set; }
        public DateTime? dSlaRemoved { get; set; }
        public bool Pause { get; set; }

        public List<string> Sections { get; set; }
        public List<SlaRules> SlaRuleMembers { get; set; }
        public SlaDetailsModel()
        {
        }

        public static SlaDetailsModel Get(int slaId)
        {
            using (var info = ConnectionScope.Get())
            {
                SlaDetailsModel model = info.Connection.Query<SlaDetailsModel>(@"SELECT iSlaId
,sSla
,mSlaDesc
,sOpeningHours
,nSlaReactionHours
,nSlaDeadlineHours
,dSlaRemoved
,[Pause]
  FROM tSla
  LEFT JOIN tOpeningHours ON liOpeningHoursId = iOpeningHoursId
  WHERE iSlaId = @id", new { id = slaId }, transaction: info.Transaction).SingleOrDefault();
                // An unknown id yields a model whose name is the localized not-found text and
                // whose lists are empty, so callers can still iterate both lists.
                if(model == null)
                {
                    return new SlaDetailsModel() {sSla = Localization.RecordDoesNotExist, Sections = new List<string>(), SlaRuleMembers = new List<SlaRules>() };
                }
                // GROUP BY collapses sections reached through several rights rows into one name
                // each; removed sections are dropped, and so are rows whose joined person is
                // removed, while rows with no person match still pass because the joined columns
                // are null.
                model.Sections = info.Connection.Query<string>(@"
SELECT sHdSection
FROM tSlaRights sr
JOIN tHdSection s ON sr.liHdSectionId = s.iHdSectionId
LEFT JOIN tPerson p ON p.iPersonId = sr.liSlaRightsPersonId
WHERE sr.liSlaRightsSlaId = @id AND s.dHdSectionRemoved IS NULL AND p.dPersonRemoved IS NULL
GROUP BY s.sHdSection
ORDER BY s.sHdSection ASC", new { id = slaId }, transaction: info.Transaction).ToList();
                // Each receiver row takes the tString text when the rule's string id is not 29 and
                // is marked as a system receiver; with id 29 it takes the person name, else the
                // role name. Counting per name and flag, then ordering by the flag descending,
                // lists system receivers first, for example two rules naming one role give that
                // role a number of 2.
                model.SlaRuleMembers = info.Connection.Query<SlaRules>(@"
SELECT name, count(name) as number, systemReceiver FROM
(
SELECT 
CASE WHEN liToRoleStringId <> 29 THEN mString ELSE ISNULL(tP.sPerson,tR.sRole) END as name, CASE WHEN liToRoleStringId <> 29 THEN 1 ELSE 0 END as systemReceiver
FROM tSlaAlertRule 
LEFT JOIN SlaAlertRuleReceiver SARR ON tSlaAlertRule.id = SARR.SlaAlertRuleId
LEFT JOIN tPerson tP ON SARR.PersonId = tP.iPersonId
LEFT JOIN tRole tR ON SARR.RoleId = iRoleId
JOIN tString ON liToRoleStringId = iStringId
WHERE liSlaId = @id 
) as tbl
GROUP BY name, systemReceiver
ORDER BY systemReceiver DESC, name ASC", new { id = slaId }, transaction: info.Transaction).ToList();
                return model;
            }
        }
    }
    public class SlaRules
    {
        public string name { get; set; }
        public int number { get; set; }
        public bool systemReceiver { get; set; }
    }

    /// <summary>
    /// Unlike the query in SlaDetailsModel.Get, this one keeps removed sections and ignores
    /// persons.
    /// </summary>
    public class SlaSections
    {
        public List<string> Name { get; set; }

        public static SlaSections Get(int id)
        {
            using (var info = ConnectionScope.Get())
            {
                var details = new SlaSections();
                details.Name = info.Connection.Query<string>(@"
SELECT sHdSection
FROM tSlaRights
JOIN tHdSection ON liHdSectionId = iHdSectionId
WHERE liSlaRightsSlaId = @SlaId
GROUP BY sHdSection
ORDER BY sHdSection ASC", new { SlaId = id }, transaction: info.Transaction).ToList();
                return details;
            }
        }
    }
}
