/*
 * Lists the service desk's people in a grid, excluding system and guest accounts, for
 * administrators, settings managers and contact managers. The constructors declare the columns and
 * then load saved state. Select callbacks create a UsersSelectResponse, whose FormatQuery builds
 * the SQL, adds custom-field joins through ReplaceQueryMarks and binds its parameters. While each
 * row is rendered, RowClass and CustomViewParameters read the hidden data columns declared in
 * DeclareColumns to pick row styling, status icons and portrait cells. The ShowRemoved flag
 * connects the optional constructor data to the @showRemovedItems parameter of the query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users
{
    #region DATA STRUCTURE
    /*
     * DO NOT REORDER enums, as many parts of Mimerex uses db column order to reference values in grid results
     * DO NOT RENAME PrefixUser and PrefixUserAccount, as many cust field scripts for agents, accounts and users depend on the prefixes
     */
    #endregion

    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager")]
    public class UsersGrid : WebGrid
    {
        /// <summary>
        /// Holds the same profile string that the parameterless constructor passes to the base
        /// grid, "Hd\PersonListCtrl".
        /// </summary>
        public const string PROFILE_NAME = "Hd" + @"\" + "PersonListCtrl";

        public UsersGrid() : base("Hd" + @"\" + "PersonListCtrl")
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            // DeclareColumns runs before LoadState, so the column set already exists when saved
            // state is applied to it.
            DeclareColumns();

            LoadState();
        }

        /// <summary>
        /// The chained parameterless constructor runs first, so a showRemoved value given here
        /// overrides any ShowRemoved value set by LoadState.
        /// </summary>
        public UsersGrid(Dictionary<string, string> additionalData) : this()
        {
            // If the key is absent, ShowRemoved keeps its loaded value.
            if (additionalData.ContainsKey("showRemoved"))
            {
                // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                // whitespace; any other text throws FormatException.
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }

        #region enums
        /// <summary>
        /// The values count up implicitly. sPerson is 0 and the eight Reserved members take 1 to 8,
        /// so the explicit 9 on SamAccountName matches the implicit sequence. sPersonIcon ends up
        /// as 23 and AccountType as 55. Adding a member above sPersonIcon would move it to 24.
        /// </summary>
        public enum ColumnIds
        {
            sPerson = 0,
            Reserved0,	// <-- DO NOT RENAME!
            Reserved1,	// <-- DO NOT RENAME!
            Reserved2,	// <-- DO NOT RENAME!
            Reserved3,	// <-- DO NOT RENAME!
            Reserved4,	// <-- DO NOT RENAME!
            Reserved5,	// <-- DO NOT RENAME!
            Reserved7,	// <-- DO NOT RENAME!
            Reserved8,	// <-- DO NOT RENAME!
            /// <summary>
            /// The explicit value keeps this member at 9 regardless of the Reserved members above
            /// it.
            /// </summary>
            SamAccountName = 9,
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
            Reserved10,	// <-- DO NOT RENAME!
            Reserved9,	// <-- DO NOT RENAME!
            sPersonIcon,
            Reserved14,	// <-- DO NOT RENAME!
            mPersonContact,
            sPersonUrgentEmail,
            dPersonRemoved,
            Reserved11,	// <-- DO NOT RENAME!
            Reserved12,	// <-- DO NOT RENAME!
            Reserved13,	// <-- DO NOT RENAME!
            sPersonSID,
            sPersonCity,
            sPersonAdPath,
            dPersonAdCreated,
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
            Reserved15,	// <-- DO NOT RENAME!
            Delegate,
            TimeZoneName,
            LicenceType,
            OutOfOfficeUntil,
            IsOutOfOffice,
            ImportAdLastFound,
            sPersonLogin,
            cCheckBoxSelect,
            AccountType
        }
        #endregion

        #region methods
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // Rebuilds the state from the localized default layout string rather than from
            // anything the user saved.
            LoadState(GetStateString(Localization.Hd_PersonListCtrl), null);
        }

        #region select callbacks
        /// <summary>
        /// Executes the query synchronously before returning, unlike HandleCallbackAsync, which
        /// awaits ExecuteAsync.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            UsersSelectResponse initialselect = new UsersSelectResponse(this, ctx);
            initialselect.Execute();
            return initialselect;
        }
        #endregion select callbacks

        /// <summary>
        /// Returns a response that has not yet been executed, so the caller must run Execute or
        /// ExecuteAsync itself.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new UsersSelectResponse(model, this, ctx);
        }

        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            // A null model returns null, and so does any callback name other than "select",
            // because response stays null.
            if (model == null)
                return null;

            CallbackResponse response = null;
            switch (model.callback)
            {
                case "select":
                    response = new UsersSelectResponse(model, this, ctx);
                    await response.ExecuteAsync();
                    break;
            }

            return response;
        }

        /// <summary>
        /// Disabled accounts take precedence: a row that is both disabled and removed gets only
        /// "user-blocked ". Removed or hidden rows that are not disabled get "grid-ticket-closed ".
        /// The trailing space lets further classes be appended. The casts require
        /// bPersonAccountDisabled and bHidden to be non-null booleans.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string rowClass = "";

            if ((bool)rowData["bPersonAccountDisabled"])
                rowClass += "user-blocked ";
            else if (rowData["dPersonRemoved"] != null || (bool)rowData["bHidden"])
                rowClass += "grid-ticket-closed ";

            return rowClass;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
			UrlHelper url = new UrlHelper(ctx.RequestContext);

			// The icon column holds '' in the query and is filled in here. Exactly one icon tuple
			// is chosen in priority order: removed, then hidden, then disabled. When none applies,
			// a tuple of nulls is added, so the list is never empty.
			if (dbColumn == "sPersonIcon")
            {
	            Dictionary<string, object> parms = new Dictionary<string, object>();
	            List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();

	            if (rowData["dPersonRemoved"] != null)
		            icons.Add(new Tuple<string, string, string>("Cancel", "fabric-icon__red", Localization.Removed));
	            else if ((bool)rowData["bHidden"]) 
		            icons.Add(new Tuple<string, string, string>("Hide3", "fabric-icon__secondary", Localization.AccountHidden));
	            else if ((bool) rowData["bPersonAccountDisabled"])
		            icons.Add(new Tuple<string, string, string>("StatusCircleBlock", "fabric-icon__red", Localization.AccountDisabled));
	            else
		            icons.Add(new Tuple<string, string, string>(null, null, null));

	            // showText false asks the icon cell to show the icon without its label text.
	            parms.Add("showText", false);
	            parms.Add("icons", icons);

	            return parms;
			}

            else if (dbColumn == "sPerson")
            {
	            // Builds the portrait cell from the person's id, name and portrait hash, all of
	            // which are declared as data columns.
	            return PortraitModel.GetPortraitCellData(
		            rowData["iPersonId"], 
		            rowData["sPerson"],
		            rowData["PersonPortraitHash"],
		            false
	            );
            }

            else if (dbColumn == "Manager")
            {
              // Manager id, name and portrait hash come from the M self-join aliases in
              // FormatQuery.
              return PortraitModel.GetPortraitCellData(
	              rowData["ManagerPersonId"],
	              rowData["Manager"],
	              rowData["ManagerPortraitHash"],
	              false
								);
        }

            else if (dbColumn == "Delegate")
            {
                // Delegate id, name and portrait hash come from the D self-join aliases in
                // FormatQuery.
                return PortraitModel.GetPortraitCellData(
	                rowData["DelegatePersonId"], 
	                rowData["Delegate"],
	                rowData["DelegatePortraitHash"],
	                false
                );
            }

            // Every other column uses the base grid's view parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            #region VISIBLE COLUMNS
            // The selection checkbox column is declared before the visible database columns.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect);

            // Person, Manager and Delegate use the portrait cell view, which CustomViewParameters
            // supplies through its matching branches.
            AddDbColumn<ColumnIds>(Localization.Person, ColumnIds.sPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.WorkPhone2, ColumnIds.Phone2, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Email2, ColumnIds.Email2, SqlDbType.NVarChar);

            AddDbColumn<ColumnIds>(Localization.Organization, ColumnIds.sAccount, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.ADPath, ColumnIds.sPersonAdPath, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Manager, ColumnIds.Manager, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.PersonalNumber, ColumnIds.sPersonPersonalNumber, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Locale, ColumnIds.sLocale, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Country, ColumnIds.sPersonCountry, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.UsernameForOlderSystems, ColumnIds.SamAccountName, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.WorkPhone, ColumnIds.sPersonPhone, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Mobile, ColumnIds.sPersonMobile, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Email, ColumnIds.sPersonEmail, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Office, ColumnIds.sPersonOffice, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Department, ColumnIds.sPersonDepartment, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.WorkPosition, ColumnIds.sPersonWorkPosition, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.AccountHidden, ColumnIds.bHidden, SqlDbType.Bit);
            AddDbColumn<ColumnIds>(Localization.SID, ColumnIds.sPersonSID, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.AccountShared, ColumnIds.bPersonShared, SqlDbType.Bit);
            AddDbColumn<ColumnIds>(Localization.AccountDisabled, ColumnIds.bPersonAccountDisabled, SqlDbType.Bit);
            // Date columns are declared sortable and right-aligned; most text and bit columns use
            // the default flags.
            AddDbColumn<ColumnIds>(Localization.Created, ColumnIds.dPersonCreated, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.CountryAbbr, ColumnIds.sPersonCountryAbbr, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.City, ColumnIds.sPersonCity, SqlDbType.NVarChar);
            // The icon column uses the fabric icon cell view, whose parameters come from the
            // sPersonIcon branch of CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.Icon, ColumnIds.sPersonIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ADCreated, ColumnIds.dPersonAdCreated, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.AdditionalContacts, ColumnIds.mPersonContact, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.UrgentEmail, ColumnIds.sPersonUrgentEmail, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Removed_1, ColumnIds.dPersonRemoved, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
	        AddDbColumn<ColumnIds>(Localization.OutOfOfficeSince, ColumnIds.OutOfOfficeSince, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.Delegate, ColumnIds.Delegate, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.TimeZone, ColumnIds.TimeZoneName, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.DrawsLicense, ColumnIds.LicenceType, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.OutOfOfficeUntil, ColumnIds.OutOfOfficeUntil, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.Absence, ColumnIds.IsOutOfOffice, SqlDbType.Bit);
            AddDbColumn<ColumnIds>(Localization.LastImportedFromAD, ColumnIds.ImportAdLastFound, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.LoginName, ColumnIds.sPersonLogin, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.AccountType, ColumnIds.AccountType, SqlDbType.NVarChar);
            #endregion VISIBLE COLUMNS

            // Data columns carry the values that RowClass and CustomViewParameters read from
            // rowData, such as removal, hidden and disabled status and the portrait ids and
            // hashes.
            AddDataColumn("iPersonId", true);
            AddDataColumn("bPersonAccountDisabled", false);
            AddDataColumn("bHidden", false);
            AddDataColumn("PersonBehaviorId", false);
            AddDataColumn("sPersonAdGuid", false);
            AddDataColumn("dPersonRemoved", false);
            AddDataColumn("PersonPortraitHash", false);
            AddDataColumn("ManagerPersonId", false);
            AddDataColumn("ManagerPortraitHash", false);
            AddDataColumn("DelegatePersonId", false);
            AddDataColumn("DelegatePortraitHash", false);
            AddDataColumn("App", false);
            AddDataColumn("AadAppClientId", false);
            AddDataColumn("AadAppTenantId", false);

            // user cust fields
            AddCustomColumns("tPersonCust", PrefixUser, "");

            // user's org cust fields
            AddCustomColumns("tAccountCust", PrefixUserAccount, Localization.Organization, "");

            // other custom fields
            AddDataColumn("sPerson", false);
        }

        public override string DefaultSortExpression()
        {
            // Sorts by person name in ascending order when no other sort is chosen.
            return "sPerson ASC";
        }

        /// <summary>
        /// Each placeholder becomes a LEFT JOIN only while the active view shows at least one
        /// custom column with the matching prefix; otherwise it becomes an empty string. For
        /// example, when no user custom field is visible, tPersonCust is never joined.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return
                orig
                    .Replace("[$tPersonCust_CPUSER_join$]",
                        ActiveView.IsAnyCustomColumnVisible(PrefixUser)
                            ? "LEFT JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = P.iPersonId"
                            : ""
                    )
                    .Replace("[$tAccountCust_join$]",
                        ActiveView.IsAnyCustomColumnVisible(PrefixUserAccount)
                            ? "LEFT JOIN tAccountCust CUSERACCOUNT ON P.liAccountId = CUSERACCOUNT.liAccountId"
                            : ""
                    );
        }
        #endregion

        #region classes

        /*
        * Callback classes
        */

        #region Select

        public class UsersSelectResponse : SelectCallbackResponse
        {
            public UsersSelectResponse(UsersGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public UsersSelectResponse(CallbackModel model, UsersGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // string.Format inserts the SelectCustomColumns() text at {0}, straight after
                // AccountType. Any literal brace added to this SQL must therefore be doubled. The
                // [$...$] placeholders contain no braces, so they pass through unchanged for
                // ReplaceQueryMarks.
                _query =
                string.Format
                (@"SELECT 
P.*, 
'' AS sPersonIcon, 
A.sAccount, 
ISNULL(L.sLocale, (
    (SELECT String FROM StringLoc WHERE StringId = 1 AND LocaleId = @currentPersonLocaleId) + ' (' + (SELECT sLocale FROM tLocale WHERE iLocaleId = @defaultLanguageId) + ')'
)) AS sLocale,
M.sPerson Manager, 
M.iPersonId ManagerPersonId, 
M.PersonPortraitHash ManagerPortraitHash, 
D.sPerson Delegate, 
D.iPersonId DelegatePersonId, 
D.PersonPortraitHash DelegatePortraitHash, 
ISNULL(Z.DisplayName, defZ.DisplayName) TimeZoneName, 
CUSERLIC.LicenceType,
CASE 
WHEN P.AzureAdObjectId is not null or P.sPersonAdGuid is not null THEN (select String from StringLoc where StringId = 96 and LocaleId = @currentPersonLocaleId)
WHEN P.App = 0 and P.AzureAdObjectId is null and P.sPersonAdGuid is null THEN (select String from StringLoc where StringId = 97 and LocaleId = @currentPersonLocaleId)
WHEN P.App = 1 THEN (select String from StringLoc where StringId = 98 and LocaleId = @currentPersonLocaleId) END AS AccountType
{0}
FROM tPerson AS P 
LEFT JOIN tAccount A ON iAccountId = liAccountId 
LEFT JOIN tLocale L ON L.iLocaleId = P.iPersonLocaleId 
LEFT JOIN tPerson M ON M.iPersonId=P.liPersonManagerPersonId 
LEFT JOIN tPerson D ON D.iPersonId = P.liPersonDelegatePersonId 
LEFT JOIN TimeZone Z ON Z.uid = P.TimeZone 
LEFT JOIN TimeZone defZ ON defZ.uid = (SELECT sPropertyValue FROM tProperty WHERE sProperty = 'DefaultTimeZone') 
LEFT JOIN vUserLicence CUSERLIC ON P.iPersonId = CUSERLIC.PersonId
[$tPersonCust_CPUSER_join$]
[$tAccountCust_join$]
WHERE P.bPersonSystem=0 AND (P.dPersonRemoved IS NULL OR @showRemovedItems = 1) AND P.bPersonGuest=0 ", SelectCustomColumns());

                // The cast holds because both constructors accept only a UsersGrid. The
                // placeholders must be replaced before the query runs, otherwise the bracketed
                // markers would remain in the SQL.
                _query = ((UsersGrid)_grid).ReplaceQueryMarks(_query);

                // This parameter carries the grid's ShowRemoved flag, so removed people appear
                // only when it is true; system and guest people are excluded either way.
                _whereParameters.Add("showRemovedItems", _grid.ShowRemoved, DbType.Boolean);
                // The current person's locale selects the localized text used for the sLocale
                // fallback and for AccountType. In AccountType the first matching branch wins, so
                // a person with App = 1 and an sPersonAdGuid gets the first branch's text, not the
                // third.
                _whereParameters.Add("currentPersonLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                // The default language id supplies the locale name shown in parentheses when a
                // person has no locale of their own.
                _whereParameters.Add("defaultLanguageId", tLocale.GetDefaultDbLocaleId(), DbType.Int32);
            }
        }
        #endregion Select
        #endregion
    }
}
