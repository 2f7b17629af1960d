/*
 * Builds the grid that lists a person's subordinates, including indirect ones. It is built either
 * from a person id or from a callback dictionary. It declares its visible and hidden columns, and
 * it renders the person, manager and delegate cells as portraits. Data comes from the nested
 * SubordinatesSelectResponse, which builds one SQL query, inserts custom-column selects and
 * optional joins, and binds the target person, the current user and that user's requester-only
 * flag as parameters. Results are also limited to people the current user may see through a role,
 * their organisation, a shared team, SLA access or an irregular-operator assignment.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Localize = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons
{
    public class SubordinatesGrid : WebGrid
    {
        /// <summary>
        /// Profile key passed to the base grid for both constructors.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\SubordinatesListCtrl";
        public int PersonId { get; set; }
        /// <summary>
        /// PersonId is set before DeclareColumns and LoadState, so it is already filled when the
        /// grid state is set up.
        /// </summary>
        public SubordinatesGrid(int personId) : base(PROFILE_NAME)
        {
            PersonId = personId;
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Rebuilds the grid from callback data and reads the same "personId" key that
        /// InitialSelect writes. If the key is absent, PersonId stays 0, and the query then filters
        /// on manager id 0. A value that is not numeric makes int.Parse throw a FormatException.
        /// </summary>
        public SubordinatesGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            if (additionalData.ContainsKey("personId"))
            {
                PersonId = int.Parse(additionalData["personId"]);
            }

            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Falls back to the layout stored in the localized Subordinates_StateString resource.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localize.Subordinates_StateString));
        }

        /// <summary>
        /// Runs the first select synchronously and stores PersonId in AdditionalParameters as a
        /// string. This lets later callbacks rebuild the grid through the dictionary constructor.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse response = new SubordinatesSelectResponse(this, ctx);
            response.AdditionalParameters["personId"] = PersonId.ToString();

            response.Execute();

            return response;
        }

        /// <summary>
        /// Unlike HandleCallbackAsync, this only constructs the response and leaves execution to
        /// the caller.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SubordinatesSelectResponse(model, this, ctx);
        }
        /// <summary>
        /// A null model returns null. Only the "select" callback is handled, and any other callback
        /// name also returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                response = new SubordinatesSelectResponse(model, this, ctx);
                await response.ExecuteAsync();
            }
            return response;
        }

        /// <summary>
        /// Each portrait column reads its id and portrait hash from hidden data columns declared in
        /// DeclareColumns, such as ManagerPersonId and ManagerPortraitHash. Those values come from
        /// aliases in the query, so renaming one side breaks the lookup. Other columns use the base
        /// rendering.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper ch = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "sPerson")
            {
                return PortraitModel.GetPortraitCellData(
                    rowData["iPersonId"],
                    rowData["sPerson"],
                    rowData["PersonPortraitHash"],
                    false,
                    true
                );
            }

            if (dbColumn == "Manager")
            {
                return PortraitModel.GetPortraitCellData(
                    rowData["ManagerPersonId"],
                    rowData["Manager"],
                    rowData["ManagerPortraitHash"],
                    false,
                    true
                );
            }

            if (dbColumn == "Delegate")
            {
                return PortraitModel.GetPortraitCellData(
                    rowData["DelegatePersonId"],
                    rowData["Delegate"],
                    rowData["DelegatePortraitHash"],
                    false,  
                    true
                );
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The three portrait columns use the PortraitCell view and carry only the filter-variables
        /// flag, so they are not marked sortable. The other columns are sortable, with dates
        /// aligned right.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Localize.Person, ColumnIds.sPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
            AddDbColumn(Localize.WorkPhone2, ColumnIds.Phone2, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Email2, ColumnIds.Email2, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Organization, ColumnIds.sAccount, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Manager, ColumnIds.Manager, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
            AddDbColumn(Localize.PersonalNumber, ColumnIds.sPersonPersonalNumber, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Country, ColumnIds.sPersonCountry, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.WorkPhone, ColumnIds.sPersonPhone, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Mobile, ColumnIds.sPersonMobile, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Email, ColumnIds.sPersonEmail, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Office, ColumnIds.sPersonOffice, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.Department, ColumnIds.sPersonDepartment, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.WorkPosition, ColumnIds.sPersonWorkPosition, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.CountryAbbr, ColumnIds.sPersonCountryAbbr, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.City, ColumnIds.sPersonCity, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.AdditionalContacts, ColumnIds.mPersonContact, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.UrgentEmail, ColumnIds.sPersonUrgentEmail, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.OutOfOfficeSince, ColumnIds.OutOfOfficeSince, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);            
            AddDbColumn(Localize.Delegate, ColumnIds.Delegate, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
            AddDbColumn(Localize.TimeZone, ColumnIds.TimeZoneName, SqlDbType.NVarChar, null, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);            
            AddDbColumn(Localize.OutOfOfficeUntil, ColumnIds.OutOfOfficeUntil, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localize.Absence, ColumnIds.IsOutOfOffice, SqlDbType.Bit, null, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localize.DirectSubordinate, ColumnIds.DirectSubordinate, SqlDbType.Bit, null, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Hidden columns feed CustomViewParameters; every one except iPersonId is passed
            // false.
            AddDataColumn("iPersonId");
            AddDataColumn("PersonPortraitHash", false);
            AddDataColumn("ManagerPersonId", false);
            AddDataColumn("ManagerPortraitHash", false);
            AddDataColumn("DelegatePersonId", false);
            AddDataColumn("DelegatePortraitHash", false);

            // Person and organisation custom columns are added only for contacts readers or
            // contact managers. Their joins are added later by ReplaceQueryMarks.
            if (PersonPrincipal.CurrentPerson.IsContactsReader() || PersonPrincipal.CurrentPerson.IsContactManager())
            {
                AddCustomColumns("tPersonCust", PrefixUser);
                AddCustomColumns("tAccountCust", PrefixUserAccount, Localize.Organization);
            }
        }

        /// <summary>
        /// Sorts by person name ascending unless the saved state says otherwise.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "sPerson ASC";
        }

        /// <summary>
        /// Swaps each placeholder for a LEFT JOIN only when the active view shows at least one
        /// custom column with that prefix, and for an empty string otherwise. For example, with no
        /// visible PrefixUserAccount columns, "[$tAccountCust_join$]" disappears and tAccountCust
        /// is not joined.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return orig
                .Replace("[$tPersonCust_CPUSER_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUser) ? "LEFT JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = P.iPersonId" : "")
                .Replace("[$tAccountCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUserAccount) ? "LEFT JOIN tAccountCust CUSERACCOUNT ON P.liAccountId = CUSERACCOUNT.liAccountId" : "");
        }

        /// <summary>
        /// Select response that builds the SQL for SubordinatesGrid. It expects _grid to be a
        /// SubordinatesGrid, because FormatQuery casts it.
        /// </summary>
        public class SubordinatesSelectResponse : SelectCallbackResponse
        {
            public SubordinatesSelectResponse(SubordinatesGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public SubordinatesSelectResponse(CallbackModel model, SubordinatesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }
            protected override void FormatQuery()
            {
                _query = string.Format(@"SELECT 
P.*, 
A.sAccount, 
L.sLocale, 
M.sPerson Manager, 
M.iPersonId ManagerPersonId, 
M.PersonPortraitHash ManagerPortraitHash, 
D.sPerson Delegate, 
D.iPersonId DelegatePersonId, 
D.PersonPortraitHash DelegatePortraitHash, 
ISNULL(Z.DisplayName, defZ.DisplayName) TimeZoneName, 
CAST (CASE WHEN  PM.ManagerPersonId = @iPersonId and PM.Distance = 1 THEN 1 ELSE 0 END AS BIT) DirectSubordinate
{0}
FROM tPerson AS P 
LEFT JOIN tAccount A ON iAccountId = liAccountId 
LEFT JOIN tLocale L ON L.iLocaleId=P.iPersonLocaleId 
LEFT JOIN tPerson M ON M.iPersonId=P.liPersonManagerPersonId 
LEFT JOIN tPerson D ON D.iPersonId = P.liPersonDelegatePersonId 
LEFT JOIN TimeZone Z ON Z.uid = P.TimeZone 
LEFT JOIN TimeZone defZ ON defZ.uid = (SELECT sPropertyValue FROM tProperty WHERE sProperty = 'DefaultTimeZone') 
LEFT JOIN PersonManager PM on P.iPersonId = PM.EmployeePersonId
LEFT JOIN tPerson CP ON CP.iPersonId = @currentPersonId
[$tPersonCust_CPUSER_join$]
[$tAccountCust_join$]
WHERE 
    P.bPersonSystem=0 AND 
    P.dPersonRemoved IS NULL AND 
    P.bPersonGuest=0 AND 
    P.bPersonAccountDisabled=0 AND
	((@onlyRequester=0) or (CP.liAccountId = P.liAccountId OR PM.ManagerPersonId = CP.iPersonId)) AND
    PM.ManagerPersonId = @iPersonId
    and ( 
		--uživatel ve skupině čtenáři kontaktů nebo správci kontaktů
		exists (select top 1 iRolePersonId from tRolePerson
				join tRole on liRolePersonRoleId = iRoleId and RoleBehaviorId in (7, 27)
				where liRolePersonPersonId = @currentPersonId)
		or (
			--uživatel ze stejné organizace
			(P.liAccountId = (select liAccountId from tPerson 
					join tAccount on liAccountId = iAccountId and dRemoved is null
					where iPersonId = @currentPersonId) and P.liAccountId is not null )
    
			--uživatel ze stejného řešitelského týmu - operátor
			or P.iPersonId in (select PersonId from HdSectionOperator where HdSectionId in (select HdSectionId from HdSectionOperator where PersonId = @currentPersonId))
			--uživatel ze stejného řešitelského týmu - řešitel
			or P.iPersonId in (select PersonId from HdSectionSolver where HdSectionId in (select HdSectionId from HdSectionSolver where PersonId = @currentPersonId))
			--uživatel ze stejného řešitelského týmu - manažer
			or P.iPersonId in (select PersonId from HdSectionManager where HdSectionId in (select HdSectionId from HdSectionManager where PersonId = @currentPersonId))
    
			--uživatel má SLA do služby, kde je přihlášený člen řešitelského týmu
			or P.iPersonId in (select liSlaAccessPersonId from vSlaAccess where liSlaAccessHdSectionId in 
				(select HdSectionId from HdSectionOperator where PersonId = @currentPersonId
				union
				select HdSectionId from HdSectionSolver where PersonId = @currentPersonId 
				union
				select HdSectionId from HdSectionManager where PersonId = @currentPersonId))
            --- uživatel je členem skupiny žadatelů, pro které má uživatel nastavenou roli Mimořádný operátor
			or P.iPersonId in (select Requester.liRolePersonPersonId from vHdSectionIrregularOperator iop
				join tRolePerson Requester on iop.RequesterRoleId = Requester.liRolePersonRoleId
				where PersonId=@currentPersonId)
		)
		)
", SelectCustomColumns());

                // Runs after string.Format; the bracketed placeholders contain no braces, so they
                // pass through Format unchanged.
                _query = ((SubordinatesGrid)_grid).ReplaceQueryMarks(_query);
                // Binds the grid's target person, the signed-in person and the requester-only flag
                // to @iPersonId, @currentPersonId and @onlyRequester in the query.
                _whereParameters.Add("iPersonId", ((SubordinatesGrid)_grid).PersonId);
                _whereParameters.Add("currentPersonId", PersonPrincipal.CurrentPersonId);
                _whereParameters.Add("onlyRequester", PersonPrincipal.CurrentPerson.IsOnlyRequester());
            }
        }
        /// <summary>
        /// Several members, such as Manager, Delegate, TimeZoneName and DirectSubordinate, share
        /// their names with aliases produced by the query.
        /// </summary>
        public enum ColumnIds
        {
            sPerson,
            sPersonPhone,
            sPersonMobile,
            sPersonEmail,
            sPersonOffice,
            sPersonDepartment,
            sPersonWorkPosition,
            mPersonContact,
            sPersonUrgentEmail,
            sPersonCity,
            sPersonCountry,
            sPersonCountryAbbr,
            sPersonPreferredLanguage,
            OutOfOfficeSince,
            sAccount,
            sPersonPersonalNumber,
            Manager,
            PersonHd,
            PersonFunction,
            Email2,
            Phone2,
            Delegate,
            TimeZoneName,
            OutOfOfficeUntil,
            IsOutOfOffice,
            DirectSubordinate
        }
    }
}
