using System;
using Dapper;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Reading and writing of one row of tProperty. Each type has its own value column:
    /// sPropertyValue (text), iPropertyValue (whole numbers), bPropertyValue (yes/no), dPropertyValue
    /// (dates). A missing row or a NULL value reads as the given default; writing a setting
    /// updates its row, or inserts it when there is none.
    /// </summary>
    public static partial class DbProperty
    {
        public static string GetString(string name, string defaultValue = "")
        {
            return Read<string>(name, "sPropertyValue") ?? defaultValue;
        }

        public static void SetString(string name, string value)
        {
            Write(name, "sPropertyValue", value);
        }

        public static int GetInt(string name, int defaultValue = 0)
        {
            return Read<int?>(name, "iPropertyValue") ?? defaultValue;
        }

        public static void SetInt(string name, int value)
        {
            Write(name, "iPropertyValue", value);
        }

        public static bool GetBool(string name, bool defaultValue = false)
        {
            return Read<bool?>(name, "bPropertyValue") ?? defaultValue;
        }

        public static void SetBool(string name, bool value)
        {
            Write(name, "bPropertyValue", value);
        }

        /// <summary>
        /// DateTime.MinValue when the setting was never stored.
        /// </summary>
        public static DateTime GetDateTime(string name)
        {
            return Read<DateTime?>(name, "dPropertyValue") ?? DateTime.MinValue;
        }

        public static void SetDateTime(string name, DateTime value)
        {
            Write(name, "dPropertyValue", value);
        }

        public static DateTime? GetNullableDateTime(string name)
        {
            return Read<DateTime?>(name, "dPropertyValue");
        }

        public static void SetNullableDateTime(string name, DateTime? value)
        {
            Write(name, "dPropertyValue", value);
        }

        /// <summary>
        /// column is one of the fixed value column names above, never caller input.
        /// </summary>
        private static T Read<T>(string name, string column)
        {
            using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
            {
                return scope.Connection.ExecuteScalar<T>(
                    "SELECT " + column + " FROM tProperty WHERE sProperty = @Name",
                    new { Name = name }, scope.Transaction);
            }
        }

        private static void Write(string name, string column, object value)
        {
            using (var scope = MimerexContext.DbContextProvider.GetCurrentContext().GetScope())
            {
                int updated = scope.Connection.Execute(
                    "UPDATE tProperty SET " + column + " = @Value WHERE sProperty = @Name",
                    new { Name = name, Value = value }, scope.Transaction);
                if (updated == 0)
                {
                    scope.Connection.Execute(
                        "INSERT INTO tProperty (sProperty, " + column + ") VALUES (@Name, @Value)",
                        new { Name = name, Value = value }, scope.Transaction);
                }
            }
        }
    }
}
