/*
 * Holds suggestion entries for people and groups, and runs the lookup that produces them. Suggest
 * runs the spPersonSearch procedure into a temporary table, unions the people found with groups
 * whose name contains the pattern, and returns at most 50 dynamic rows. The parameterized
 * constructor builds a typed entry with its portrait model for display.
 */
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class SuggestUserOrGroupModel
	{
		public int Id { get; set; }
		public string PersonPortraitHash { get; set; }
		public PortraitModel Portrait { get; set; }
		public string Name { get; set; }
		public string Organization { get; set; }
		public string Description { get; set; }
		public string PlaceholderImageUrl { get; private set; }
		public string Email { get; private set; }

		/// <summary>
		/// Email is set only by the parameterized constructor, so entries built otherwise pass a
		/// null email to EmailModel.
		/// </summary>
		public string NameWithEmail => new EmailModel(Email, Name).ToString();

		/// <summary>
		/// Portrait is null after the parameterless constructor unless it is set, and then this
		/// throws.
		/// </summary>
		public string PortraitHtml => Portrait.GetHtml();

		public bool IsPerson { get; set; }

		public SuggestUserOrGroupModel() { }

		/// <param name="id"> Person id or role id </param>
		/// <param name="name"> Person name or role title </param>
		public SuggestUserOrGroupModel(int id, string name, string organization, string portraitHash, string email, string description, bool isPerson, bool isMainGroup = false)
		{
			Name = name;
			Organization = organization;
			Id = id;
			PlaceholderImageUrl = VirtualPathUtility.ToAbsolute("~/Content/img/user-silhouette.png");
			Email = email;
			Description = description;
			// The fourth argument is true only for a non-empty portraitHash.
			Portrait = new PortraitModel(name, id, "portrait-32", !String.IsNullOrEmpty(portraitHash), 64, isPerson, false, false, isMainGroup);
			IsPerson = isPerson;
		}

		public static IEnumerable<dynamic> Suggest(string pattern = "", string where = null, int? personId = null, bool suggestAllGroups = false)
		{
			const int top = 50; // limit on number of suggested users

			using (ScopeInfo scope = ConnectionScope.Get())
			{
				// When suggestAllGroups is false, groups are narrowed through tRolePerson to those
				// personId belongs to; with a null personId this join matches nothing, so no
				// groups are returned.
				string suggestGroupsTable = suggestAllGroups
					? ""
					: @"join tRolePerson rp on r.iRoleId=rp.liRolePersonRoleId and rp.liRolePersonPersonId=@personId";

				// The procedure fills the temp table with at most 100 people; UNION then drops
				// duplicate rows and top caps the combined set, with no ORDER BY deciding which
				// rows are kept. Group names match case- and accent-insensitively through
				// Latin1_General_CI_AI. Only top is spliced into the text; pattern, personId and
				// where are passed as parameters.
				string sqlSuggestSharedViewRecipients = $@"CREATE TABLE #SuggestSharedViewRecipients
                    (
                        PersonId INT,
                        PersonEmail NVARCHAR(255),
                        PersonEmail2 NVARCHAR(255),
                        DisplayLine1 NVARCHAR(MAX),
                        DisplayLine2 NVARCHAR(MAX),
                        DisplaySingleLine NVARCHAR(MAX),

                        [Order] int IDENTITY
                    )

                    INSERT INTO #SuggestSharedViewRecipients
                    exec spPersonSearch @pattern, NULL, 0, @personId, @where, @top = 100, @onlyCustomizableUsers = 1, @rightLimitationPersonId = @personId

                    select top {top} * from (
                    select
                        p.iPersonId as RecipientId,
                        p.sPerson as RecipientName,
                        convert(bit, 1) IsPerson,
                        a.sAccount as AccountName,
                        p.sPersonDepartment as PersonDepartment,
                        p.sPersonPhone as PersonPhone1,
                        p.Phone2 as PersonPhone2,
                        p.PersonPortraitHash
	                    from #SuggestSharedViewRecipients r
	                    join tPerson p on r.PersonId=p.iPersonId
	                    left join tAccount a on p.liAccountId=a.iAccountId
	                    union
	                    select
		                    r.iRoleId as RecipientId,
		                    r.sRole as RecipientName,
		                    convert(bit, 0) IsPerson,
		                    '' as AccountName,
		                    '' as PersonDepartment,
		                    '' PersonPhone1,
		                    '' PersonPhone2,
                            NULL as PersonPortraitHash
	                    from tRole r
	                    {suggestGroupsTable}
	                    where r.sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
	                    ) recip";


				return scope.Connection.Query(sqlSuggestSharedViewRecipients, new { pattern, personId, where }, scope.Transaction);
			}
		}
	}
}
