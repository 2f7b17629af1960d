/*
 * Loads, lists, deletes and saves IP address ranges in the IntegratedAuthIpRange table through
 * Dapper inside a ConnectionScope. Rows keep FromIP and ToIP as numbers, Get turns them into
 * dotted strings for editing, and Save turns the strings back into numbers. UseOneAddress makes
 * the range a single address by reusing the From value as the To bound.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Utils;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Dapper;
    using Dapper.Contrib.Extensions;

    public class SettingsIPRangeModel : IntegratedAuthIpRange
    {
        public bool UseOneAddress { get; set; }
        public string FromIPAddress { get; set; }
        public string ToIPAddress { get; set; }

        public static SettingsIPRangeModel Get(int id)
        {
            SettingsIPRangeModel ipRange = new SettingsIPRangeModel();
            // An id of zero or less returns an empty model, which the form uses to add a new
            // range.
            if (id > 0)
            {
                using (var scope = ConnectionScope.Get())
                {
                    // Expects a row with this id whose two bounds are set, because the result and
                    // both .Value reads are used directly.
                    ipRange = scope.Connection.Query<SettingsIPRangeModel>(@"select * from IntegratedAuthIpRange where id = @id", new { id }, scope.Transaction).FirstOrDefault();
                    // The number is cast to int, its bytes are taken in machine order and then
                    // reversed, so on a little-endian machine the high byte comes first. For
                    // example, 3232235777 (0xC0A80101) gives bytes 01 01 A8 C0, which reverse to
                    // C0 A8 01 01 and read as 192.168.1.1.
                    ipRange.FromIPAddress = new IPAddress(BitConverter.GetBytes((int)ipRange.FromIP.Value).Reverse().ToArray()).ToString();
                    ipRange.ToIPAddress = new IPAddress(BitConverter.GetBytes((int)ipRange.ToIP.Value).Reverse().ToArray()).ToString();
                    // Equal bounds mean the range was saved as a single address.
                    ipRange.UseOneAddress = ipRange.ToIPAddress == ipRange.FromIPAddress;
                }
            }
            return ipRange;
        }

        public static IEnumerable<SettingsIPRangeModel> GetIPRanges()
        {
            List<SettingsIPRangeModel> ipRange = new List<SettingsIPRangeModel>();
            using (var scope = ConnectionScope.Get())
            {
                ipRange = scope.Connection.Query<SettingsIPRangeModel>(@"select * from IntegratedAuthIpRange", null, scope.Transaction).ToList();
            }
            return ipRange; 
        }

        public static bool Delete(string ids)
        {
            // An id list that parses to nothing deletes no rows and returns false.
            var rangeIds = ids.ToIntList();
            if (rangeIds.Count() == 0)
            {
                return false;
            }
            using (var scope = ConnectionScope.Get())
            {
                string sql = "delete from IntegratedAuthIpRange where id in @rangeIds";
                // Dapper expands the list parameter into an IN list, so every selected range is
                // removed by one statement.
                scope.Connection.Execute(sql, new { rangeIds = rangeIds }, scope.Transaction);
            }

            return true;
        }

        public static bool Save(SettingsIPRangeModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                model.FromIP = Person.IPStringToLong(model.FromIPAddress);
                if (model.UseOneAddress)
                {
                    // With a single address the To bound copies From, so any ToIPAddress that was
                    // entered is ignored.
                    model.ToIP = Person.IPStringToLong(model.FromIPAddress);
                }
                else
                { 
                    model.ToIP = Person.IPStringToLong(model.ToIPAddress);
                }
                // A non-zero id updates the existing row and zero inserts a new one. The cast
                // makes Dapper.Contrib take the table and columns from the base entity type, not
                // from this model's extra properties.
                if (model.id != 0)
                {
                    scope.Connection.Update((IntegratedAuthIpRange)model, scope.Transaction);
                }
                else
                {
                    scope.Connection.Insert((IntegratedAuthIpRange)model, scope.Transaction);
                }
            }

            return true;
        }

    }
}
