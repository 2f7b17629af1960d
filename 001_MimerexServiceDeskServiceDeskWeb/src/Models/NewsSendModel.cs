/*
 * Backs the form for sending a news item. It records which audiences to mail (section requesters,
 * section team, typed recipients) and how many people each section-based audience covers. The
 * newsId constructor loads the item, counts requesters only when the item is visible to
 * requesters, and always counts team members. Execute logs each typed address as used by the
 * current person, marks the last-send time, then hands the send to the API, all inside one
 * connection scope.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System;
using System.Linq;
using System.Data;
using Dapper;
using Mimerex.API.SD.Model;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsSendModel
    {
        [Display(Name = nameof(Localization.SelectedSectionRequesters), ResourceType = typeof(Localization))]
        public bool SectionRequesters { get; set; }
        [Display(Name = nameof(Localization.SelectedSectionTeamMembers), ResourceType = typeof(Localization))]
        public bool SectionTeam { get; set; }
        [Display(Name = nameof(Localization.SelectedRecipients), ResourceType = typeof(Localization))]
        public bool SpecificRecipients { get; set; }
        /// <summary>
        /// Free-text recipient list parsed in Execute; a null or empty value skips the address
        /// logging.
        /// </summary>
        public string Recipients { get; set; }
        public int NewsId { get; set; }
        /// <summary>
        /// Both counts stay 0 unless the newsId constructor fills them. The requester count is also
        /// 0 when the item is hidden from requesters.
        /// </summary>
        public int SectionRequestersCount { get; set; }
        public int SectionTeamMembersCount { get; set; }
        public bool ShowToRequesters { get; set; }
        public bool Popup { get; set; }

        public NewsSendModel(int newsId)
        {
            SectionRequesters = SectionTeam = SpecificRecipients = false;
            Recipients = string.Empty;
            NewsId = newsId;
            // ShowToRequesters comes from the stored item, so requesters are counted only for
            // items they can see.
            ShowToRequesters = News.GetById(newsId).ShowToRequesters;
            if (ShowToRequesters)
            {
                SectionRequestersCount = GetSectionRequestersCount();
            }
            SectionTeamMembersCount = GetSectionTeamMembersCount();

            Popup = false;
        }

        /// <summary>
        /// Sets only Popup. Counts stay 0, flags stay false and Recipients stays null, which
        /// Execute treats as no typed recipients.
        /// </summary>
        public NewsSendModel()
        {
            Popup = false;
        }

        /// <summary>
        /// Counts distinct eligible requesters: people with SLA access who are not removed,
        /// disabled or hidden, who have PersonBehaviorId 1, and who have an e-mail address. An item
        /// with a null-section row counts such people across all SLA access; otherwise it counts
        /// them only through its own sections.
        /// </summary>
        private int GetSectionRequestersCount()
        {
            int cnt = 0;
            using (var scope = ConnectionScope.Get())
            {
                string query = @"select top 1
	case when (select top 1 1 from NewsHdSection where NewsId = @NewsId and HdSectionId IS NULL) = 1 then
	(
		select count(distinct p.iPersonId) 
		from vSlaAccess vsa
		inner join tPerson p on p.iPersonId = vsa.liSlaAccessPersonId
		where p.dPersonRemoved is null 
		and p.bPersonAccountDisabled = 0 
		and p.bHidden = 0 
		and p.PersonBehaviorId = 1 
		and p.sPersonEmail is not null
	)
	else
	(
		select count (distinct p.iPersonId)
		from NewsHdSection n
		inner join vSlaAccess vsa on vsa.liSlaAccessHdSectionId = n.HdSectionId
		left join tPerson p on p.iPersonId = vsa.liSlaAccessPersonId
		where n.NewsId = @NewsId
		and p.dPersonRemoved is null 
		and p.bPersonAccountDisabled = 0 
		and p.bHidden = 0 
		and p.PersonBehaviorId = 1 
		and p.sPersonEmail is not null
	) 
	end	as cnt
from NewsHdSection n
where n.NewsId = @NewsId";

                // The outer select runs over the item's NewsHdSection rows. An item without any
                // rows returns nothing, so FirstOrDefault yields 0.
                cnt = scope.Connection.Query<int>(query, new { NewsId }, scope.Transaction).FirstOrDefault();
            }
            return cnt;
        }

        /// <summary>
        /// Counts distinct eligible team members. Managers, operators and solvers of sections not
        /// marked removed are merged with union all, and count(distinct) counts a person with
        /// several roles once. Global items count across all live sections, others only across
        /// their linked sections; the person filters match the requester count.
        /// </summary>
        private int GetSectionTeamMembersCount()
        {
            int cnt = 0;
            using (var scope = ConnectionScope.Get())
            {
                string query = @"select top 1
	case when (select top 1 1 from NewsHdSection where NewsId = @NewsId and HdSectionId IS NULL) = 1 then
	(
		select count(distinct p.iPersonId) as cnt
		from (
			select PersonId as PersonId
			from HdSectionManager sm
			inner join tHdSection s on s.iHdSectionId = sm.HdSectionId
			where s.dHdSectionRemoved is null
			union all
			select PersonId as PersonId
			from vHdSectionOperator so
			inner join tHdSection s on s.iHdSectionId = so.HdSectionId
			where s.dHdSectionRemoved is null
			union all
			select PersonId as PersonId
			from HdSectionSolver ss
			inner join tHdSection s on s.iHdSectionId = ss.HdSectionId
			where s.dHdSectionRemoved is null
		) st
		left join tPerson p on  p.iPersonId = st.PersonId
		where p.dPersonRemoved is null 
		and p.bPersonAccountDisabled = 0 
		and p.bHidden = 0 
		and p.PersonBehaviorId = 1 
		and p.sPersonEmail is not null
	)
	else
	(
		select count(distinct p.iPersonId) as cnt
		from (
			select PersonId as PersonId
			from HdSectionManager sm
			inner join NewsHdSection n on n.HdSectionId = sm.HdSectionId
			inner join tHdSection s on s.iHdSectionId = sm.HdSectionId
			where n.NewsId = @NewsId and s.dHdSectionRemoved is null
			union all
			select PersonId as PersonId
			from vHdSectionOperator so
			inner join NewsHdSection n on n.HdSectionId = so.HdSectionId
			inner join tHdSection s on s.iHdSectionId = so.HdSectionId
			where n.NewsId = @NewsId and s.dHdSectionRemoved is null
			union all
			select PersonId as PersonId
			from HdSectionSolver ss
			inner join NewsHdSection n on n.HdSectionId = ss.HdSectionId
			inner join tHdSection s on s.iHdSectionId = ss.HdSectionId
			where n.NewsId = @NewsId and s.dHdSectionRemoved is null
		) st
		left join tPerson p on  p.iPersonId = st.PersonId
		where p.dPersonRemoved is null 
		and p.bPersonAccountDisabled = 0 
		and p.bHidden = 0 
		and p.PersonBehaviorId = 1 
		and p.sPersonEmail is not null
	)
	end	as cnt
from NewsHdSection n
where n.NewsId = @NewsId";

                // Same fallback as the requester count: an item without NewsHdSection rows yields
                // 0.
                cnt = scope.Connection.Query<int>(query, new { NewsId }, scope.Transaction).FirstOrDefault();
            }
            return cnt;
        }
        /// <summary>
        /// Order matters here: typed addresses are logged first, then the last-send mark is
        /// updated, then the API sends with both audience flags and the raw Recipients string.
        /// </summary>
        public void Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                if (!String.IsNullOrEmpty(Recipients))
                {
                    // Uses the first item of ParseMulti's result, the parsed addresses; each one
                    // is logged for the current person through spInsertToPersonEmailUsage.
                    foreach (var recipient in API.SD.Message.ParseMulti(Recipients, true).Item1)
                    {
                        scope.Connection.Query("spInsertToPersonEmailUsage",
                            new { PersonId = PersonPrincipal.CurrentPersonId, Email = recipient.Address },
                            scope.Transaction,
                            true, null, CommandType.StoredProcedure);
                    }
                }

                News.UpdateLastSend(NewsId);
                API.SD.News.Send(NewsId, SectionRequesters, SectionTeam, Recipients);
            }
        }
    }
}
