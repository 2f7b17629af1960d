/*
 * Loads custom-column metadata together with the current values of one entity, keeps them as a
 * list of ColumnValue objects, and writes them back. The constructors set Table, Id, New,
 * AllColumns, SectionId or PersonId, and those flags decide which query GetValues runs when Values
 * is first read. After loading, the list can be filled from an HTTP request by FetchValues,
 * compared with a stored copy by SaveTicketChanges to log per-column changes, narrowed by
 * Intersect, or saved through the API model that ToApiModel builds. Ticket-template defaults are
 * kept as text in TicketTemplateColumnValue: getValueForSave writes them and
 * GetValuesOfTicketTemplate parses them back by column type.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Pairs each custom column's tColumn metadata with one value of the entity named by Table and
    /// Id. For ticket rows the table is tHdTicketCust.
    /// </summary>
    public class CustomColumns
    {
        public string Table { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Loaded lazily: the first read runs GetValues, and later reads return the cached list.
        /// Setting null makes the next read query the database again. Setting a list replaces the
        /// loaded values without any database access.
        /// </summary>
        public IEnumerable<ColumnValue> Values
        {
            get
            {
                if (_values == null)
                    _values = GetValues();

                return _values;
            }
            set { _values = value; }
        }
        public string InvalidFormat { get; set; }
        public int PersonId { get; set; }

        /// <summary>
        /// Ticket-column form: when allColumns is true, GetValues lists every non-removed
        /// tHdTicketCust column in the current person's locale, without reading any ticket row.
        /// </summary>
        public CustomColumns(bool allColumns)
            : this("tHdTicketCust")
        {
            AllColumns = allColumns;
        }

        public CustomColumns(string tableName) : this()
        {
            Table = tableName;
        }

        /// <summary>
        /// Existing-ticket form. GetValues calls Internal.spRequestCustomColumns and passes both
        /// ids, so the stored procedure receives the person as well as the ticket.
        /// </summary>
        public CustomColumns(int ticketId, int personId) : this(ticketId, "tHdTicketCust")
        {
            PersonId = personId;
        }

        /// <summary>
        /// New-ticket form for a section. Id stays 0, so GetValues returns only the required column
        /// metadata and no ticket values.
        /// </summary>
        public CustomColumns(bool forNewTicket, int sectionId)
            : this("tHdTicketCust")
        {
            New = forNewTicket;
            SectionId = sectionId;
        }

        /// <summary>
        /// New-ticket form with a ticket id above 0. GetValues then joins the tHdTicketCust row of
        /// that ticket, so the required columns come back with its stored values.
        /// </summary>
        public CustomColumns(bool forNewTicket, int ticketId, int sectionId)
            : this("tHdTicketCust")
        {
            New = forNewTicket;
            Id = ticketId;
            SectionId = sectionId;
        }

        /// <summary>
        /// Existing-row form for a table other than tHdTicketCust. GetValues reads the row whose
        /// key column, taken from CustomTables.KeyMapping, equals id.
        /// </summary>
        public CustomColumns(int id, string tableName)
            : this()
        {
            Table = tableName;
            Id = id;
        }

        /// <summary>
        /// Metadata-only form for a table other than tHdTicketCust when forNew is true. No entity
        /// row is read.
        /// </summary>
        public CustomColumns(bool forNew, string tableName) : this()
        {
            New = forNew;
            Table = tableName;
        }

        /// <summary>
        /// Every other constructor chains here, so AllColumns starts false and InvalidFormat starts
        /// as an empty string until a constructor or ValidateValues sets them.
        /// </summary>
        public CustomColumns()
        {
            AllColumns = false;
            InvalidFormat = "";
        }

        public bool AllColumns { get; set; }
        public bool New { get; set; }
        public int SectionId { get; set; }
        /// <summary>
        /// Read only by FetchValues: when true, an empty value in a Required column becomes a model
        /// error.
        /// </summary>
        public bool ResolveState { get; set; }

        /// <summary>
        /// Used as the message of the FormatException that FetchValues throws, so callers can tell
        /// validation failures apart from other format errors.
        /// </summary>
        public static string ModelErrorException = "ModelErrorException";

        protected bool _AllColumns;

        private IEnumerable<ColumnValue> _values;

        /// <summary>
        /// Chooses a query from Table, AllColumns, New and Id and runs it inside a ConnectionScope.
        /// It turns each returned row into a ColumnValue, stores the list in Values and returns it.
        /// Every query filters on the current person's LocaleId and excludes removed columns. Every
        /// query also orders by nOrder, so the list follows the configured column order.
        /// </summary>
        public IEnumerable<ColumnValue> GetValues()
        {
            var columns = new List<ColumnValue>();
            // tHdTicketCust has three cases: all columns, the new-ticket form, or an existing
            // ticket through a stored procedure. Every other table is handled in the else branch.
            if (Table == "tHdTicketCust")
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    IEnumerable<dynamic> result;
                    // The AllColumns query reads only vColumnLoc, so its rows carry metadata and
                    // no ticket data.
                    if (AllColumns)
                    {
                        result = scope.Connection.Query(@"
                            SELECT
                                C.bUseColumnValue,
	                            C.iColumnId,
	                            C.mDescription,
	                            C.Multiline,
	                            C.nOrder,
	                            C.Removed,
	                            C.sColumn,
	                            C.sTable,
	                            C.sTitle,
	                            C.Type as sType,
	                            C.MaxLength as nLength,
	                            C.Localize,
	                            C.ColumnLocaleId,
	                            C.LocalizedTitle,
	                            C.LocalizedDescription,
                                C.RoleId
                            FROM vColumnLoc C 
                            WHERE C.sTable = N'tHdTicketCust' AND C.Removed IS NULL
                                AND ColumnLocaleId = @columnLocaleId
                            ORDER BY C.nOrder", new { columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction);
                    }
                    else
                    {
                        // Keeps only the columns that are required in the section ticket type's
                        // state with TicketStateBehaviorId 1 and that belong to that ticket type.
                        // The SQL text changes with Id: when Id is above 0, TC.* and an inner join
                        // on the ticket add its stored values to each row; when Id is 0, both are
                        // left out.
                        if (New)
                        { //nový ticket
                            result = scope.Connection.Query(@"
                            SELECT
                                C.bUseColumnValue,
	                            C.iColumnId,
	                            C.mDescription,
	                            C.Multiline,
	                            C.nOrder,
	                            C.Removed,
	                            C.sColumn,
	                            C.sTable,
	                            C.sTitle,
	                            C.Type as sType,
	                            C.MaxLength as nLength,
	                            C.Localize,
	                            C.ColumnLocaleId,
	                            C.LocalizedTitle,
	                            C.LocalizedDescription,
                                C.RoleId
                                " + (Id > 0 ? ",TC.*" : "") + @"
                            FROM vColumnLoc C
                            CROSS JOIN tHdSection
                            LEFT JOIN TicketState TSNew ON TSNew.TicketTypeId=tHdSection.TicketTypeId AND TSNew.TicketStateBehaviorId=1
						    LEFT JOIN TicketStateRequiredColumn Req ON Req.ColumnId=C.iColumnId AND TSNew.id = Req.TicketStateId
                            " + (Id > 0 ? "INNER JOIN tHdTicketCust TC ON TC.liHdTicketId = @ticketId" : "") + @"
                            WHERE iHdSectionId=@iHdSectionId
                                AND C.ColumnLocaleId = @columnLocaleId
	                            AND C.sTable = N'tHdTicketCust'
                                AND C.Removed IS NULL
	                            AND Req.id IS NOT NULL
                                AND TSNew.Removed is null
                                AND C.iColumnId IN (SELECT ColumnId FROM TicketTypeColumn WHERE TicketTypeId=tHdSection.TicketTypeId)
                            ORDER BY C.nOrder", new { iHdSectionId = SectionId, columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId(), ticketId = Id }, transaction: scope.Transaction);
                        }
                        else
                        {
                            // For an existing ticket, the stored procedure picks the columns and
                            // their values, and it receives the ticket id, the locale and
                            // PersonId.
                            result = scope.Connection.Query(
                                "Internal.spRequestCustomColumns",
                                new { ID = Id, columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId(), personId = PersonId },
                                transaction: scope.Transaction,
                                commandType: System.Data.CommandType.StoredProcedure);
                        }
                    }

                    // Each query puts the value columns next to the metadata in one row, so a
                    // column's value is read from that same row under the column's own name,
                    // sColumn. When bUseColumnValue is set, the ColumnValueWithCustom subclass is
                    // created instead of the plain ColumnValue.
                    foreach (var curr in result)
                    {
                        tColumn col = new tColumn(curr, "tHdTicketCust");
                        ColumnValue v = null;

                        if (!col.bUseColumnValue)
                        {
                            v = new ColumnValue { Column = col, Value = ((IDictionary<string, object>)curr)[col.sColumn] };
                        }
                        else
                        {
                            v = new ColumnValueWithCustom { Column = col, Value = ((IDictionary<string, object>)curr)[col.sColumn]  };
                        }

                        columns.Add(v);
                    }
                }
            }
            else
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    IEnumerable<dynamic> result;

                    // New entity on another table: only column metadata for that table is read,
                    // with Table passed as a parameter.
                    if (New)
                        result = scope.Connection.Query(@"
                    select  
                        COLUMNNAMES.bUseColumnValue,
	                    COLUMNNAMES.iColumnId,
	                    COLUMNNAMES.mDescription,
	                    COLUMNNAMES.Multiline,
	                    COLUMNNAMES.nOrder,
	                    COLUMNNAMES.Removed,
	                    COLUMNNAMES.sColumn,
	                    COLUMNNAMES.sTable,
	                    COLUMNNAMES.sTitle,
	                    COLUMNNAMES.Type as sType,
	                    COLUMNNAMES.MaxLength as nLength,
	                    COLUMNNAMES.Localize,
	                    COLUMNNAMES.ColumnLocaleId,
	                    COLUMNNAMES.LocalizedTitle,
	                    COLUMNNAMES.LocalizedDescription,
                        COLUMNNAMES.RoleId
                    from  vColumnLoc as COLUMNNAMES 
                    where sTable=@table 
                        and COLUMNNAMES.ColumnLocaleId = @columnLocaleId 
                        and Removed is NULL 
                        and not iColumnId is NULL
                        order by nOrder", new
                        {
                            columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId(),
                            table = Table
                        }, scope.Transaction);
                    else
                        result = scope.Connection.Query(string.Format(@"select 

                        COLUMNNAMES.bUseColumnValue,
	                    COLUMNNAMES.iColumnId,
	                    COLUMNNAMES.mDescription,
	                    COLUMNNAMES.Multiline,
	                    COLUMNNAMES.nOrder,
	                    COLUMNNAMES.Removed,
	                    COLUMNNAMES.sColumn,
	                    COLUMNNAMES.sTable,
	                    COLUMNNAMES.sTitle,
	                    COLUMNNAMES.Type as sType,
	                    COLUMNNAMES.MaxLength as nLength,
	                    COLUMNNAMES.Localize,
	                    COLUMNNAMES.ColumnLocaleId,
	                    COLUMNNAMES.LocalizedTitle,
	                    COLUMNNAMES.LocalizedDescription,
                        COLUMNNAMES.RoleId,
                        {0}.*
                from
                    {0}
                        left join vColumnLoc as COLUMNNAMES on sTable = '{0}' AND COLUMNNAMES.ColumnLocaleId = @columnLocaleId
                    where {1}= @id and Removed is NULL and not iColumnId is NULL
                      order by nOrder", Table, CustomTables.KeyMapping[Table]), new
                        {
                            id = Id,
                            columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                        }, scope.Transaction);
                    // Same row-to-ColumnValue mapping as the ticket branch, except that the
                    // tColumn is built with the real table name.
                    foreach (var curr in result)
                    {
                        tColumn col = new tColumn(curr, Table);
                        ColumnValue v = null;

                        if (!col.bUseColumnValue)
                        {
                            v = new ColumnValue { Column = col, Value = ((IDictionary<string, object>)curr)[col.sColumn] };
                        }
                        else
                        {
                            v = new ColumnValueWithCustom { Column = col, Value = ((IDictionary<string, object>)curr)[col.sColumn] };
                        }

                        columns.Add(v);
                    }
                }
            }
            // Caches the result, so reading Values afterwards does not run the query again.
            Values = columns;

            return columns;
        }

        /// <summary>
        /// Returns the columns that this instance shares with second, as decided by
        /// ColumnValueEqualityComparer. It keeps a value only where both sides agree when compared
        /// as strings. For example, "A" and "A" stay "A", while "A" against "B", or "A" against
        /// null, become null. The partner value in second is found by LocalizedTitle. LINQ
        /// Intersect yields the objects of this instance's Values, so clearing a value also changes
        /// those objects here.
        /// </summary>
        public CustomColumns Intersect(CustomColumns second)
        {
            CustomColumns intersection = new CustomColumns(Table);
            intersection.Values = Values.Intersect(second.Values, new ColumnValueEqualityComparer());

            for (int i = 0; i < intersection.Values.Count(); ++i)
            {
                string resColTitle = intersection.Values.ElementAt(i).Column.LocalizedTitle;

                ColumnValue resWithTitle = second.Values.Where(m => m.Column.LocalizedTitle == resColTitle).FirstOrDefault();

                // A value is cleared when both sides are non-null but their ToString results
                // differ.
                if (intersection.Values.ElementAt(i).Value != null && resWithTitle.Value != null && intersection.Values.ElementAt(i).Value.ToString() != resWithTitle.Value.ToString())
                {
                    intersection.Values.ElementAt(i).Value = null;
                }
                else if ((intersection.Values.ElementAt(i).Value != null && resWithTitle.Value == null) || (intersection.Values.ElementAt(i).Value == null && resWithTitle.Value != null))
                {
                    intersection.Values.ElementAt(i).Value = null;
                }
            }

            // Only PersonId is copied. Id stays 0 and Table comes from the constructor, so the
            // intersection does not refer to either source entity.
            intersection.PersonId = PersonId;

            return intersection;
        }

        /// <summary>
        /// Saves the loaded Values without audit logging. Reading Values here triggers GetValues if
        /// nothing has been loaded yet.
        /// </summary>
        public void UpdateValues(IEnumerable<string> usedColumns = null)
        {
            UpdateValues(Values, usedColumns, auditLogChanges: false);
        }

        public void UpdateValues(IEnumerable<ColumnValue> customColumns, IEnumerable<string> usedColumns = null, bool auditLogChanges = false)
        {
            // A non-null but empty usedColumns means nothing is written, while null means every
            // column is written. Entries must have the form "table.column", because ToApiModel
            // filters on that form.
            if (usedColumns != null && !usedColumns.Any())
                return;

            Mimerex.API.Common.CustomColumn.UpdateValues(ToApiModel(customColumns, usedColumns), auditLogChanges);
        }

        /// <summary>
        /// Fills every column's Value from the request through that column's own FetchValue, using
        /// the given prefix. It collects all errors before raising one FormatException with
        /// ModelErrorException as its message. An empty prefix throws ArgumentException at once.
        /// </summary>
        public void FetchValues(HttpContextBase context, string variableCustomColumnsName, ModelStateDictionary ModelState)
        {
            try
            {
                if (variableCustomColumnsName == "")
                    throw new ArgumentException();

                bool EmptyMandatoryField = false;

                foreach (ColumnValue rec in Values)
                {
                    rec.Value = rec.FetchValue(context, variableCustomColumnsName, ModelState);
                    // Each error is added under both "prefix.column" and "prefix.column.Value", so
                    // it appears whichever of the two keys the view binds to.
                    if (ResolveState && rec.Required && rec.Value == null)
                    {
                        ModelState.AddModelError(variableCustomColumnsName + "." + rec.Column.sColumn, string.Format(Resources.Localization.FieldIsMandatory, rec.Column.sTitle));
                        ModelState.AddModelError(variableCustomColumnsName + "." + rec.Column.sColumn + ".Value", string.Format(Resources.Localization.FieldIsMandatory, rec.Column.sTitle));
                        EmptyMandatoryField = true;
                    }
                    // FetchValue signals a parse failure by returning the Exception object itself.
                    // Its message is moved into OriginalValue, the value is cleared, and the
                    // failure counts like an empty mandatory field.
                    if (rec.Value is Exception)
                    {
                        rec.OriginalValue = ((Exception)rec.Value).Message;
                        rec.Value = null;
                        EmptyMandatoryField = true;
                    }
                }
                if (EmptyMandatoryField)
                {
                    throw new FormatException(ModelErrorException);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void ValidateValues(HttpContextBase context, string variablePrefix)
        {
            // Only copies the raw "prefix.InvalidFormat" request parameter; it is null when the
            // request does not contain it.
            InvalidFormat = context.Request.Params[variablePrefix + ".InvalidFormat"];
        }

        /// <summary>
        /// Compares against the values currently stored for this ticket, loaded for the current
        /// person.
        /// </summary>
        public IEnumerable<string> SaveTicketChanges()
        {
            var original = tHdTicket.CustomColumns(this.Id, PersonPrincipal.CurrentPersonId);

            return SaveTicketChanges(original);
        }

        /// <summary>
        /// Logs one ticket-change entry for each column whose value in this instance differs from
        /// its value in oldCols. It returns those column names as "tHdTicketCust.column", the same
        /// form that ToApiModel and UpdateValues accept as usedColumns. The match into Values uses
        /// Single on table and column, so each column of oldCols must appear exactly once in this
        /// instance. The scope's transaction is begun before the loop and committed after it.
        /// </summary>
        public IEnumerable<string> SaveTicketChanges(CustomColumns oldCols)
        {
            var output = new List<string>();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                foreach (var col in oldCols.Values)
                {
                    var ccValue = Values.Single(x => x.Column.sTable == col.Column.sTable && x.Column.sColumn == col.Column.sColumn).Value;
                    // When both sides are null, the column is skipped and nothing is logged.
                    if (col.Value != null || ccValue != null)
                    {
                        bool update = false;
                        // A null on one side alone counts as a change, except for Bit columns,
                        // where null is handled as false further down.
                        if ((col.Value == null && ccValue != null) || (col.Value != null && ccValue == null))
                        {
                            if (col.Column.DbType != System.Data.SqlDbType.Bit)
                            {
                                update = true;
                            }
                        }
                        if (!update)
                        {
                            switch (col.Column.DbType)
                            {
                                case System.Data.SqlDbType.Bit:
                                    // Null is read as false, so old null against new false is not
                                    // a change, while old null against new true is.
                                    if (((col.Value != null && ((bool)col.Value)) != (ccValue != null && (bool)ccValue)))
                                    {
                                        update = true;
                                    }
                                    break;
                                case System.Data.SqlDbType.DateTime:
                                    // The value in this instance is compared through its ToString
                                    // text, parsed back into the column's type. The same is done
                                    // for Date, Float and Int below.
                                    if (((DateTime)col.Value != DateTime.Parse(ccValue.ToString())))
                                    {
                                        update = true;
                                    }
                                    break;
                                case System.Data.SqlDbType.Date:
                                    if (((DateTime)col.Value != DateTime.Parse(ccValue.ToString())))
                                    {
                                        update = true;
                                    }
                                    break;
                                case System.Data.SqlDbType.Float:
                                    if ((double)col.Value != double.Parse(ccValue.ToString()))
                                    {
                                        update = true;
                                    }
                                    break;
                                case System.Data.SqlDbType.Int:
                                    if ((int)col.Value != int.Parse(ccValue.ToString()))
                                    {
                                        update = true;
                                    }
                                    break;
                                case System.Data.SqlDbType.NVarChar:
                                    // For text columns, null and the empty string count as equal:
                                    // when both sides are empty, continue moves straight to the
                                    // next column, with no change logged.
                                    if (string.IsNullOrEmpty((string)col.Value))
                                    {
                                        if (string.IsNullOrEmpty((string)ccValue))
                                            continue;
                                    }
                                    if (col.Value.ToString() != (string)ccValue)
                                    {
                                        update = true;
                                    }
                                    break;
                                default:
                                    // Any column type other than Bit, DateTime, Date, Float, Int
                                    // and NVarChar throws NotSupportedException.
                                    throw new NotSupportedException();
                            }
                        }

                        if (update)
                        {
                            output.Add("tHdTicketCust." + col.Column.sColumn);
                            // Null booleans are written to the change log as false, on both sides.
                            if (col.Column.ColumnType == tColumn.ColumnTypeValue.Bool)
                            {
                                var b = col.Value != null && ((bool)col.Value);
                                col.Value = b;
                                ccValue = ccValue != null && (bool)ccValue;
                            }

                            // User columns store person ids, but the change log receives names. A
                            // missing id, or an id that tPerson.Get does not resolve, is written
                            // as "-". These assignments change the ColumnValue objects of oldCols.
                            if (col.Column.ColumnType == tColumn.ColumnTypeValue.User)
                            {
                                var newI = col.Value as int?;
                                col.Value = newI != null ? tPerson.Get(newI.Value)?.sPerson ?? "-" : "-";

                                var oldI = ccValue as int?;
                                ccValue = oldI != null ? tPerson.Get(oldI.Value)?.sPerson ?? "-" : "-";
                            }
                            // Passes the oldCols value first and this instance's value second, and
                            // records the current person as the one who made the change.
                            tHdTicket.InsertNewTicketChange(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, Id, col.Column.sColumn, col.Value, ccValue, col.Column.sTable);
                        }
                    }
                }

                scope.CommitTransaction();
            }
            return output;
        }

        /// <summary>
        /// Builds the default values of a ticket template. The columns are those of the ticket type
        /// behind the template's section, plus those on that section's new-ticket form; UNION
        /// removes columns listed in both. Each column is left-joined to the template's stored
        /// default text, so a column without a default gets a null value.
        /// </summary>
        public static IEnumerable<ColumnValue> GetValuesOfTicketTemplate(int ticketTemplateId)
        {
            var columns = new List<ColumnValue>();
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    IEnumerable<dynamic> result;

                    result = scope.Connection.Query(@"                
                SELECT 
                    col.iColumnId,
                    col.sTable,
                    col.sColumn,
                    col.sTitle,
                    col.mDescription,
                    col.nOrder,
                    col.bUseColumnValue,
                    col.Removed,
                    col.Multiline,
                    col.Localize,
                    col.Type as sType, 
                    template.DefaultValue as mColumnValue
                FROM (
	                SELECT c.*
	                FROM tColumn c 
	                JOIN TicketTypeColumn ttc ON c.iColumnId=ttc.ColumnId
	                WHERE ttc.TicketTypeId=(SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId=(SELECT HdSectionId FROM TicketTemplate WHERE id = @ticketTemplateId))

	                UNION 

	                SELECT *
	                FROM tColumn
	                WHERE iColumnId in (select ColumnId from NewTicketFormColumn where SectionId = (SELECT HdSectionId FROM TicketTemplate WHERE id = @ticketTemplateId))
                ) col
                LEFT JOIN (SELECT ColumnId, DefaultValue FROM TicketTemplateColumnValue WHERE TicketTemplateId = @ticketTemplateId) as template ON col.iColumnId = template.ColumnId 
                WHERE col.sTable='tHdTicketCust' AND col.Removed IS NULL 
                ORDER BY nOrder", new { ticketTemplateId }, scope.Transaction);

                    foreach (var curr in result)
                    {
                        tColumn col = new tColumn(curr, "tHdTicketCust");
                        ColumnValue v = null;
                        // The raw stored text is the starting value. For a type whose text is null
                        // or empty, the value stays as read.
                        object val = curr.mColumnValue;

                        string val_str = curr.sType;

                        // Parses the stored text according to sType. For example, the bit text
                        // "-1" becomes true and any other non-empty text becomes false, mirroring
                        // what getValueForSave writes. An unknown sType throws
                        // NotSupportedException.
                        switch (val_str)
                        {
                            case "int":
                            case "user":
                                if (curr.mColumnValue != null && !string.IsNullOrEmpty(curr.mColumnValue.ToString()))
                                {
                                    val = int.Parse(curr.mColumnValue);
                                }
                                break;
                            case "nvarchar":
                                val = curr.mColumnValue;
                                break;
                            case "float":
                                if (curr.mColumnValue != null && !string.IsNullOrEmpty(curr.mColumnValue.ToString()))
                                {
                                    val = double.Parse(curr.mColumnValue);
                                }
                                break;
                            case "bit":
                                if (curr.mColumnValue != null && !string.IsNullOrEmpty(curr.mColumnValue.ToString()))
                                {
                                    if (curr.mColumnValue.ToString() == "-1")
                                        val = true;
                                    else
                                        val = false;
                                }
                                break;
                            case "datetime":
                                // Date and datetime defaults are wrapped in CustomDateTimeModel
                                // after GetDateFromUnknownString has parsed them.
                                if (curr.mColumnValue != null && !string.IsNullOrEmpty(curr.mColumnValue.ToString()))
                                    val = new CustomDateTimeModel(Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.DateTimeExtensions.GetDateFromUnknownString(curr.mColumnValue));
                                break;
                            case "date":
                                if (curr.mColumnValue != null && !string.IsNullOrEmpty(curr.mColumnValue.ToString()))
                                    val = new CustomDateTimeModel(Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.DateTimeExtensions.GetDateFromUnknownString(curr.mColumnValue));
                                break;
                            default:
                                throw new NotSupportedException();
                        }

                        if (!col.bUseColumnValue)
                        {
                            v = new ColumnValue { Column = col, Value = val };
                        }
                        else
                        {
                            v = new ColumnValueWithCustom { Column = col, Value = val };
                        }

                        columns.Add(v);
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// In this method Id is the ticket template's id. It inserts one TicketTemplateColumnValue
        /// row per enabled, non-null value and never updates or deletes existing rows.
        /// InsertUpdateDeleteValuesForTicketTemplate handles those cases.
        /// </summary>
        public void InsertValuesForTicketTemplate(IEnumerable<string> usedColumns)
        {
            // Returns without any work when there is no saved template (Id below 1), when there
            // are no columns, or when usedColumns is given but empty.
            if (Id < 1 || Values.Count() == 0 || (usedColumns != null && usedColumns.Count() == 0)) { return; }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var values = new List<ColumnValue>(Values);
                foreach (var c in values)
                {
                    // Here usedColumns holds bare column names, not the "table.column" form that
                    // ToApiModel expects.
                    if (c.ValueEnabled && c.Value != null && (usedColumns == null || usedColumns.Contains(c.Column.sColumn))) //if column column values are enabled 
                    {
                        var x = new TicketTemplateColumnValue();
                        x.ColumnId = c.Column.iColumnId;
                        x.DefaultValue = getValueForSave(c.Value);
                        x.TicketTemplateId = Id;
                        scope.Connection.Insert(x, scope.Transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the template's stored defaults match Values, one column at a time: an enabled,
        /// non-null value in usedColumns is inserted or updated, and any other column that has a
        /// stored row loses it. usedColumns must not be null here. If it is empty, every stored
        /// default of the template is deleted.
        /// </summary>
        public void InsertUpdateDeleteValuesForTicketTemplate(IEnumerable<string> usedColumns)
        {
            if (Id < 1 || Values.Count() == 0) { return; }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var values = new List<ColumnValue>(Values);
                foreach (var c in values)
                {
                    // Looks up the existing default row for this template and column, if there is
                    // one, to decide between insert, update and delete.
                    var x = scope.Connection.Query<TicketTemplateColumnValue>("select * from TicketTemplateColumnValue where TicketTemplateId = @id and ColumnId = @columnId", new { id = Id, columnId = c.Column.iColumnId }, scope.Transaction).FirstOrDefault();
                    if (c.ValueEnabled && c.Value != null && (usedColumns.Contains(c.Column.sColumn))) //if column column values are enabled 
                    {
                        if (x == null)
                        {
                            x = new TicketTemplateColumnValue();
                            x.ColumnId = c.Column.iColumnId;
                            x.DefaultValue = getValueForSave(c.Value);
                            x.TicketTemplateId = Id;
                            scope.Connection.Insert(x, scope.Transaction);
                            continue;
                        }
                        else
                        {
                            x.DefaultValue = getValueForSave(c.Value);
                            scope.Connection.Update(x, scope.Transaction);
                        }
                    }
                    else if (x != null)
                    {
                        scope.Connection.Delete(x, scope.Transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a value into the text form stored in TicketTemplateColumnValue. Booleans become
        /// "-1" or "0", which GetValuesOfTicketTemplate parses back. DateTime uses the invariant
        /// "s" pattern, yyyy-MM-ddTHH:mm:ss. Every other type uses its ToString.
        /// </summary>
        private string getValueForSave(object value)
        {
            if (value is bool)
                return ((bool)value) ? "-1" : "0";
            if (value is DateTime)
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Builds the API model for this entity: the table name, Id as EntityId, and one
        /// ColumnValue per column, holding its column name and value. If no columns are passed,
        /// Values is used, or an empty list if Values is null.
        /// </summary>
        public CustomColumnsModel ToApiModel(IEnumerable<ColumnValue> columns = null, IEnumerable<string> usedColumns = null)
        {
            var ccm = new CustomColumnsModel();

            if (columns == null)
            {
                columns = Values ?? new List<ColumnValue>();
            }

            if (usedColumns != null)
            {
                // Filtering matches "table.column" strings. The Where and Select are deferred, so
                // the filter and the copying of values run only when ColumnValues is enumerated.
                columns = columns.Where(column => usedColumns.Contains(column.Column.sTable + "." + column.Column.sColumn));
            }

            ccm.CustomTableName = Table;
            ccm.ColumnValues = columns
                .Select(v => new Mimerex.API.Common.Model.ColumnValue()
                {
                    ColumnName = v.Column.sColumn,
                    Value = v.Value,
                });
            ccm.EntityId = Id;

            return ccm;
        }
    }
}
