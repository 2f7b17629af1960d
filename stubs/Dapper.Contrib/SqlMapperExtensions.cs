// Stand-in for Dapper.Contrib's SqlMapperExtensions (package Dapper.Contrib, not served here): Get, GetAll,
// Insert, Update, Delete and DeleteAll on an IDbConnection, with T-SQL built from the entity's attributes
// ([Table], [Key], [ExplicitKey], [Computed], [Write(false)]) and run through Dapper, as Dapper.Contrib's
// SQL Server adapter does. A property marked with an attribute named IgnoreAttribute (the web app's
// [Ignore]) is left out of INSERT and UPDATE like [Write(false)]; the table attribute is found by name as
// in Dapper.Contrib, and a class derived from the entity maps the entity's properties.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        private class TypeMap
        {
            public string Table;
            public List<PropertyInfo> Keys;          // [Key] (identity), or a property named Id
            public List<PropertyInfo> ExplicitKeys;  // [ExplicitKey]
            public List<PropertyInfo> Writable;      // all but [Write(false)] / [Ignore]
            public List<PropertyInfo> Computed;      // [Computed]
        }

        private static readonly ConcurrentDictionary<Type, TypeMap> Maps = new ConcurrentDictionary<Type, TypeMap>();

        private static TypeMap MapOf(Type type)
        {
            return Maps.GetOrAdd(type, t =>
            {
                var tableAttr = t.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "TableAttribute");
                string table = tableAttr != null ? (string)tableAttr.GetType().GetProperty("Name").GetValue(tableAttr) : t.Name + "s";

                // An edit model derived from the entity (XModel : tX) writes the entity's columns: the
                // properties of the class that carries [Table].
                var entity = t;
                while (tableAttr != null && !entity.GetCustomAttributes(false).Any(a => a.GetType().Name == "TableAttribute"))
                    entity = entity.BaseType;
                var all = entity.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0).ToList();
                var writable = all.Where(p =>
                {
                    var attrs = p.GetCustomAttributes(true);
                    var write = attrs.OfType<WriteAttribute>().FirstOrDefault();
                    return (write == null || write.Write) && !attrs.Any(a => a.GetType().Name == "IgnoreAttribute");
                }).ToList();
                var explicitKeys = writable.Where(p => p.IsDefined(typeof(ExplicitKeyAttribute), true)).ToList();
                var keys = writable.Where(p => p.IsDefined(typeof(KeyAttribute), true)).ToList();
                if (keys.Count == 0)
                {
                    var id = writable.FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase) && !explicitKeys.Contains(p));
                    if (id != null) keys.Add(id);
                }
                return new TypeMap
                {
                    Table = table,
                    Keys = keys,
                    ExplicitKeys = explicitKeys,
                    Writable = writable,
                    Computed = writable.Where(p => p.IsDefined(typeof(ComputedAttribute), true)).ToList(),
                };
            });
        }

        private static string Col(PropertyInfo p) => "[" + p.Name + "]";

        private static string Where(IEnumerable<PropertyInfo> keys) =>
            string.Join(" AND ", keys.Select(k => Col(k) + " = @" + k.Name));

        private static string GetSql(Type type)
        {
            var map = MapOf(type);
            var keys = map.Keys.Concat(map.ExplicitKeys).ToList();
            if (keys.Count != 1)
                throw new DataException("Get<T> only supports an entity with a single [Key] or [ExplicitKey] property");
            return "SELECT * FROM " + map.Table + " WHERE " + Col(keys[0]) + " = @id";
        }

        private static string InsertSql(Type type)
        {
            var map = MapOf(type);
            var columns = map.Writable.Except(map.Keys).Except(map.Computed).ToList();
            return "INSERT INTO " + map.Table + " (" + string.Join(", ", columns.Select(Col)) + ") VALUES (" +
                string.Join(", ", columns.Select(p => "@" + p.Name)) + ")" + (map.Keys.Any() ? "; SELECT CAST(SCOPE_IDENTITY() AS INT)" : "");
        }

        private static long SetIdentity(Type type, object entity, object scalar)
        {
            if (scalar == null || scalar is DBNull) return 0;
            int id = Convert.ToInt32(scalar);
            var key = MapOf(type).Keys.FirstOrDefault();
            if (key != null && key.CanWrite)
            {
                var keyType = Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType;
                key.SetValue(entity, Convert.ChangeType(id, keyType), null);
            }
            return id;
        }

        private static string UpdateSql(Type type)
        {
            var map = MapOf(type);
            var keys = map.Keys.Concat(map.ExplicitKeys).ToList();
            if (keys.Count == 0)
                throw new ArgumentException("Entity must have at least one [Key] or [ExplicitKey] property");
            var columns = map.Writable.Except(keys).Except(map.Computed);
            return "UPDATE " + map.Table + " SET " + string.Join(", ", columns.Select(p => Col(p) + " = @" + p.Name)) +
                " WHERE " + Where(keys);
        }

        private static string DeleteSql(Type type)
        {
            var map = MapOf(type);
            var keys = map.Keys.Concat(map.ExplicitKeys).ToList();
            if (keys.Count == 0)
                throw new ArgumentException("Entity must have at least one [Key] or [ExplicitKey] property");
            return "DELETE FROM " + map.Table + " WHERE " + Where(keys);
        }

        /// <summary>Row of T whose key equals id, or null.</summary>
        public static T Get<T>(this IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return connection.Query<T>(GetSql(typeof(T)), new { id }, transaction, commandTimeout: commandTimeout).FirstOrDefault();
        }

        public static async Task<T> GetAsync<T>(this IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return (await connection.QueryAsync<T>(GetSql(typeof(T)), new { id }, transaction, commandTimeout).ConfigureAwait(false)).FirstOrDefault();
        }

        public static IEnumerable<T> GetAll<T>(this IDbConnection connection, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return connection.Query<T>("SELECT * FROM " + MapOf(typeof(T)).Table, null, transaction, commandTimeout: commandTimeout);
        }

        /// <summary>Inserts the entity; returns the new identity (also set on the [Key] property), or 0 without one.</summary>
        public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var scalar = connection.ExecuteScalar(InsertSql(typeof(T)), entityToInsert, transaction, commandTimeout);
            return SetIdentity(typeof(T), entityToInsert, scalar);
        }

        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var scalar = await connection.ExecuteScalarAsync(InsertSql(typeof(T)), entityToInsert, transaction, commandTimeout).ConfigureAwait(false);
            return (int)SetIdentity(typeof(T), entityToInsert, scalar);
        }

        /// <summary>Writes every non-key, non-computed column of the row with the entity's keys; true when a row changed.</summary>
        public static bool Update<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return connection.Execute(UpdateSql(typeof(T)), entityToUpdate, transaction, commandTimeout) > 0;
        }

        public static bool Delete<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            if (entityToDelete == null) throw new ArgumentException("Cannot Delete null Object", nameof(entityToDelete));
            return connection.Execute(DeleteSql(typeof(T)), entityToDelete, transaction, commandTimeout) > 0;
        }

        public static bool DeleteAll<T>(this IDbConnection connection, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return connection.Execute("DELETE FROM " + MapOf(typeof(T)).Table, null, transaction, commandTimeout) > 0;
        }
    }
}
