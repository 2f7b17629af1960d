/*
 * Loads the data for one service desk section inside a single connection scope: the section row
 * with its ticket type name and shortcut target name, the new-ticket form items when no external
 * new-ticket URL is set, the SLA rights holders, and the per-role and per-person rights. Get
 * returns a new populated object and does not fill the instance it is called on. A missing section
 * raises a CustomHttpException carrying NotFound.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class SectionDetailsModel : tHdSection
	{
		/// <summary>
		/// Created for each model instance and used only when the section has no external
		/// new-ticket URL.
		/// </summary>
		private INewTicketSectionFormService sectionFormService = new NewTicketSectionFormService();

		public SectionDetailsModel()
		{
		}

		[DisplayFieldsProperty]
		[Display(Name = "TicketType", ResourceType = typeof(Localization))]
		public string TicketType { get; set; }
		/// <summary>
		/// Holds the name of the target section (s2) when the section is a shortcut; the left join
		/// leaves it null otherwise.
		/// </summary>
		public string sectionShortcut { get; set; }

		public List<ItemModel> NewTicketFormItems { get; set; }

		public List<SectionSlas> Sla { get; set; }

		public List<SectionRight> Rights { get; set; }

		public SectionDetailsModel Get(int id)
		{
			using (ScopeInfo scope = ConnectionScope.Get())
			{
				// The CASE reports bHdSectionFolder as false for any shortcut (TargetHdSectionId
				// set), whatever its stored flag. SingleOrDefault returns null for an unknown id
				// and throws if more than one row comes back.
				var details = scope.Connection.Query<SectionDetailsModel>(@"SELECT s1.iHdSectionId
																									,s1.sHdSection
                                                                                                  ,s1.sHdSectionShort
                                                                                                  ,s1.mHdSectionDesc
                                                                                                  ,s1.sHdSectionEmail
                                                                                                  ,s1.sHdSectionPhone
                                                                                                  ,bHdSectionFolder = CASE WHEN (s1.TargetHdSectionId IS NULL)
                                                                                                                        THEN s1.bHdSectionFolder
                                                                                                                        ELSE CAST (0 AS BIT)
                                                                                                                      END
                                                                                                  ,s1.TileColor
                                                                                                  ,s1.TileType
                                                                                                  ,s1.TargetHdSectionId
                                                                                                  ,s1.dHdSectionRemoved
	                                                                                              ,TicketType 
                                                                                                  ,s2.sHdSection sectionShortcut
                                                                                                  ,s1.LibraryIconId
                                                                                                  ,s1.HomePage
                                                                                                  ,s1.sHdSectionNewHdTicketUrl
                                                                                                  ,s1.TicketTypeId
                                                                                            FROM tHdSection s1
                                                                                            LEFT JOIN TicketType ON s1.TicketTypeId = TicketType.id
																							LEFT JOIN tHdSection s2 ON s1.TargetHdSectionId = s2.iHdSectionId
                                                                                          WHERE s1.iHdSectionId = @iHdSectionId", new { iHdSectionId = id }, scope.Transaction)
				.SingleOrDefault();

				if (details == null)
				{
					throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.NotFound);
				}

				// Form items are read with the LCID of the default database culture; when a
				// new-ticket URL is set, NewTicketFormItems stays null.
				if (string.IsNullOrEmpty(details.sHdSectionNewHdTicketUrl))
				{
					details.NewTicketFormItems = sectionFormService.GetFormItems(id, tLocale.GetDefaultDbCultureInfo().LCID).ToList();
				}

				// Rights come from the section named by this section's SlaRightsSectionId, not
				// from the section itself, and only for SLAs not removed. Role rows pass the
				// dPersonRemoved filter because the left join gives them no person. GROUP BY
				// merges a holder listed on several SLAs into one row, ordered by name.
				details.Sla = scope.Connection.Query<SectionSlas>(@"SELECT 
	IsPerson, 
	Name,
	iPersonId PersonId, 
	PersonPortraitHash
FROM (select CASE WHEN sr.liSlaRightsPersonId IS NULL THEN 0 ELSE 1 END AS IsPerson, case when r.iRoleId is null then p.sPerson else r.sRole end as Name, p.PersonPortraitHash, p.iPersonId
from (tSlaRights as sr left join tRole as r on r.iRoleId=sr.liSlaRightsRoleId) 
left join tPerson as p on p.iPersonId=sr.liSlaRightsPersonId 
inner join tSla ON iSlaId = liSlaRightsSlaId 
inner join tHdSection hds on hds.iHdSectionId = @iHdSectionId
where sr.liHdSectionId=hds.SlaRightsSectionId AND tSla.dSlaRemoved IS NULL AND p.dPersonRemoved IS NULL) GC
GROUP BY IsPerson, Name, iPersonId, PersonPortraitHash
ORDER BY Name", new { iHdSectionId = id }, scope.Transaction).ToList();

				// Solver, Operator and Manager map from the bHdSectionRights columns, and
				// RequestsReporter from IrregularOperator. Role rows pass the removed-person
				// filter because their person columns are null.
				details.Rights = scope.Connection.Query<SectionRight>(@"SELECT
        sRole Role
        ,sPerson Person
        ,iPersonId PersonId
        ,PersonPortraitHash
	    ,bHdSectionRightsSolver Solver
        ,bHdSectionRightsOperator Operator
	    ,bHdSectionRightsManager Manager
        ,Reader
	    ,ExceptionalSolver
        ,IrregularOperator RequestsReporter
    FROM tHdSectionRights
    LEFT JOIN tRole ON tHdSectionRights.liHdSectionRightsRoleId = tRole.iRoleId
    LEFT JOIN tPerson ON tHdSectionRights.liHdSectionRightsPersonId = tPerson.iPersonId
    WHERE liHdSectionRightsHdSectionId = @SectionId AND tPerson.dPersonRemoved IS NULL
    ORDER BY sPerson, sRole", new { SectionId = id }, scope.Transaction).ToList();

				return details;
			}

		}
	}

	/// <summary>
	/// One SLA rights holder; IsPerson is true only when the entry names a person, and PersonId is
	/// null for roles.
	/// </summary>
	public class SectionSlas
	{
		public string Name { get; set; }
		public bool IsPerson { get; set; }
		public int? PersonId { get; set; }
		public string PersonPortraitHash { get; set; }
	}
}
