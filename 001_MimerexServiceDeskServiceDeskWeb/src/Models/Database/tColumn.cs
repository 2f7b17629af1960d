/*
 * Maps rows of the column metadata table and its localized view onto tColumn, and offers static
 * Dapper queries for columns, their value lists and their localized titles, each run on the
 * connection and transaction of the current ConnectionScope. An instance learns its SQL type and
 * length in one of three ways: from the dynamic constructor, from SetDbInfo when CustomColumns is
 * asked to do so, or lazily through LoadColumnSchemaInfo when DbType or DbLength is first read.
 * The lazy path uses one cached lookup, keyed by table and column name, that all instances share.
 * ColumnType and ColumnTypeWithLength build on DbType, so reading them can trigger that lookup.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Dapper.Contrib uses this table name for its Get, Insert, Update and Delete helpers, while
    /// the static queries below name their tables and views directly.
    /// </summary>
    [Table("dbo.tColumn")]
    public class tColumn
    {
        public const string ColumnSchemaCacheId = "ColumnSchemaInfoCache";

        public static readonly int ImpactUrgencyDefault = 2;
        public static readonly int PriorityDefault = 3;

        /// <summary>
        /// Dapper.Contrib treats this key as generated by the database, so Insert leaves it out of
        /// the inserted columns.
        /// </summary>
        [Key]
        public virtual int iColumnId { get; set; }
        public virtual bool bUseColumnValue { get; set; }
        public virtual bool Localize { get; set; }
        public virtual int? MaxLength { get; set; }
        public virtual string mDescription { get; set; }
        public virtual bool Multiline { get; set; }
        public virtual double nOrder { get; set; }
        public virtual DateTime? Removed { get; set; }
        public virtual int? RoleId { get; set; }
        public virtual string sColumn { get; set; }
        public virtual string sTable { get; set; }
        public virtual string sTitle { get; set; }
        public virtual string Type { get; set; }

        [Mimerex.API.Utils.Ignore]
        public string LocalizedTitle { get; set; }

        [Mimerex.API.Utils.Ignore]
        public string LocalizedDescription { get; set; }

        [Mimerex.API.Utils.Ignore]
        public int? Order { get; set; }

        /// <summary>
        /// _type and _length hold the SQL type and length once they are known. _lengthCached tells
        /// "not yet loaded" apart from "loaded with a null length", because a null _length is valid
        /// after loading.
        /// </summary>
        private SqlDbType? _type;
        private int? _length;
        private bool _lengthCached = false;

        /// <summary>
        /// ScriptIgnore stops JavaScriptSerializer from reading this property, so serializing a
        /// column does not start the schema lookup. ColumnType has no such mark and is read during
        /// serialization.
        /// </summary>
        [ScriptIgnore]
        [Mimerex.API.Utils.Ignore]
        public virtual SqlDbType DbType
        {
            // When nothing has primed _type, the cached schema lookup runs. If no live row matches
            // sTable and sColumn, NVarChar is returned without being stored, so the next read
            // tries the lookup again.
            get
            {
                if (!_type.HasValue && !LoadColumnSchemaInfo())
                    return SqlDbType.NVarChar;
                return _type.Value;
            }
        }

        /// <summary>
        /// Combines the SQL type with Type and bUseColumnValue. A column whose Type is "user" maps
        /// to SqlDbType.Int and so becomes User; an int with bUseColumnValue set becomes
        /// IntWithValueList; an nvarchar with it set becomes NvarcharWithValueList.
        /// </summary>
        [Mimerex.API.Utils.Ignore]
        public ColumnTypeValue ColumnType
        {
            get
            {
                switch (DbType)
                {
                    case SqlDbType.Int:
                        // This check comes before bUseColumnValue, so a user column keeps the User
                        // kind even when it has a value list. The comparison is case-sensitive
                        // against the lowercase string.
                        if (Type == "user")
                            return ColumnTypeValue.User;
                        else if (bUseColumnValue)
                            return ColumnTypeValue.IntWithValueList;
                        else
                            return ColumnTypeValue.Int;
                    case SqlDbType.NVarChar:
                        if (bUseColumnValue)
                            return ColumnTypeValue.NvarcharWithValueList;
                        else
                            return ColumnTypeValue.Nvarchar;
                    case SqlDbType.Bit:
                        return ColumnTypeValue.Bit;
                    case SqlDbType.Float:
                        return ColumnTypeValue.Float;
                    case SqlDbType.DateTime:
                        return ColumnTypeValue.DateTime;
                    case SqlDbType.Date:
                        return ColumnTypeValue.Date;
                    default:
                        throw new InvalidOperationException("DbType " + DbType.ToString() + " is not supported.");
                }
            }
        }

        /// <summary>
        /// Reports null both when the lookup finds no row and when the row's MaxLength is null.
        /// _lengthCached stops repeated lookups only after a successful load.
        /// </summary>
        [ScriptIgnore]
        [Mimerex.API.Utils.Ignore]
        public int? DbLength
        {
            get
            {
                if (!_lengthCached && !LoadColumnSchemaInfo())
                    return null;
                return _length;
            }
        }

        [ScriptIgnore]
        [Mimerex.API.Utils.Ignore]
        public string ColumnTypeWithLength
        {
            get
            {
                if (ColumnType == ColumnTypeValue.Nvarchar || ColumnType == ColumnTypeValue.NvarcharWithValueList)
                {
                    // A negative length is written as max. For example, DbLength 50 gives
                    // "nvarchar(50)" and -1 gives "nvarchar(max)". Value-list nvarchar columns
                    // produce the same text, because ColumnTypeToString folds both kinds together.
                    return ColumnTypeToString(ColumnType) + '(' + (DbLength < 0 ? "max" : DbLength.ToString()) + ')';
                }
                return ColumnTypeToString(ColumnType);
            }
        }

        /// <summary>
        /// Primes the type and length together and marks the length as known, so DbType, DbLength
        /// and the properties built on them skip LoadColumnSchemaInfo.
        /// </summary>
        private void SetDbInfo(SqlDbType type, int? length)
        {
            _type = type;
            _length = length;
            _lengthCached = true;
        }

        public tColumn() { }

        /// <summary>
        /// Copies fields from a dynamic row. The same sType string sets both the private SQL type
        /// and Type, so a "user" row gets SqlDbType.Int and ColumnType User. The length comes from
        /// nLength and is marked cached even when nLength is null, so a column built here never
        /// runs the schema lookup.
        /// </summary>
        public tColumn(dynamic tcolumn, string table)
        {
            iColumnId = tcolumn.iColumnId;
            sColumn = tcolumn.sColumn;
            sTitle = tcolumn.sTitle;
            mDescription = tcolumn.mDescription;
            sTable = table;

            _length = tcolumn.nLength;
            _lengthCached = true;
            _type = DbTypeFromString(tcolumn.sType);
            Type = tcolumn.sType;
            RoleId = tcolumn.RoleId;
            bUseColumnValue = tcolumn.bUseColumnValue;
            Multiline = tcolumn.Multiline;
            LocalizedTitle = tcolumn.LocalizedTitle;
            LocalizedDescription = tcolumn.LocalizedDescription;
            Localize = tcolumn.Localize;
        }



        /// <summary>
        /// Returns the live (Removed IS NULL) columns of a table in the current person's locale,
        /// ordered by nOrder, with iColumnId breaking ties.
        /// </summary>
        public static IEnumerable<tColumn> CustomColumns(string tableName, bool setDbInfo = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var columns = scope.Connection.Query<tColumn>(
                                                        @"
select vColumnLoc.* 
from vColumnLoc 
where sTable=@name AND Removed IS NULL AND ColumnLocaleId = @columnLocaleId
ORDER BY nOrder,iColumnId ASC", new { name = tableName, columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                                                        transaction: scope.Transaction);
                // With setDbInfo, the lambda passed to Map primes each column from its own Type
                // and MaxLength, so later type reads need no lookup. Without it, each column loads
                // its type lazily on first use.
                if (setDbInfo)
                    columns.Map(col => { col.SetDbInfo(DbTypeFromString(col.Type), col.MaxLength); return true; });
                // Dapper's Query buffers rows by default, so the returned list is already filled
                // before the scope is disposed.
                return columns;
            }
        }

        /// <summary>
        /// Unknown or null strings fall back to NVarChar, and "user" maps to Int. DbTypeToString is
        /// not its exact inverse, since Int turns back into "int", not "user".
        /// </summary>
        private static SqlDbType DbTypeFromString(string dbType)
        {
            switch (dbType)
            {
                case "user":
                case "int":
                    return SqlDbType.Int;
                case "nvarchar":
                    return SqlDbType.NVarChar;
                case "bit":
                    return SqlDbType.Bit;
                case "float":
                    return SqlDbType.Float;
                case "datetime":
                    return SqlDbType.DateTime;
                case "date":
                    return SqlDbType.Date;
                default:
                    return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Any SqlDbType outside the six handled here yields "nvarchar".
        /// </summary>
        public static string DbTypeToString(SqlDbType dbType)
        {
            switch (dbType)
            {
                case SqlDbType.Int:
                    return "int";
                case SqlDbType.NVarChar:
                    return "nvarchar";
                case SqlDbType.Bit:
                    return "bit";
                case SqlDbType.Float:
                    return "float";
                case SqlDbType.DateTime:
                    return "datetime";
                case SqlDbType.Date:
                    return "date";
                default:
                    return "nvarchar";
            }
        }

        /// <summary>
        /// Both value-list kinds collapse to their base SQL name, while User keeps "user", the
        /// string DbTypeFromString accepts. Each kind ColumnType can produce therefore passes
        /// through this method and DbTypeFromString back to the SqlDbType it came from.
        /// </summary>
        public static string ColumnTypeToString(ColumnTypeValue typeValue)
        {
            switch (typeValue)
            {
                case ColumnTypeValue.Int:
                case ColumnTypeValue.IntWithValueList:
                    return "int";
                case ColumnTypeValue.Nvarchar:
                case ColumnTypeValue.NvarcharWithValueList:
                    return "nvarchar";
                case ColumnTypeValue.Bit:
                    return "bit";
                case ColumnTypeValue.Float:
                    return "float";
                case ColumnTypeValue.DateTime:
                    return "datetime";
                case ColumnTypeValue.Date:
                    return "date";
                case ColumnTypeValue.User:
                    return "user";
                default:
                    return "nvarchar";
            }
        }

        /// <summary>
        /// Values are numbered in declaration order from Bit = 0 up to User = 8, so inserting a
        /// member earlier shifts every later number. Bool, like Logical, is another name for 0.
        /// </summary>
        public enum ColumnTypeValue
        {
            Bit = 0,
            Date,
            DateTime,
            Float,
            Int,
            IntWithValueList,
            Nvarchar,
            NvarcharWithValueList,
            User,
            /// <summary>
            /// Yes/no columns: the same type as Bit.
            /// </summary>
            Logical = Bit,
            Bool = Bit

        }

        /// <summary>
        /// Converts to System.Data.DbType, the type ADO.NET parameters take, with String for
        /// anything unhandled. The enum is spelled out in full in the body because, inside this
        /// class, the bare name DbType in an expression refers to the property.
        /// </summary>
        public static DbType ConvertSqlDbTypeToDbType(SqlDbType dbType)
        {
            switch (dbType)
            {
                case SqlDbType.Int:
                    return System.Data.DbType.Int32;
                case SqlDbType.NVarChar:
                    return System.Data.DbType.String;
                case SqlDbType.Bit:
                    return System.Data.DbType.Boolean;
                case SqlDbType.Float:
                    return System.Data.DbType.Double;
                case SqlDbType.DateTime:
                    return System.Data.DbType.DateTime;
                case SqlDbType.Date:
                    return System.Data.DbType.Date;
                default:
                    return System.Data.DbType.String;
            }
        }

        /// <summary>
        /// Returns the id of the live column with this name, choosing the one with the lowest
        /// nOrder if several match. When none matches, FirstOrDefault on int yields 0, so callers
        /// get 0 rather than an exception.
        /// </summary>
        public static int GetId(string columnName, string tableName)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var result = scope.Connection.Query<int>(
                                    @"
select tColumn.iColumnId from tColumn 
where sTable=@table 
    AND Removed IS NULL 
    AND sColumn = @column
ORDER BY nOrder,iColumnId ASC", new { table = tableName, column = columnName },
                                    transaction: scope.Transaction
                                ).FirstOrDefault();

                return result;
            }
        }

        /// <summary>
        /// Reads through vColumnLoc in the current person's locale, so an id with no row for that
        /// locale comes back null just like a missing id. A removed column is also returned as null
        /// unless includeRemoved is true.
        /// </summary>
        public static tColumn GetById(int id, bool includeRemoved = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var col = scope.Connection.Query<tColumn>("select * from vColumnLoc where iColumnId=@id and ColumnLocaleId = @columnLocaleId", new { id = id, @columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction).FirstOrDefault();
                if (col != null)
                {
                    if (col.Removed.HasValue && !includeRemoved)
                        return null;
                }
                return col;
            }
        }

        public static tColumn GetByTableName(string columnName, string tableName)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // kvôli console testom je potrebné ak to vôbec nie je prihlásený pouzit aktualnu kultúru
                var columnLocaleId = HttpContext.Current.User.Identity.IsAuthenticated == false ? Thread.CurrentThread.CurrentCulture.TextInfo.LCID : PersonPrincipal.CurrentPerson.LocaleId();
                var col = scope.Connection.Query<tColumn>(
                                @"
                select * from vColumnLoc where sTable=@table 
                    AND Removed IS NULL 
                    AND sColumn = @column
                    AND ColumnLocaleId = @localeId",
                                new { table = tableName, column = columnName, localeId = columnLocaleId }, transaction: scope.Transaction).FirstOrDefault();
                // Null when no live column with this name has a row for the chosen locale.
                return col;
            }
        }

        /// <summary>
        /// Reads the raw, unlocalized values of one column in nOrder order, with no filter on
        /// removal.
        /// </summary>
        public static IEnumerable<tColumnValue> Values(int columnId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tColumnValue>(@"
                    SELECT *
                    FROM tColumnValue
                    WHERE liColumnId = @Column
                    ORDER BY nOrder", new { Column = columnId },
                    transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// A given localeId takes precedence. Only when it is null is PersonPrincipal read, so
        /// passing a value avoids touching the current person at all.
        /// </summary>
        public static IEnumerable<tColumnValue> LocalizedValues(int columnId, int? localeId = null)
        {
            var usedLocaleId = localeId == null ? PersonPrincipal.CurrentPerson.LocaleId() : (int)localeId;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tColumnValue>(@"
                    SELECT *
                    FROM vColumnValueLoc
                    WHERE liColumnId = @columnId
                    AND ColumnValueLocaleId = @localeId
                    ORDER BY nOrder", new { columnId = columnId, localeId = usedLocaleId },
                    transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// Returns null when the column has no row in that locale.
        /// </summary>
        public static string LocalizedColumnName(int columnId, int? localeId = null)
        {
            var usedLocaleId = localeId == null ? PersonPrincipal.CurrentPerson.LocaleId() : (int)localeId;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>(@"
                   SELECT LocalizedTitle FROM vColumnLoc where iColumnId = @columnId and ColumnLocaleId = @locale", new { columnId = columnId, locale = usedLocaleId },
                    transaction: scope.Transaction
                    ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Unlike the other lookups, First throws InvalidOperationException when no value with this
        /// text exists for the column. The match is on the stored mColumnValue, not on a localized
        /// text.
        /// </summary>
        public static int GetColumnValueId(string tableName, string columnName, string columnValue)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
                    SELECT CV.iColumnValueId
                    FROM tColumnValue CV
	                    INNER JOIN tColumn C ON C.iColumnId = CV.liColumnId
                    WHERE CV.mColumnValue = @Value 
                        AND C.sTable = @Table AND C.sColumn = @Column", new { Value = columnValue, Table = tableName, Column = columnName },
                        transaction: scope.Transaction
                        ).First();
            }
        }


        /// <summary>
        /// Fills _type and _length from the shared cache keyed by (sTable, sColumn), and returns
        /// false only when the direct query also finds no live row. The cached map is built with
        /// GetColumnSchemaInfoDbFetch as its loader. If the map yields null for a key, the query
        /// runs again here, and a row it finds is stored with SetValue for later callers.
        /// </summary>
        private bool LoadColumnSchemaInfo()
        {
            //Note: The schema info in the cache is marked as static now, but it may be be changed in future.
            //      That's why it is stored in web context cache with expiration.
            var table = CacheUtil.GetOrCreateCachedItem<LazyLoadMap<Tuple<string, string>, tColumn>>(ColumnSchemaCacheId, 
                () => new LazyLoadMap<Tuple<string, string>, tColumn>(
                    (column) => GetColumnSchemaInfoDbFetch(column.Item1, column.Item2)),
                60);
            var colTypeInfo = table.GetOrCreateValue(Tuple.Create(sTable, sColumn));
            if (colTypeInfo == null)
            {
                colTypeInfo = GetColumnSchemaInfoDbFetch(sTable, sColumn);
                if (colTypeInfo == null)
                    return false;
                table.SetValue(Tuple.Create(sTable, sColumn), colTypeInfo);
            }
            // The cached object is a partial tColumn holding only Type and MaxLength, so only
            // those two are copied. A Type that the switch does not know becomes NVarChar.
            _type = DbTypeFromString(colTypeInfo.Type);
            _length = colTypeInfo.MaxLength;
            _lengthCached = true;
            return true;
        }

        /// <summary>
        /// Selects just Type and MaxLength, so every other property of the returned tColumn keeps
        /// its default. Without an ORDER BY, top 1 may pick any one row when duplicate live entries
        /// exist.
        /// </summary>
        private tColumn GetColumnSchemaInfoDbFetch(string table, string column)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tColumn>(@"
                    select top 1 Type, MaxLength from tColumn where sTable = @table and sColumn = @column and Removed is null", new { table, column },
                        transaction: scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Finds the column with GetById, which also filters by the current person's locale, so a
        /// column with no row in that locale is skipped as well. Otherwise its table and column
        /// names are passed to spCustomColumn_Drop.
        /// </summary>
        public static void Delete(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // GetById returns null for a missing or already removed id, in which case there
                // is nothing to drop.
                var customColumn = GetById(id);
                if (customColumn == null)
                    return;
                var args = new DynamicParameters();
                args.Add("@sTable", customColumn.sTable, System.Data.DbType.String);
                args.Add("@sColumn", customColumn.sColumn, System.Data.DbType.String);
                // The drop runs within scope.Transaction, like the queries above.
                scope.Connection.Execute("spCustomColumn_Drop", args, transaction: scope.Transaction, commandType: CommandType.StoredProcedure);
            }
        }

    }
}
