/*
 * Lists people in an address-book grid, leaving out system, guest and hidden persons. Construction
 * sets the view mode, turns off removed rows, declares columns and then loads saved state. A
 * select builds a PersonsSelectResponse, whose FormatQuery joins each person to custom fields and
 * an organization and binds the show-removed flag. Custom-field columns are declared only for
 * users who can read or manage contacts. Protected constructors let a derived grid pass a
 * different mode and profile name.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;    
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons
{
    public class PersonsGrid : WebGrid
    {
        /// <summary>
        /// Both public constructors pass mPerson. Any other value reaches Mode only through the
        /// protected constructors.
        /// </summary>
        public enum ViewMode
        {
            mPerson,
            mSearch
        }
        public enum ColumnIds
        {
            sPerson,
            Reserved0,
            Reserved1,
            Reserved2,
            Reserved3,
            Reserved4,
            Reserved5,
            Reserved7,
            Reserved8,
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
            Reserved10,
            Reserved9,
            sPersonIcon,
            notused,
            mPersonContact,
            sPersonUrgentEmail,
            dPersonRemoved,
            Reserver11,
            Reserver12,
            Reserver13,
            sPersonSID,
            sPersonCity,
            sPersonAdPath,
            dPersonAdCreated,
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
            Phone2
        }

        public const string PROFILE_NAME = "Hd\\AddreesBookListCtrl";

        // constructor for static grid for javascript
        public PersonsGrid() : this(ViewMode.mPerson, PROFILE_NAME) { }

        /// <summary>
        /// Assigned in the constructor. The protected setter also lets a derived class change it.
        /// </summary>
        public ViewMode Mode { get; protected set; }

        //constructor for grid loaded from db
        public PersonsGrid(Dictionary<string, string> additionalData)
            : this(additionalData, ViewMode.mPerson, PROFILE_NAME) { }

        /// <summary>
        /// ShowRemoved is set to false before DeclareColumns and LoadState run. Columns are
        /// declared before state is loaded.
        /// </summary>
        protected PersonsGrid(ViewMode mode, string name) : base(name)
        {
            Mode = mode;
            AllowHighlight = true;
            ShowRemoved = false;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The chained constructor runs first, so a showRemoved entry is applied last and overrides
        /// the earlier value. bool.Parse throws FormatException for anything except true or false.
        /// </summary>
        protected PersonsGrid(Dictionary<string, string> additionalData, ViewMode mode, string name) : this(mode, name)
        {
            if (additionalData.ContainsKey("showRemoved"))
            {
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }

        public override void LoadDefaultState()
        {
            // A null result from the default profile falls back to the localized PersonsGrid state
            // string. Any non-null string, even an empty one, is used as is.
            string sPSS = LoadDefaultStateFromDefaultProfile();
            if (sPSS == null)
                sPSS = Localization.PersonsGrid;
            LoadState(GetStateString(sPSS), null);
        }

        /// <summary>
        /// Adds the displayed columns first, then the hidden iPersonId and sPerson data columns.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Localization.PersonShort, ColumnIds.sPerson, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Mobile, ColumnIds.sPersonMobile, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.WorkPhone, ColumnIds.sPersonPhone, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.WorkPhone2, ColumnIds.Phone2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Email, ColumnIds.sPersonEmail, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Email2, ColumnIds.Email2, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Organization, ColumnIds.sAccount, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Department, ColumnIds.sPersonDepartment, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.WorkPosition, ColumnIds.sPersonWorkPosition, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Office, ColumnIds.sPersonOffice, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.AdditionalContacts, ColumnIds.mPersonContact, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("iPersonId", true);
            AddDataColumn("sPerson", false);

            // Custom person fields are declared only when the current person is a contacts reader
            // or a contact manager. Otherwise the grid gets no custom columns.
            if (PersonPrincipal.CurrentPerson.IsContactsReader() || PersonPrincipal.CurrentPerson.IsContactManager())
            {
                AddCustomColumns("tPersonCust", "CPERSON", "", "");
            }
        }

        public override string DefaultSortExpression() { return "sPerson ASC"; }

        /// <summary>
        /// Returns null for a null model and for any callback other than "select". A "select"
        /// builds a response and awaits its query.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new PersonsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Runs the query synchronously for the first render and returns the response already
        /// executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new PersonsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Creates the response without executing it, unlike InitialSelect.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PersonsSelectResponse(model, this, ctx);
        }

        public class PersonsSelectResponse : SelectCallbackResponse
        {
            public PersonsSelectResponse(PersonsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            public PersonsSelectResponse(CallbackModel model, PersonsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            { }

            /// <summary>
            /// The INNER JOIN on tPersonCust drops any person without a matching row there, whether
            /// or not custom columns were declared. The LEFT JOIN on tAccount keeps persons with no
            /// organization, leaving sAccount NULL. sIcon is always an empty string. When
            /// showRemoved is false, a person with a dPersonRemoved date is filtered out. When it
            /// is 1, removed persons pass, but the system, guest and hidden filters still apply.
            /// </summary>
            protected override void FormatQuery()
            {
                _query =
$@"
SELECT P.*, '' AS sIcon, A.sAccount {SelectCustomColumns()}
FROM tPerson AS P
    INNER JOIN tPersonCust CPERSON ON P.iPersonId = CPERSON.liPersonId
	LEFT JOIN tAccount A ON iAccountId = liAccountId
WHERE P.bPersonSystem=0 AND P.bPersonGuest=0 AND P.bHidden = 0	
    AND (P.dPersonRemoved IS NULL OR @ShowRemoved=1)
";
                // The flag is bound as a Boolean parameter rather than written into the SQL text.
                _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
            }
        }
    }
}
