using System.Linq;
using System.Threading;
using Dapper;
using Mimerex.API.Utils;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// A person's own setting (table ProfileValue): a text and/or a number stored under a name.
    /// Backup = 1 rows are the person's saved copy of his settings; the methods here work on the
    /// current ones (Backup = 0). Values read are kept in CacheUtil.
    /// </summary>
    public class ProfileValue
    {
        public int PersonId { get; set; }
        public string ValueName { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool Backup { get; set; }

        /// <summary>
        /// Part of every cache key; a delete that may touch several persons moves it on, so that
        /// no value cached before it is read again.
        /// </summary>
        private static int cacheGeneration;

        private static string CacheKey(int personId, string valueName)
        {
            return "ProfileValue:" + Volatile.Read(ref cacheGeneration) + ":" + personId + ":" + valueName;
        }

        /// <summary>
        /// The person's value of that name, or null when he has none.
        /// </summary>
        public static ProfileValue Get(int personId, string valueName, bool useCache = true)
        {
            if (!useCache)
            {
                return Load(personId, valueName);
            }
            // A missing value is cached too (as an empty holder), so it is not looked up again.
            var holder = CacheUtil.GetOrCreateCachedItem(CacheKey(personId, valueName), () => new Holder { Value = Load(personId, valueName) });
            return holder.Value;
        }

        /// <summary>
        /// Stores the text and number under the name for the person, replacing his current value.
        /// With useCache the stored value is cached, otherwise the cached one is dropped.
        /// </summary>
        public static void InsertOrUpdate(int personId, string valueName, string strVal = null, int? intVal = null, bool useCache = true)
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                var args = new { personId, valueName, strVal, intVal };
                int updated = scope.Connection.Execute(
                    "UPDATE ProfileValue SET StringValue = @strVal, IntValue = @intVal WHERE PersonId = @personId AND ValueName = @valueName AND [Backup] = 0",
                    args, scope.Transaction);
                if (updated == 0)
                {
                    scope.Connection.Execute(
                        "INSERT INTO ProfileValue (PersonId, ValueName, StringValue, IntValue, [Backup]) VALUES (@personId, @valueName, @strVal, @intVal, 0)",
                        args, scope.Transaction);
                }
            }
            string key = CacheKey(personId, valueName);
            if (useCache)
            {
                CacheUtil.UpdateOrCreateItem(key, new Holder { Value = new ProfileValue { PersonId = personId, ValueName = valueName, StringValue = strVal, IntValue = intVal } });
            }
            else
            {
                CacheUtil.RemoveItem(key);
            }
        }

        /// <summary>
        /// Deletes the values of that name: of every person, or only of the given person, or only
        /// of the persons of the given behaviour (tPerson.PersonBehaviorId); backup 0 deletes the
        /// current values, 1 the saved copies.
        /// </summary>
        public static void Delete(string valueName, int? personId = null, int? personBehaviorId = null, int backup = 0)
        {
            string sql = "DELETE FROM ProfileValue WHERE ValueName = @valueName AND [Backup] = @backup";
            if (personId.HasValue)
            {
                sql += " AND PersonId = @personId";
            }
            if (personBehaviorId.HasValue)
            {
                sql += " AND PersonId IN (SELECT iPersonId FROM tPerson WHERE PersonBehaviorId = @personBehaviorId)";
            }
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute(sql, new { valueName, backup, personId, personBehaviorId }, scope.Transaction);
            }
            if (personId.HasValue)
            {
                CacheUtil.RemoveItem(CacheKey(personId.Value, valueName));
            }
            else
            {
                Interlocked.Increment(ref cacheGeneration);
            }
        }

        /// <summary>
        /// Whether the person shows the table (profile name key) in compact mode; null when he
        /// never chose.
        /// </summary>
        public static bool? GetTableDisplayMode(int personId, string key)
        {
            var value = Get(personId, key)?.IntValue;
            return value.HasValue ? value.Value != 0 : (bool?)null;
        }

        public static void SetTableDisplayMode(int personId, string key, bool showInCompactMode)
        {
            InsertOrUpdate(personId, key, null, showInCompactMode ? 1 : 0);
        }

        private static ProfileValue Load(int personId, string valueName)
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                return scope.Connection.Query<ProfileValue>(
                    "SELECT PersonId, ValueName, StringValue, IntValue, [Backup] FROM ProfileValue WHERE PersonId = @personId AND ValueName = @valueName AND [Backup] = 0",
                    new { personId, valueName }, scope.Transaction).FirstOrDefault();
            }
        }

        private class Holder
        {
            public ProfileValue Value { get; set; }
        }
    }
}
