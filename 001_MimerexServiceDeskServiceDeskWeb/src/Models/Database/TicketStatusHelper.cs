/*
 * Holds helpers for ticket data: equality comparers for column, ticket state and SLA records,
 * small suggestion models for sections, states and SLAs, and TicketPriority, which reads priority
 * values with Dapper. Each priority query opens a ConnectionScope and passes its Transaction, so
 * the reads run on that scope's connection and transaction. SuggestSectionModel is the only type
 * here that consults the current person, which it does in its constructor to decide whether the
 * requester may be changed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Two columns are equal when id, column name and table name all match. Two nulls count as
    /// equal, and one null against a non-null does not.
    /// </summary>
    public class tColumnComparer : IEqualityComparer<tColumn> { 
        public bool Equals(tColumn x, tColumn y) {
            //Check whether the compared objects reference the same data.
            if (ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (x == null || y == null) return false;

            //Check whether the columns' properties are equal.
            return x.iColumnId == y.iColumnId && x.sColumn == y.sColumn && x.sTable == y.sTable;

        }
        /// <summary>
        /// XORs the three field hashes, with a null name contributing 0, so columns that Equals
        /// calls equal always hash alike; a null column hashes to 0.
        /// </summary>
        public int GetHashCode(tColumn column)
        {
            //Check whether the object is null
            if (column == null) return 0;

            //Get hash codes for the name fields if they are not null.
            int idHashColumn = column.sColumn == null ? 0 : column.sColumn.GetHashCode();

            int idHashTable = column.sTable == null ? 0 : column.sTable.GetHashCode();

            int idHashColumnId = column.iColumnId.GetHashCode();

            //Calculate the hash code for the column.
            return idHashColumn ^ idHashColumnId ^ idHashTable;
        }

    }


    /// <summary>
    /// Describes one section offered as a suggestion. Every property except RowType is fixed at
    /// construction, including the requester-change flag derived from the current person's roles.
    /// </summary>
    public class SuggestSectionModel
    {
        public int iHdSectionId { get; private set; }

        public string LocalizedSection { get; private set; }

        public string LocalizedSectionDesc { get; private set; }

        public int? TileType { get; private set; }

        public string TileColorHexaString { get; private set; }

        public string Icon { get; private set; }

        public SuggestionRowType RowType { get; set; } = SuggestionRowType.Result;

        public string sHdSectionNewHdTicketUrl { get; private set; }
        public bool AllowSkipCustomForm { get; private set; }

        public int? TargetHdSectionId { get; private set; }

        public int? DefaultTicketTemplateId { get; private set; }
        public bool RequesterChangeEnabled { get; private set; }

        public SuggestSectionModel(int id, string name, string desc, int? tileType, string colorHexaString, string icon, string newHdTicketUrl, bool allowSkipCustomForm, int? TargetSectionId, int? DefaultTemplateId)
        {
            iHdSectionId = id;
            LocalizedSection = name;
            LocalizedSectionDesc = desc;
            TileType = tileType;
            TileColorHexaString = colorHexaString;
            Icon = icon;
            sHdSectionNewHdTicketUrl = newHdTicketUrl;
            AllowSkipCustomForm = allowSkipCustomForm;
            TargetHdSectionId = TargetSectionId;
            DefaultTicketTemplateId = DefaultTemplateId;

            // Ids of zero or below skip the role check and disable requester change, so the
            // current person is queried only for positive section ids.
            RequesterChangeEnabled = iHdSectionId <= 0 ? false : CanChangeRequesterValue(iHdSectionId);
        }

        public static SuggestSectionModel GetThisSectionModel(int sectionId)
        {
            // Builds the entry for the current section with a fixed tile color, tile type 0 and an
            // image path resolved against the application root. It has no description, URL, target
            // section or template.
            string hexColor = API.Utils.StringExtensions.GetTileColorHexaString(11957002);
            return new SuggestSectionModel(sectionId, Localization.ThisSection, null, 0, hexColor, System.Web.VirtualPathUtility.ToAbsolute("~/Content/img/empty-service.png"), null, false, null, null);
        }

        private bool CanChangeRequesterValue(int sectionId)
        {
            // Passes the solver, operator and manager roles combined as one flags value to
            // HaveTicketRole, and also allows a person for whom IsSectionRequestsReporter holds in
            // this section.
            return Infrastructure.PersonPrincipal.CurrentPerson.HaveTicketRole(sectionId: sectionId, ticketRole: tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager) || Infrastructure.PersonPrincipal.CurrentPerson.IsSectionRequestsReporter(sectionId);
        }
    }


    public class TicketPriority
    {
        public static string GetPriorityName(int? id)
        {
            // A null id yields an empty string without touching the database.
            if(id == null)
            {
                return "";
            }

            using (ScopeInfo info = ConnectionScope.Get())
            {
                // First throws InvalidOperationException when no tColumnValue row has this id.
                return info.Connection.Query<string>("select mColumnValue from tColumnValue where iColumnValueId = @id", new { id = id.Value }, info.Transaction).First();
            }
        }


        public static int Default()
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // Picks the tHdTicket Priority value whose sExtra1 is '1'. FirstOrDefault returns
                // 0 when no value is marked and the first returned row when several are.
                return info.Connection.Query<int>(@"select iColumnValueId from tColumnValue where sExtra1 = '1' and liColumnId = (select iColumnId from tColumn where sColumn = N'Priority' and sTable = N'tHdTicket')",null, info.Transaction).FirstOrDefault();
            }
        }


        /// <summary>
        /// Calculate Priority on a basis of Impact and Urgency defined in SLA
        /// </summary>
        /// <param name="impactColumnValueId">Impact</param>
        /// <param name="urgencyColumnValueId">Urgency</param>
        public static int PriorityCalculator(int impactColumnValueId, int urgencyColumnValueId)
        {
            tColumnValue impactValue = ColumnValue.Get(impactColumnValueId);
            tColumnValue urgencyValue = ColumnValue.Get(urgencyColumnValueId);
           
            // Example: impact order 2 and urgency order 3 give score 4, so the priority whose
            // nOrder is 4 is chosen. Inputs that both have order 1 give score 1.
            int priorityScore = (int)(impactValue.nOrder + urgencyValue.nOrder - 1);

            using (ScopeInfo info = ConnectionScope.Get())
            {
                // If no priority has that nOrder, FirstOrDefault yields 0 rather than throwing.
                return info.Connection.Query<int>(@"select iColumnValueId from tColumnValue where nOrder = @score and liColumnId = (select iColumnId from tColumn where sColumn = N'Priority' and sTable = N'tHdTicket' )", new { score = priorityScore }, info.Transaction).FirstOrDefault();
            }
        }
    }   



    /// <summary>
    /// Two states are equal when their _TicketState values compare equal with ==, and a null
    /// _TicketState hashes to 0.
    /// </summary>
    public class TicketStateEqualityComparer : IEqualityComparer<TicketState>
    {
        public bool Equals(TicketState c1, TicketState c2)
        {
            return c1._TicketState == c2._TicketState;
        }

        public int GetHashCode(TicketState obj)
        {
            if (obj._TicketState != null)
            {
                return obj._TicketState.GetHashCode();
            }

            return 0;
        }
    }


    public class SuggestStateModel
    {
        public int id { get; private set; }

        public string LocalizedState { get; private set; }

        public string LocalizedInstructions { get; private set; }

        /// <summary>
        /// The constructor leaves this null, and it is the only property callers can set
        /// afterwards.
        /// </summary>
        public int? SolverGroupRoleId { get; set; }

        public SuggestStateModel(int id, string name, string instr)
        {
            this.id = id;
            LocalizedState = name;
            LocalizedInstructions = instr;
        }
    }


    /// <summary>
    /// Only iSlaId counts, so SLAs that share an id but differ in other fields collapse into one in
    /// Distinct or set lookups.
    /// </summary>
    public class tSlaEqualityComparer : IEqualityComparer<tSla>
    {
        public bool Equals(tSla c1, tSla c2)
        {
            //Check whether the SLA ids are equal.
            return c1.iSlaId == c2.iSlaId;
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(tSla obj)
        {
            return obj.iSlaId.GetHashCode();
        }
    }


    public class SuggestSlaModel
    {
        public int iSlaId { get; private set; }

        public string LocalizedSla { get; private set; }

        public string LocalizedSlaDesc { get; private set; }

        public SuggestSlaModel(int id, string name, string desc)
        {
            iSlaId = id;
            LocalizedSla = name;
            LocalizedSlaDesc = desc;
        }
    }
}
