/*
 * Builds a grid of open-ticket counts for a service-desk dashboard, read from SQL Server through
 * Dapper. LoadPage is the entry point. It turns the limit lists into SQL "and ... in (...)"
 * fragments through LoadFilters, then fills any empty row or SLA list from the database. Next it
 * sizes the table with SetTableSize and writes the heading row. Last, it runs one count query per
 * row, or per row and SLA, and copies the counts into the cells. Because LoadPage adds to the
 * limit lists it finds empty, those lists keep that state for any later call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    public class DashboardModel
    {
        /// <summary>
        /// Cells are indexed [row, column]. Row 0 holds the column headings and column 0 holds each
        /// row's name, so data sits from [1,1] on. LoadPage allocates the array from tableX and
        /// tableY.
        /// </summary>
        public DashboardTableColumn[,] table;
        /// <summary>
        /// Bucket keys in the same order as the Deadlines enum. Each key is also the SQL column
        /// alias read by DashboardRow.GetNumberOfDeadlines and a style class on its cells. Seven
        /// keys plus the name column give eight table columns.
        /// </summary>
        private string[] deadlines = new string[] { "opened", "overdue", "hour", "today", "this_week", "next_week", "other" };

        public string Heading = "";
        public bool Redirect = true;
        public int Timeout = 30;
        public string redirectURL = "";
        public int LinesPerPage = 20;
        public bool NoHeading;
        /// <summary>
        /// Row and column restrictions. An empty list means no restriction, and LoadPage may then
        /// fill it from the database, so it is no longer empty after that call.
        /// </summary>
        public List<Section> limitToSection = new List<Section>();
        public List<Solver> limitToSolver = new List<Solver>();
        public List<Sla> limitToSla = new List<Sla>();
        /// <summary>
        /// Choose what the table's rows and columns group by; SetTableSize, the header code and
        /// every query branch in LoadPage test these.
        /// </summary>
        public DashboardItems.Rows rows;
        public DashboardItems.Columns columns;

        /// <summary>
        /// tableX is the row count and tableY the column count of table, both including the heading
        /// row or name column; SetTableSize sets them.
        /// </summary>
        public int tableX { get; set; }
        public int tableY { get; set; }
        /// <summary>
        /// Maps an enum value to its localized column heading. LoadPage calls it with (Deadlines)i,
        /// so the enum order must match the deadlines array. Values outside the enum give an empty
        /// string.
        /// </summary>
        public string DeadlineToString(Deadlines deadline)
        {
            switch (deadline)
            {
                case Deadlines.Opened:
                    return Resources.Localization.Opened;
                case Deadlines.Overdue:
                    return Resources.Localization.Overdue;
                case Deadlines.Hour:
                    return Resources.Localization.Hour;
                case Deadlines.Today:
                    return Resources.Localization.Today;
                case Deadlines.This_week:
                    return Resources.Localization.ThisWeek;
                case Deadlines.Next_week:
                    return Resources.Localization.NextWeek;
                case Deadlines.Other_deadline:
                    return Resources.Localization.OtherDeadline;
                default:
                    return "";
            }

        }

        /// <summary>
        /// One table cell. Style collects space-separated class names added with +=, and rowStyle
        /// is set only on the name cell of each data row.
        /// </summary>
        public class DashboardTableColumn
        {
            public string Text { get; set; }
            public string Style { get; set; }
            public string rowStyle { get; set; }
        }
        /// <summary>
        /// Receives one result row of the count queries. Dapper maps columns by name, so the
        /// property names must match the SQL aliases and grouping columns.
        /// </summary>
        public class DashboardRow
        {
            public string opened { get; set; }
            public string sHdSection { get; set; }
            public int? iHdSectionId { get; set; }
            public string sPerson { get; set; }
            public int? iPersonId { get; set; }
            public string sSla { get; set; }
            public int? iSlaId { get; set; }

            /// <summary>
            /// Bucket counts per group; opened above holds the group's total count(*).
            /// </summary>
            public int overdue { get; set; }
            public int hour { get; set; }
            public int today { get; set; }
            public int this_week { get; set; }
            public int next_week { get; set; }
            public int other { get; set; }

            /// <summary>
            /// Returns the count for a deadlines key as text; any key not listed, "other" included,
            /// falls through to the other count.
            /// </summary>
            public string GetNumberOfDeadlines(string period)
            {
                if (period == "opened") { return opened; }
                else if (period == "overdue") { return overdue.ToString(); }
                else if (period == "hour") { return hour.ToString(); }
                else if (period == "today") { return today.ToString(); }
                else if (period == "this_week") { return this_week.ToString(); }
                else if (period == "next_week") { return next_week.ToString(); }
                else return other.ToString();
            }
        }

        /// <summary>
        /// Declaration order matches the index into the deadlines array, which LoadPage relies on
        /// when it casts its loop index.
        /// </summary>
        public enum Deadlines
        {
            Opened,
            Overdue,
            Hour,
            Today,
            This_week,
            Next_week,
            Other_deadline
        }

        /// <summary>
        /// Each fragment is empty or starts with "and" and ends with a newline, so the joined
        /// result can follow an existing where clause.
        /// </summary>
        public string LoadFilters()
        {
            return LoadSectionFilters() + LoadSolverFilters() + LoadSlaFilters();
        }

        /// <summary>
        /// Builds "and iHdSectionId in (...)" from limitToSection. A section flagged
        /// IncludeSubsections expands to itself plus all descendants. For example, section 3 alone
        /// and section 5 with children 7 and 8 give "and iHdSectionId in (3,5,7,8)".
        /// </summary>
        protected string LoadSectionFilters()
        {
            string tmp = "";
            if (limitToSection.Count > 0)
            {
                string tmpSectionFilter = "and iHdSectionId in (";
                tmp = tmpSectionFilter;
                foreach (var item in limitToSection)
                {
                    if (!(item.IncludeSubsections))
                    {
                        tmp += item.Id.ToString() + ",";
                    }
                    else if (item.IncludeSubsections)
                    {
                        using (var x = ConnectionScope.Get())
                        {
                            // The recursive CTE starts at the given section and keeps adding
                            // sections whose parent is already in the tree, so SectionId lists the
                            // whole subtree.
                            foreach (var i in x.Connection.Query(@"
                            with SectionTree(ParentId, SectionId)--, SectionName)
                            as
                            (
	                            select iHdSectionId, iHdSectionId--, sHdSection
	                            from tHdSection
	                            where iHdSectionId = @sectionId
	
	                            union all
	
	                            select SectionId, iHdSectionId--, sHdSection
	                            from tHdSection S
	                            join SectionTree ST on S.liHdSectionParentHdSectionId = ST.SectionId
	                            where S.liHdSectionParentHdSectionId = ST.SectionId
                            )
                            select * from SectionTree
                            ", new { sectionId = item.Id }, x.Transaction))
                            {
                                if (i.SectionId != null)
                                {
                                    tmp += i.SectionId + ",";
                                }
                            }
                            continue;
                        }
                    }

                }
                // When at least one id was appended, strip the trailing comma and close the list.
                // Otherwise return empty rather than an unclosed "in (" fragment.
                if (tmp.Length > tmpSectionFilter.Length)
                {
                    tmp = tmp.Remove(tmp.Length - 1);
                    tmp += ")\n";
                }
                else { tmp = ""; }
            }
            return tmp;
        }
        /// <summary>
        /// Same pattern for solvers: ids 4 and 9 give "and iPersonId in (4,9)" plus a newline. The
        /// list is non-empty inside the if, so the removed last character is the trailing comma.
        /// </summary>
        protected string LoadSolverFilters()
        {
            string tmp = "";
            if (limitToSolver.Count > 0)
            {
                tmp = "and iPersonId in (";
                foreach (var item in limitToSolver)
                {
                    tmp += item.Id.ToString() + ",";
                }
                tmp = tmp.Remove(tmp.Length - 1);
                tmp += ")\n";
            }
            return tmp;
        }
        /// <summary>
        /// Same pattern for SLAs. The section branch of LoadPage calls this again after limitToSla
        /// may have been filled with every SLA.
        /// </summary>
        protected string LoadSlaFilters()
        {
            string tmp = "";
            if (limitToSla.Count > 0)
            {
                tmp = "and iSlaId in (";
                foreach (var item in limitToSla)
                {
                    tmp += item.Id.ToString() + ",";
                }
                tmp = tmp.Remove(tmp.Length - 1);
                tmp += ")\n";
            }
            return tmp;
        }
        /// <summary>
        /// Reads the limit lists, so it must run after LoadPage has filled the empty ones. Example:
        /// three solvers with deadline columns give 4 x 8, that is, the heading row plus three
        /// rows, by the name column plus seven buckets.
        /// </summary>
        private void SetTableSize(string filter)
        {
            if ((int)rows == (int)DashboardItems.Rows.Service)
            {
                tableX = limitToSection.Count + 1;
            }
            else
            {
                tableX = limitToSolver.Count + 1;
            }

            if (columns == DashboardItems.Columns.Sla)
            {
                tableY = limitToSla.Count + 1;
            }
            else
            {
                tableY = deadlines.GetLength(0) + 1;
            }
        }
        /// <summary>
        /// Builds the whole table; rows, columns and the limit lists must be set before the call.
        /// </summary>
        public void LoadPage()
        {
            string tmpFilter = LoadFilters();

            string tmpRows = "";
            // Grouping columns for the select, group by and order by. With SLA columns, each
            // result row is one row-item and SLA pair.
            tmpRows = rows == DashboardItems.Rows.Service ? "sHdSection,iHdSectionId" : "sPerson,iPersonId";
            tmpRows += columns == DashboardItems.Columns.Sla ? ",sSla,iSlaId" : "";

            // An empty filter becomes a single space.
            if (tmpFilter == "" || tmpFilter == null)
            {
                tmpFilter = " ";
            }

            // Counts open tickets, meaning not removed and not resolved, per group. The deadline
            // used is ShiftedDeadline when vHdTicket.SlaPause is 1, else dHdTicketDeadline.
            // Overdue counts deadlines before now. Hour counts those 1 to 60 minutes away. Today
            // counts those over 60 minutes away but under one day boundary. This_week and
            // next_week go by week boundaries crossed. Other counts two or more weeks away, or no
            // deadline. The doubled braces leave a literal {0} for string.Format to fill with each
            // row's filter.
            string myQuery = $@"
            select count(*) as opened
	            ,{tmpRows}
                ,SUM(CASE WHEN CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END < getutcdate() THEN 1 ELSE 0 END) AS overdue,
                SUM(CASE WHEN datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) <= 60 and datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) > 0 THEN 1 ELSE 0 END) AS [hour],
                SUM(CASE WHEN datediff(day , getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 1 and datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) > 60 THEN 1 ELSE 0 END) AS [today],
                SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 1 and datediff(day, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 1 THEN 1 ELSE 0 END) AS [this_week],
                SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 2 and datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 1 THEN 1 ELSE 0 END) AS [next_week],
                SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 2 or CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END is null THEN 1 ELSE 0 END) AS [other]
            from tHdTicket T
            left join tHdSection S on T.liHdTicketHdSectionId = S.iHdSectionId
            left join tSla A on T.liHdTicketSlaId = A.iSlaId
            left join tPerson P on T.liHdTicketSolverPersonId = P.iPersonId
            left join vHdTicket on vHdTicket.liHdTicketId = T.iHdTicketId
            where T.dHdTicketRemoved is null
	            and T.dHdTicketResolved is null
                {tmpFilter} {{0}} 
            group by {tmpRows}
            order by {tmpRows}";

            // With SLA columns and no SLA limit, every SLA becomes a column, ordered by name.
            // tmpFilter was built before this, so the row lookup below gets no SLA condition.
            if (columns == DashboardItems.Columns.Sla && limitToSla.Count == 0)
            {
                using (var x = ConnectionScope.Get())
                {
                    foreach (var i in x.Connection.Query(@"
                    select iSlaId, sSla 
                    from tSla
                    --where dSlaRemoved is null 
                    order by sSla", new { }, x.Transaction))
                    {
                        if (i.iSlaId != null)
                        {
                            // SLAs with a null id are not added.
                            limitToSla.Add(new Sla(i.iSlaId, i.sSla));
                        }
                    }
                }
            }
            // With no row limit, the rows become the distinct sections or solvers among open
            // tickets that pass the other filters, in name order.
            if ((rows == DashboardItems.Rows.Service && limitToSection.Count == 0) || (rows == DashboardItems.Rows.Solver && limitToSolver.Count == 0))
            {
                using (var x = ConnectionScope.Get())
                {
                    string group = rows == DashboardItems.Rows.Service ? "sHdSection,iHdSectionId" : "sPerson,iPersonId";
                    var tmp = x.Connection.Query(@"
                    select " + group + @"
                    from tHdTicket T
                    left join tHdSection S on T.liHdTicketHdSectionId = S.iHdSectionId
                    left join tSla A on T.liHdTicketSlaId = A.iSlaId
                    left join tPerson P on T.liHdTicketSolverPersonId = P.iPersonId
                    where T.dHdTicketRemoved is null
	                    and T.dHdTicketResolved is null
                         " + tmpFilter + @"
                    group by " + group + @"
                    order by " + group, new { }, x.Transaction);

                    if (rows == DashboardItems.Rows.Service)
                    {
                        foreach (var item in tmp)
                        {
                            // A ticket without a section turns into a Section with id 0 through ??
                            // 0. Below, such a section is counted with "iHdSectionId is null".
                            limitToSection.Add(new Section(item.iHdSectionId ?? 0, item.sHdSection));
                        }
                    }
                    else
                    {
                        foreach (var item in tmp)
                        {
                            limitToSolver.Add(new Solver(item.iPersonId, item.sPerson));
                        }
                    }
                }
            }


            // The size comes from the lists as filled above.
            SetTableSize(tmpFilter);
            table = new DashboardTableColumn[tableX, tableY];
            table[0, 0] = new DashboardTableColumn();
            // The top-left cell names the row dimension.
            table[0, 0].Text = (int)rows == (int)DashboardItems.Rows.Service ? Resources.Localization.Service : Resources.Localization.Solver;
            table[0, 0].Style = "top_row";
            // Deadline headings: column i+1 gets the label for (Deadlines)i and a style such as
            // "overdue top_row".
            if ((int)columns == (int)DashboardItems.Columns.Deadlines)
            {
                for (int i = 0; i < deadlines.GetLength(0); i++)
                {
                    table[0, i + 1] = new DashboardTableColumn();
                    table[0, i + 1].Text = DeadlineToString((Deadlines)i);
                    table[0, i + 1].Style = deadlines[i] + " top_row";
                }
            }
            else if (columns == DashboardItems.Columns.Sla)
            {
                // SLA headings follow limitToSla order, and the data loops below walk the same
                // list, so cell k matches SLA k.
                int i = 1;
                foreach (var item in limitToSla)
                {
                    table[0, i] = new DashboardTableColumn();
                    table[0, i].Text = item.Name;
                    table[0, i].Style = "top_row sla"+item.Id.ToString();
                    i++;
                }
            }

            // One connection serves every row query. color alternates even_row and odd_row,
            // starting with even_row. unassigned makes only the first solver with an empty name
            // and id 0 count as the not-assigned row.
            using (var x = ConnectionScope.Get())
            {
                string group = (rows == DashboardItems.Rows.Solver) ? "sPerson" : "sHdSection";
                bool color = true;
                bool unassigned = false;
                if (rows == DashboardItems.Rows.Solver)
                {
                    int row = 1;
                    foreach (var item in limitToSolver)
                    {
                        // Each solver row adds a name match, passed as a Dapper parameter, on top
                        // of the tmpFilter already inside myQuery.
                        string tmpSubFilter = " AND " + group + "=@solverName";
                        var solverParam = new { solverName = item.Name };
                        table[row, 0] = new DashboardTableColumn();
                        table[row, 0].Style = " name";
                        table[row, 0].rowStyle = color ? "even_row" : "odd_row";

                        // The not-assigned row matches tickets with no solver name and is probed
                        // first. If no group comes back, the row is skipped without advancing row,
                        // so the next solver overwrites this name cell.
                        if (!unassigned && item.Name == "" && item.Id == 0)
                        {
                            table[row, 0].Text = Resources.Localization.NotAssigned;
                            tmpSubFilter = " AND " + group + " IS NULL";
                            var skipUnassigned = string.Format(myQuery, tmpSubFilter);
                            DashboardRow tmp = x.Connection.Query<DashboardRow>(skipUnassigned, new { }, x.Transaction).FirstOrDefault();
                            if (tmp == null)
                            {
                                continue;
                            }
                            else
                            {
                                unassigned = true;
                            }
                        }
                        else
                        {
                            table[row, 0].Text = item.Name;
                        }

                        // SLA mode runs one query per SLA with the SLA id added to the filter.
                        // When no group comes back there are no tickets, shown as "0" with
                        // zero_cell. Style starts null, and += on null gives just the appended
                        // text.
                        if (columns == DashboardItems.Columns.Sla)
                        {
                            int cell = 1;
                            
                            foreach (var slaItem in limitToSla)
                            {
                                table[row, cell] = new DashboardTableColumn();
                                var slaFilter = string.Format(myQuery, (tmpSubFilter + " AND iSlaId='" + slaItem.Id.ToString() + "'"));
                                DashboardRow cellData = x.Connection.Query<DashboardRow>(slaFilter, solverParam, x.Transaction).FirstOrDefault();
                                if (cellData == null)
                                {
                                    table[row, cell].Text = "0";
                                    table[row, cell].Style += " zero_cell";
                                }
                                else
                                {
                                    table[row, cell].Text = cellData.opened;
                                    table[row, cell].Style += " sla" + slaItem.Id.ToString();
                                }
                                cell++;
                            }
                        }
                        else
                        {
                            // Deadline mode runs one query for the row. FirstOrDefault takes the
                            // first group in order, and each bucket cell reads its count by key,
                            // falling back to "0" when no group came back.
                            var deadlineFilter = string.Format(myQuery,tmpSubFilter);
                            DashboardRow cellData = x.Connection.Query<DashboardRow>(deadlineFilter, solverParam, x.Transaction).FirstOrDefault();
                            for (int i = 0; i < deadlines.GetLength(0); i++)
                            {
                                table[row, i + 1] = new DashboardTableColumn();                                
                                table[row, i + 1].Text = cellData != null ? cellData.GetNumberOfDeadlines(deadlines[i]) : "0";
                                table[row, i + 1].Style += " " + deadlines[i];
                                if (table[row, i + 1].Text == "0")
                                {
                                    table[row, i + 1].Style += " zero_cell";
                                }
                            }
                        }
                        // The row index advances and the stripe flips only for rows that were
                        // written.
                        row++;
                        color = !color;
                    }
                }
                else
                {
                    int row = 1;                    
                    foreach (var item in limitToSection)
                    {
                        table[row, 0] = new DashboardTableColumn();
                        table[row, 0].Style = " name";
                        table[row, 0].Text = item.Name;
                        table[row, 0].rowStyle = color ? "even_row" : "odd_row";

                        // Section rows use their own id filter instead of the section list in
                        // tmpFilter. Each row therefore counts only its own section, or its
                        // subtree when IncludeSubsections is set.
                        string tmpSubFilter = "and iHdSectionId in (";
                        if (item.IncludeSubsections)
                        {
                            foreach (var i in x.Connection.Query(@"
                            with SectionTree(ParentId, SectionId)--, SectionName)
                            as
                            (
	                            select iHdSectionId, iHdSectionId--, sHdSection
	                            from tHdSection
	                            where iHdSectionId = @sectionId
	
	                            union all
	
	                            select SectionId, iHdSectionId--, sHdSection
	                            from tHdSection S
	                            join SectionTree ST on S.liHdSectionParentHdSectionId = ST.SectionId
	                            where S.liHdSectionParentHdSectionId = ST.SectionId
                            )
                            select * from SectionTree", new { sectionId = item.Id }, x.Transaction))
                            {
                                tmpSubFilter += i.SectionId.ToString() + ",";
                            }
                            tmpSubFilter = tmpSubFilter.Remove(tmpSubFilter.Length - 1);
                            tmpSubFilter += ")\n";
                        }
                        else if (item.Id == 0 && string.IsNullOrEmpty(item.Name))
                        {
                            tmpSubFilter = "and iHdSectionId is null\n";
                        }
                        else
                        {
                            tmpSubFilter += item.Id.ToString() + ")\n";
                        }

                        // mySla is a format string built in two steps. {0} adds the SLA columns,
                        // {1} adds the SLA group by and order by, and {2} adds the filters
                        // followed by a literal " {0} ". Inserted argument text is not parsed
                        // again, so that {0} survives as the placeholder for the per-SLA
                        // condition. Without SLA columns there is no group by, so the query
                        // returns a single aggregate row.
                        var mySla = string.Format(@"
                        select count(*) as opened
                            {0}
	                        ,SUM(CASE WHEN CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END < getutcdate() THEN 1 ELSE 0 END) AS overdue,
                            SUM(CASE WHEN datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) <= 60 and datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) > 0 THEN 1 ELSE 0 END) AS [hour],
                            SUM(CASE WHEN datediff(day , getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 1 and datediff(minute, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) > 60 THEN 1 ELSE 0 END) AS [today],
                            SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 1 and datediff(day, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 1 THEN 1 ELSE 0 END) AS [this_week],
                            SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) < 2 and datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 1 THEN 1 ELSE 0 END) AS [next_week],
                            SUM(CASE WHEN datediff(week, getutcdate(), CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END) >= 2 or CASE WHEN vHdTicket.SlaPause = 1 THEN T.ShiftedDeadline ELSE T.dHdTicketDeadline END is null THEN 1 ELSE 0 END) AS [other]
                        from tHdTicket T
                        left join tHdSection S on T.liHdTicketHdSectionId = S.iHdSectionId
                        left join tSla A on T.liHdTicketSlaId = A.iSlaId
                        left join tPerson P on T.liHdTicketSolverPersonId = P.iPersonId
                        left join vHdTicket on vHdTicket.liHdTicketId = T.iHdTicketId
                        where T.dHdTicketRemoved is null
	                        and T.dHdTicketResolved is null
                            {2}{1}", (columns == DashboardItems.Columns.Sla ? ",sSla,iSlaId":""),(columns == DashboardItems.Columns.Sla ? @"
                        group by sSla,iSlaId
                        order by sSla,iSlaId" : ""), (tmpSubFilter+ LoadSlaFilters() + LoadSolverFilters() + " {0} "));

                        if (columns == DashboardItems.Columns.Sla)
                        {
                            int cell = 1;
                            foreach (var slaItem in limitToSla)
                            {
                                table[row, cell] = new DashboardTableColumn();

                                // Adds the SLA id condition where the placeholder was left, ahead
                                // of the group by.
                                var slaFilter = string.Format(mySla, (" AND iSlaId='" + slaItem.Id.ToString() + "'"));

                                DashboardRow cellData = x.Connection.Query<DashboardRow>(slaFilter, new { }, x.Transaction).FirstOrDefault();
                                if (cellData == null)
                                {
                                    table[row, cell].Text = "0";
                                    table[row, cell].Style += " zero_cell";
                                }
                                else
                                {                                    
                                    table[row, cell].Text = cellData.opened;
                                    table[row, cell].Style += " sla" + slaItem.Id.ToString();
                                }
                                cell++;
                            }
                        }
                        else
                        {
                            // A space fills the placeholder when no SLA condition is needed.
                            var deadlineFilter = string.Format(mySla, " ");

                            DashboardRow cellData = x.Connection.Query<DashboardRow>(deadlineFilter, new { }, x.Transaction).FirstOrDefault();

                            for (int i = 0; i < deadlines.GetLength(0); i++)
                            {
                                table[row, i + 1] = new DashboardTableColumn();
                                table[row, i + 1].Text = cellData != null ? cellData.GetNumberOfDeadlines(deadlines[i]) : "0";
                                // Here zero_cell is appended before the bucket class, the reverse
                                // of the solver branch; Style holds both classes either way.
                                if (table[row, i + 1].Text == "0") { table[row, i + 1].Style += " zero_cell"; }
                                table[row, i + 1].Style += " " + deadlines[i];
                            }
                            
                        }
                        // Every section gets a row, so after the last one row has reached tableX.
                        row++;
                        color = !color;
                    }
                }
            }
        }
    }
}
