/*
 * Finds people who can reach a help desk section through SLA access but for whom no operator
 * exists there, and reports them grouped by section as a Warning. Run executes one SQL query
 * through Dapper. When the query returns rows, Transform folds them into one
 * SectionCoverageTestResult per section name, with a capped list of person names. Table is
 * replaced on every run and is empty when the check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Mimerex.ActivationKey.Modules;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    /// <summary>
    /// Kontrola dostupnosti vyřešení zakázek. U všech zakázek, u nichž není přiřazený role řešitelů, musí být alespoň jeden uživatel, který má přístup k nějakému rozhraní. Aby se neprovádí kontrola pro všechny rozhraní, testuje se rozhraní, jehož SLA má nějakou zakázku.
    /// </summary>
    public class CheckSectionCoverageSettings : CheckSettingsItem
    {
        public List<SectionCoverageTestResult> Table { get; set; }

        /// <summary>
        /// The inner query pairs each role member with each SLA-accessible section that is not
        /// removed, not a folder, not the home page and not a direct child of the first home-page
        /// section. It keeps only sections whose ticket type has a state with behavior id 1 and no
        /// solver group role. The left joins look for a non-removed operator whose requester role
        /// matches the member's role; grouping by person and section with max(...)=0 keeps pairs
        /// where none was found. Removed persons are dropped, and persons without a name show as
        /// "ID: " plus their id.
        /// </summary>
        private readonly string _sql = @"
select  
	isnull(p.sPerson, 'ID: ' + cast(p.iPersonId as varchar)) PersonName,
	s.sHdSection SectionName,
	s.iHdSectionId SectionId
from (
		select
			rpr.liRolePersonPersonId,
			sa.liSlaAccessHdSectionId
		from tRolePerson rpr
			join vSlaAccess sa on sa.liSlaAccessPersonId=rpr.liRolePersonPersonId
			join tHdSection sec on sec.iHdSectionId = sa.liSlaAccessHdSectionId and sec.dHdSectionRemoved is null and sec.bHdSectionFolder = 0 and sec.HomePage != 1 and (sec.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or sec.liHdSectionParentHdSectionId is null)
			join TicketState ts on ts.TicketTypeId = sec.TicketTypeId and ts.TicketStateBehaviorId = 1
			left join vHdSectionOperator op on op.HdSectionId=sa.liSlaAccessHdSectionId and op.RequesterRoleId=rpr.liRolePersonRoleId
			left join tPerson per on per.iPersonId = op.PersonId and per.dPersonRemoved is null
		where ts.SolverGroupRoleId is null
		group by rpr.liRolePersonPersonId, sa.liSlaAccessHdSectionId
		having max(isnull(per.iPersonId,0))=0 
	) t
	join tPerson p on p.iPersonId = t.liRolePersonPersonId
	join tHdSection s on s.iHdSectionId = t.liSlaAccessHdSectionId
    where p.dPersonRemoved is null
Order by PersonName
";

        public CheckSectionCoverageSettings()
        {
            Table = new List<SectionCoverageTestResult>();
            Name = Localization.SettingsCoverageWarning;
            Consequence = Localization.SettingsCoverageConsequence;
            Retrieval = Localization.SettingsCoverageRetrieval;
            Type = CheckSettingsType.Ok;
        }

        public override CheckSettingsItem Run()
        {
            // Kontrola dostupnosti vyřešení zakázek, u nichž není přiřazený role řešitelů.
            // U všech zakázek musí být alespoň jeden uživatel, který má přístup k rozhraní.
            // Aby se neprovádí kontrola pro všechny rozhraní, testuje se rozhraní, jehož SLA má nějakou zakázku.

            using (var scope = ConnectionScope.Get())
            {
                // Dapper arguments: no parameters, no transaction, buffered results and a
                // 300-second command timeout.
                var result = scope.Connection.Query<SectionCoverageQueryResult>(_sql, null, null, true, 300).ToList();

                var table = new List<SectionCoverageTestResult>();
                if (result.Count > 0)
                {
                    Type = CheckSettingsType.Warning;
                    table = SectionCoverageQueryResult.Transform(result);
                }
                else
                    Type = CheckSettingsType.Ok;

                // The previous Table is always replaced, so rows from an earlier run never
                // survive.
                Table = table;

                return this;
            }
        }

        public class SectionCoverageTestResult
        {
            public string SectionName { get; set; }
            public int Count { get; set; }
            public string Persons { get; set; }
        }
        public class SectionCoverageQueryResult
        {
            public string PersonName { get; set; }
            public int SectionId { get; set; }
            public string SectionName { get; set; }

            internal static List<SectionCoverageTestResult> Transform(List<SectionCoverageQueryResult> result)
            {
                // Example: 12 persons in one section give the first 10 names joined by commas
                // followed by " ...", while Count stays 12.
                int countTaken = 10;

                return result
                    .GroupBy(p => p.SectionName, p => p.PersonName)
                    .Select(key => new SectionCoverageTestResult()
                    {
                        SectionName = key.Key,
                        Persons = string.Join(", ", key.Take(countTaken)) + (key.Count() > countTaken ? " ..." : ""),
                        Count = key.Count()
                    })
                    .ToList();
            }
        }
    }
}
