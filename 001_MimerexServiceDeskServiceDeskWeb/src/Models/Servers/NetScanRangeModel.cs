/*
 * Loads, lists, deletes and saves network scan IP ranges stored as integer pairs in
 * tblNetScanRange, converting them to and from the dotted strings used in forms. Each call opens
 * its own connection scope. Get either loads an existing row and turns its integers into
 * addresses, or prepares a new range preset with a server's collector hostname. Save does the
 * reverse conversion, then updates or inserts depending on whether intRangeId is nonzero.
 */
using System;
using Mimerex.API.Common.Model.Database;
using System.Linq;
using Mimerex.API.Utils;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    public class NetScanRangeModel : tblNetScanRange
    {
        public bool UseOneAddress { get; set; }
        public string FromIPAddress { get; set; }
        public string ToIPAddress { get; set; }

        /// <summary>
        /// The query runs on every read of this property and returns the hostnames of all
        /// non-default servers, sorted.
        /// </summary>
        public IEnumerable<string> Collectors
        {
            get
            {
                using(ScopeInfo conScope = ConnectionScope.Get())
                {
                    return conScope.Connection.Query<string>("select Hostname from Server where [Default] != 1 order by Hostname", new { }, conScope.Transaction);
                }
            }
        }

        #region Methods
        /// <summary>
        /// An id above 0 loads that row. Any other id returns an empty range whose collector is the
        /// hostname of serverId, or null if that server is missing or is the default one.
        /// </summary>
        public static NetScanRangeModel Get(int serverId, int id)
        {
            NetScanRangeModel ipRange = new NetScanRangeModel();

            if (id > 0)
            {
                using (var conScope = ConnectionScope.Get())
                {
                    ipRange = conScope.Connection.Query<NetScanRangeModel>("select * from tblNetScanRange where intRangeId = @id", new { id }, conScope.Transaction).FirstOrDefault();

                    ipRange.FromIPAddress = new System.Net.IPAddress(BitConverter.GetBytes((int)ipRange.intFromIP.Value).Reverse().ToArray()).ToString();
                    ipRange.ToIPAddress = new System.Net.IPAddress(BitConverter.GetBytes((int)ipRange.intToIP.Value).Reverse().ToArray()).ToString();
                    // Single-address mode is inferred from both ends being the same address.
                    ipRange.UseOneAddress = ipRange.ToIPAddress == ipRange.FromIPAddress;
                }
            }
            else
            {
                 using (var conScope = ConnectionScope.Get())
                 {
                    ipRange.txtCollector = conScope.Connection.Query<string>("select top 1 Hostname from Server where [Default] != 1 and id = @serverId", new { serverId }, conScope.Transaction).FirstOrDefault();
                 }
            }
            return ipRange;
        }

        public static IEnumerable<NetScanRangeModel> GetIPRanges()
        {
            using (var conScope = ConnectionScope.Get())
            {
                return conScope.Connection.Query<NetScanRangeModel>("select * from tblNetScanRange", null, conScope.Transaction).ToList();
            }
        }

        /// <summary>
        /// Takes a comma-separated list of ids. If none parse, it returns false without touching
        /// the database. Otherwise Dapper expands the list into the IN clause, and the method
        /// returns true even when no rows matched.
        /// </summary>
        public static bool Delete(string ids)
        {
            var rangeIds = ids.ToIntList(',');
            if (rangeIds.Count() == 0)
            {
                return false;
            }

            using (var conScope = ConnectionScope.Get())
            {
                var sql = @"delete from tblNetScanRange where intRangeId in @rangeIds";
                conScope.Connection.Execute(sql, new { rangeIds }, conScope.Transaction);
            }
            return true;
        }

        public bool Save()
        {
            this.intFromIP = Person.IPStringToLong(FromIPAddress);
            // In single-address mode the end of the range copies the start, and ToIPAddress is
            // ignored.
            if (UseOneAddress)
            {
                this.intToIP = this.intFromIP;
            }
            else
            {
                this.intToIP = Person.IPStringToLong(ToIPAddress);
            }

            using (var conScope = ConnectionScope.Get())
            {
                // An intRangeId of 0 marks a new row, as produced by Get for id <= 0.
                if (this.intRangeId != 0)
                {
                    conScope.Connection.Execute("update tblNetScanRange set intFromIP=@intFromIP, intToIP = @intToIP, txtCollector = @txtCollector, nPeriodHours = @nPeriodHours  where intRangeId = @intRangeId", new { intFromIP, intToIP, txtCollector, nPeriodHours, intRangeId }, conScope.Transaction);
                }
                else
                {
                    conScope.Connection.Execute("insert into tblNetScanRange (intFromIP,intToIP,txtCollector,nPeriodHours) values(@intFromIP,@intToIP,@txtCollector,@nPeriodHours)", new { intFromIP, intToIP, txtCollector, nPeriodHours, intRangeId }, conScope.Transaction);
                }
            }

            // Returns true whenever neither statement threw.
            return true;
        }
        #endregion
    }
}
