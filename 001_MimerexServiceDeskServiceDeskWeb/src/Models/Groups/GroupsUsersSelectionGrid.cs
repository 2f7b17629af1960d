/*
 * Provides a multi-select web grid that lists people and groups (roles) side by side, built from
 * one SQL UNION query. The constructors read two flags, showGuest and showApprovers. They then
 * declare the columns, where the approver flag removes most person columns, and load the saved
 * grid state under a fixed profile name. A select callback creates a GroupsUsersSelectResponse,
 * whose FormatQuery joins filtered tPerson rows and tRole rows into one result. ReplaceQueryMarks
 * then swaps placeholder tokens for custom-field joins, but only when custom columns are visible
 * in the active view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, SectionAdmin, SolverTeam")]
    public class GroupsUsersSelectionGrid : GroupsSelectionGrid
    {
        /// <summary>
        /// Members passed to AddDbColumn have same-named aliases in the query's select list, such
        /// as Name, Type, Manager and TimeZoneName. Not every member is declared as a grid column
        /// in DeclareColumns.
        /// </summary>
        public enum ColumnIds
        {
            Empty,
            Name,
            sPersonLogin,
            sPersonPhone,
            sPersonMobile,
            sPersonEmail,
            sPersonOffice,
            sPersonDepartment,
            sPersonWorkPosition,
            bHidden,
            bPersonLogin,
            bPersonShared,
            bPersonAccountDisabled,
            dPersonCreated,
            mPersonContact,
            sPersonUrgentEmail,
            dPersonRemoved,
            sPersonSID,
            sPersonCity,
            sPersonCountry,
            sPersonCountryAbbr,
            sLocale,
            OutOfOfficeSince,
            sAccount,
            sPersonPersonalNumber,
            Manager,
            PersonHd,
            PersonFunction,
            Email2,
            Phone2,
            Empty2,
            Delegate,
            TimeZoneName,
            LicenceType,
            OutOfOfficeUntil,
            IsOutOfOffice,
            sDesc,
            sAdPath,
            AdDistributionGroup,
            sRoleAdGuid,
            DistributionEmail,
            dLastImport,
            dAdCreated,
            iRoleId,
            Type
        }

        /// <summary>
        /// Both public constructors pass this name to the base constructor. The protected
        /// constructor lets a derived grid supply a different name.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\GroupsUsersSelectionCtrl";

        /// <summary>
        /// When false, the person half of the query adds "and P.bPersonGuest = 0", which drops
        /// guest persons. It has no effect on group rows or on the declared columns.
        /// </summary>
        public bool ShowGuest { get; set; }
        /// <summary>
        /// When true, person rows must have sPersonEmail or Email2, and group rows must have at
        /// least one qualifying member. Only Name, Type and the hidden data columns are declared.
        /// DeclareColumns reads this flag, so it must be set before DeclareColumns runs.
        /// </summary>
        public bool ShowApprovers { get; set; }

        /// <summary>
        /// Reads the flags from string values. A missing key, an unparsable value or "false" all
        /// give false. bool.TryParse ignores case, so "True" and "true" give true, while "yes" or
        /// "1" give false.
        /// </summary>
        public GroupsUsersSelectionGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            // This is set before DeclareColumns because the column set depends on it.
            ShowApprovers = (additionalData.ContainsKey("showApprovers") && bool.TryParse(additionalData["showApprovers"], out bool showApprovers) && showApprovers);

            DeclareColumns();
            Mode = SelectMode.Multi;
            LoadState();
            // ShowGuest is read only when the query is formatted, so assigning it after
            // DeclareColumns and LoadState leaves the columns unchanged.
            ShowGuest = (additionalData.ContainsKey("showGuest") && bool.TryParse(additionalData["showGuest"], out bool showGuest) && showGuest);
        }
        /// <summary>
        /// Uses the same sequence as the dictionary constructor for direct construction. With the
        /// defaults, guests are excluded and the full column set is declared.
        /// </summary>
        public GroupsUsersSelectionGrid(bool showGuest = false, bool showApprovers = false)
            : base(PROFILE_NAME)
        {
            ShowApprovers = showApprovers;
            DeclareColumns();
            LoadState();
            Mode = SelectMode.Multi;
            ShowGuest = showGuest;
        }

        /// <summary>
        /// For derived grids with their own profile name. It neither declares columns nor loads
        /// state, and both flags stay false unless the subclass sets them.
        /// </summary>
        protected GroupsUsersSelectionGrid(string name)
            : base(name)
        {
            Mode = SelectMode.Multi;
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout comes from a localized resource string, converted by
        /// WebGrid.GetStateString and applied through LoadState.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(WebGrid.GetStateString(Localization.Admin_GroupsUsersSelection_StateString));
        }

        /// <summary>
        /// Builds the first select response and runs it at once. The flags are stored through
        /// bool.ToString as "True" or "False", the same form the dictionary constructor parses back
        /// with TryParse.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            GroupsUsersSelectResponse res = new GroupsUsersSelectResponse(this, ctx)
            {
                AdditionalParameters = { ["showGuest"] = ShowGuest.ToString(), ["showApprovers"] = ShowApprovers.ToString() }
            };
            res.Execute();
            return res;
        }

        /// <summary>
        /// Returns the response without executing it, unlike InitialSelect and HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new GroupsUsersSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled. A null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model != null)
            {
                if (model.callback == "select")
                {
                    resp = new GroupsUsersSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                }
            }
            return resp;
        }

        /// <summary>
        /// The Name column gets portrait data from the hidden iPersonId and PersonPortraitHash
        /// columns. Group rows have a null iPersonId, so the last argument is false for them and
        /// true for person rows. Every other column uses the base behaviour.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "Name")
            {
                return PortraitModel.GetPortraitCellData(rowData["iPersonId"], rowData["Name"], rowData["PersonPortraitHash"], false, rowData["iPersonId"] != null);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Name and Type are always declared. The long person block and the group block are skipped
        /// in approver mode. Hidden data columns are added in both modes because
        /// CustomViewParameters reads iPersonId and PersonPortraitHash from rowData. Outside
        /// approver mode, bPersonAccountDisabled and bHidden appear both as visible and as data
        /// columns.
        /// </summary>
        public override void DeclareColumns()
        {
            // 1) Definice DB sloupce
            AddDbColumn(Localization.GroupPerson, ColumnIds.Name, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
            // Type shows the localized person or group label that each half of the UNION writes as
            // a literal.
            AddDbColumn(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
            if (!ShowApprovers)
            {
                AddDbColumn(Localization.WorkPhone2, ColumnIds.Phone2, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Email2, ColumnIds.Email2, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Organization, ColumnIds.sAccount, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Manager, ColumnIds.Manager, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));


                AddDbColumn(Localization.PersonalNumber, ColumnIds.sPersonPersonalNumber, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Locale, ColumnIds.sLocale, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Country, ColumnIds.sPersonCountry, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.LoginName, ColumnIds.sPersonLogin, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.WorkPhone, ColumnIds.sPersonPhone, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Mobile, ColumnIds.sPersonMobile, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Email, ColumnIds.sPersonEmail, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Office, ColumnIds.sPersonOffice, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Department, ColumnIds.sPersonDepartment, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.WorkPosition, ColumnIds.sPersonWorkPosition, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.AccountHidden, ColumnIds.bHidden, SqlDbType.Bit, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));


                AddDbColumn(Localization.SID, ColumnIds.sPersonSID, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.AccountShared, ColumnIds.bPersonShared, SqlDbType.Bit, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.AccountDisabled, ColumnIds.bPersonAccountDisabled, SqlDbType.Bit, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                // Date columns are right-aligned, while text and bit columns are left-aligned.
                AddDbColumn(Localization.Created, ColumnIds.dPersonCreated, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));


                AddDbColumn(Localization.CountryAbbr, ColumnIds.sPersonCountryAbbr, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.City, ColumnIds.sPersonCity, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.AdditionalContacts, ColumnIds.mPersonContact, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.UrgentEmail, ColumnIds.sPersonUrgentEmail, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.Removed_1, ColumnIds.dPersonRemoved, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));


                AddDbColumn(Localization.OutOfOfficeSince, ColumnIds.OutOfOfficeSince, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));
                AddDbColumn(Localization.Delegate, ColumnIds.Delegate, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.TimeZone, ColumnIds.TimeZoneName, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.DrawsLicense, ColumnIds.LicenceType, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.OutOfOfficeUntil, ColumnIds.OutOfOfficeUntil, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));
                AddDbColumn(Localization.Absence, ColumnIds.IsOutOfOffice, SqlDbType.Bit, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
            }
            // These are added regardless of ShowApprovers, so rendering the Name portrait always
            // has its inputs.
            AddDataColumn("iPersonId");
            AddDataColumn("PersonPortraitHash");
            AddDataColumn("bPersonAccountDisabled");
            AddDataColumn("bHidden");
            AddDataColumn("PersonBehaviorId");
            AddDataColumn("sPersonAdGuid");

            // Which custom columns from these two prefixes are visible decides, in
            // ReplaceQueryMarks, whether the CPUSER and CUSERACCOUNT joins are added to the query.
            if (!ShowApprovers)
            {
                // Custom
                AddCustomColumns("tPersonCust", PrefixUser, "");
                // Account custom columns carry the Organization label as an extra argument, while
                // person custom columns pass an empty one.
                AddCustomColumns("tAccountCust", PrefixUserAccount, Localization.Organization);

                // dAdCreated, sAdPath and dLastImport are filled from tPerson columns in person
                // rows and from tRole columns in group rows.
                AddDbColumn(Localization.Description, ColumnIds.sDesc, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.ADPath, ColumnIds.sAdPath, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));

                AddDbColumn(Localization.AdDistributionGroup, ColumnIds.AdDistributionGroup, SqlDbType.Bit, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.AdGuid, ColumnIds.sRoleAdGuid, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.EmailOfDistributionGroup, ColumnIds.DistributionEmail, SqlDbType.NVarChar, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft));
                AddDbColumn(Localization.LastImportedFromAD, ColumnIds.dLastImport, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));
                AddDbColumn(Localization.ADCreated, ColumnIds.dAdCreated, SqlDbType.DateTime, null, (EGridListHeaderDataFlag)(EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight));
            }
            // These role-related data columns are declared in both modes.
            AddDataColumn("bRoleEveryone");
            AddDataColumn("RoleBehaviorId");
            AddDataColumn("sPerson");
            AddDataColumn("sRole");
            AddDataColumn("iRoleId");
        }

        /// <summary>
        /// Name holds the person name for person rows and the role name for group rows. Sorting by
        /// it interleaves people and groups alphabetically instead of grouping them by type.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "Name ASC";
        }

        /// <summary>
        /// Swaps four placeholders for joins, or for empty strings. The person half joins
        /// tPersonCust on the person id and tAccountCust on the account id. The role half joins the
        /// same tables with key 0, so both UNION halves get the same aliases and the same
        /// SelectCustomColumns output. For example, if only a user custom column is visible, both
        /// halves get a CPUSER join and neither gets CUSERACCOUNT.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return orig
                .Replace("[$Person_tPersonCust_CPUSER_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUser) ? "LEFT JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = P.iPersonId" : "")
                .Replace("[$Person_tAccountCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUserAccount) ? "LEFT JOIN tAccountCust CUSERACCOUNT ON P.liAccountId = CUSERACCOUNT.liAccountId" : "")
                .Replace("[$Role_tPersonCust_CPUSER_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUser) ? "LEFT JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = 0" : "")
                .Replace("[$Role_tAccountCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUserAccount) ? "LEFT JOIN tAccountCust CUSERACCOUNT ON 0 = CUSERACCOUNT.liAccountId" : "");
        }

        /// <summary>
        /// Select response bound to this grid type. Both constructors take a
        /// GroupsUsersSelectionGrid, so the casts of _grid in FormatQuery hold for responses built
        /// through them.
        /// </summary>
        public class GroupsUsersSelectResponse : SelectCallbackResponse
        {
            public GroupsUsersSelectResponse(GroupsUsersSelectionGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public GroupsUsersSelectResponse(CallbackModel model, GroupsUsersSelectionGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Builds one UNION of two selects whose column lists must match in count and order,
            /// with the group half filling person-only columns with nulls. Type labels come from
            /// the resource manager in the default database culture, with single quotes doubled so
            /// they stay valid SQL literals. UNION rather than UNION ALL also removes duplicate
            /// rows.
            /// </summary>
            protected override void FormatQuery()
            {
                // The person half joins tRole R on iRoleId = 0 only to supply the R.* columns the
                // group half selects. Person rows get that role's values if such a row exists, and
                // nulls otherwise. Persons must be non-system, not removed, enabled, not hidden
                // and have PersonBehaviorId 1. In approver mode, a role is listed only if at least
                // one member is not removed, is enabled, is not hidden and has an email.
                _query = $@"
select 
	P.sPerson as [Name], 
    '{Localization.ResourceManager.GetString("PersonShort", tLocale.GetDefaultDbCultureInfo())?.Replace("'", "''")}' AS Type,
	P.dPersonAdCreated as dAdCreated,
	P.sPersonAdPath as sAdPath,  
    P.ImportAdLastFound as dLastImport,
    P.sPerson,
	P.Phone2, 
	P.Email2, 
	sAccount, 
	M.sPerson Manager, 
	P.sPersonPersonalNumber, 
	sLocale, 
	P.sPersonCountry, 
	isnull(P.sPersonLogin, P.SamAccountName) as sPersonLogin, 
	P.sPersonPhone, 
	P.sPersonMobile, 
	P.sPersonEmail, 
	P.sPersonOffice, 
	P.sPersonDepartment, 
	P.sPersonWorkPosition,
	P.bHidden, 
    P.PersonPortraitHash,
	P.sPersonSID, 
	P.bPersonShared, 
	P.bPersonAccountDisabled, 
	P.dPersonCreated, 
	P.sPersonCountryAbbr, 
	P.sPersonCity, 
	P.mPersonContact,
	P.sPersonUrgentEmail, 
	P.dPersonRemoved,
	P.OutOfOfficeSince,
	D.sPerson Delegate, 
	ISNULL(Z.DisplayName, defZ.DisplayName)TimeZoneName, 
	CUSERLIC.LicenceType, 
	P.OutOfOfficeUntil, 
	P.IsOutOfOffice, 
	P.iPersonId as iPersonId,
	P.PersonBehaviorId, 
	P.sPersonAdGuid,
	R.*
	{SelectCustomColumns()}
from tPerson AS P 
	LEFT JOIN tAccount A ON iAccountId = liAccountId 
	LEFT JOIN tLocale L ON L.iLocaleId=P.iPersonLocaleId 
	LEFT JOIN tPerson M ON M.iPersonId=P.liPersonManagerPersonId 
	LEFT JOIN tPerson D ON D.iPersonId = P.liPersonDelegatePersonId 
	LEFT JOIN TimeZone Z ON Z.uid = P.TimeZone 
	LEFT JOIN TimeZone defZ ON defZ.uid = (SELECT sPropertyValue FROM tProperty WHERE sProperty = 'DefaultTimeZone') 
	LEFT JOIN vUserLicence CUSERLIC ON P.iPersonId = CUSERLIC.PersonId
	LEFT JOIN tRole R on R.iRoleId = 0
    [$Person_tPersonCust_CPUSER_join$]
    [$Person_tAccountCust_join$]
WHERE P.bPersonSystem=0 AND P.dPersonRemoved IS NULL AND P.bPersonAccountDisabled = 0 AND P.bHidden = 0 AND P.PersonBehaviorId = 1 
{(((GroupsUsersSelectionGrid)_grid).ShowGuest ? string.Empty : " and P.bPersonGuest = 0")}
{(((GroupsUsersSelectionGrid)_grid).ShowApprovers ? " and (P.sPersonEmail is not null or P.Email2 is not null)" : string.Empty)}

union 

select
	R.sRole as [Name],
    '{Localization.ResourceManager.GetString("Group", tLocale.GetDefaultDbCultureInfo())?.Replace("'", "''")}' AS Type,
	R.AdCreated as dAdCreated, 
	R.AdPath as sAdPath, 
    R.LastImport as dLastImport,
    null as sPerson,
	null as Phone2, 
	null as Email2, 
	null as sAccount, 
	null as Manager, 
	null as sPersonPersonalNumber, 
	null as sLocale, 
	null as sPersonCountry, 
	null as sPersonLogin, 
	null as sPersonPhone, 
	null as sPersonMobile, 
	null as sPersonEmail, 
	null as sPersonOffice, 
	null as sPersonDepartment, 
	null as sPersonWorkPosition,
	null as bHidden, 
    null as PersonPortraitHash,
	null as sPersonSID, 
	null as bPersonShared, 
	null as bPersonAccountDisabled, 
	null as dPersonCreated, 
	null as sPersonCountryAbbr, 
	null as sPersonCity,
	null as mPersonContact,
	null as sPersonUrgentEmail, 
	null as dPersonRemoved,
	null as OutOfOfficeSince,
	null as Delegate, 
	null as TimeZoneName, 
	null as LicenceType, 
	null as OutOfOfficeUntil, 
	null as IsOutOfOffice, 
	null as iPersonId,
	null as PersonBehaviorId, 
	null as sPersonAdGuid,
	R.*
	{SelectCustomColumns()}
 from tRole R  
	[$Role_tPersonCust_CPUSER_join$]
    [$Role_tAccountCust_join$]
{(((GroupsUsersSelectionGrid)_grid).ShowApprovers ?
" where exists(select 1 from (SELECT distinct liRolePersonPersonId\r\n                    FROM tRolePerson RP\r\n                    WHERE liRolePersonRoleId = R.iRoleId) s\r\n                    JOIN tPerson P ON s.liRolePersonPersonId = P.iPersonId\r\n                    AND dPersonRemoved IS NULL\r\n                    AND bPersonAccountDisabled = 0\r\n                    AND bHidden = 0\r\n                    AND(P.sPersonEmail IS NOT NULL OR P.Email2 IS NOT NULL))"
: string.Empty)}
"                ;

                // Runs after interpolation because the bracketed tokens are part of the literal
                // text. Skipping it would leave them in the SQL sent to the database.
                _query = ((GroupsUsersSelectionGrid)_grid).ReplaceQueryMarks(_query);
            }
        }
    }
}
