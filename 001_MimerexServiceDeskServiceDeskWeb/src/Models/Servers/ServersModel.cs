/*
 * Page model for the servers list, plus static bulk actions on the [Server] rows picked in it.
 * Each action takes the selected ids as a comma-separated string and turns it into integers with
 * ToIntList. An empty list stops the action before any query runs. Otherwise one statement runs,
 * with Dapper expanding "in @id" into one parameter per id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Utils;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.API.Common.Model.Database;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    /// <summary>
    /// Model for servers grid page (don't confuse with ServerModel for server detail)
    /// </summary>
    public class ServersModel
    {
        /// <summary>
        /// Grid
        /// </summary>
        public ServersGrid Grid { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ServersModel()
        {
            // Building the grid declares its columns and loads the saved grid state.
            Grid = new ServersGrid();
        }
        /// <summary>
        /// Counts of active detections for ids
        /// </summary>
        /// <param name="ids"></param>
        /// <returns>returns -1 if nothing has been selected</returns>
        public static int GetActiveDetectionCount(string ids)
        {
            // Counts non-default servers with a non-zero DetEvalCntAtOnce that are approved or
            // selected. With ids "4,7", approved active server 9 and forbidden active server 4,
            // the result is 2.
            List<int> Ids = ids.ToIntList(',');
            // -1 means nothing was selected, which differs from a real count of 0.
            if (Ids.Count() <= 0) return -1;
            using (ScopeInfo scope = ConnectionScope.Get())
                return (int)scope.Connection.Query<int>(@"select count(*) cnt from [Server] where [Default]=0 and DetEvalCntAtOnce!=0 and (ApprovedCollector=1 or id in @id)", new { id = Ids }, scope.Transaction).SingleOrDefault();
        }
        /// <summary>
        /// Set allowed
        /// </summary>
        /// <param name="ids"></param>
        public static void AllowServers(string ids)
        {
            List<int> Ids = ids.ToIntList(',');
            if (Ids.Count() <= 0) return;
            // Allowing also clears Unknown, so the grid starts showing these servers' Detect, Eval
            // and NetScan values instead of nulls.
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Execute("update [Server] set ApprovedCollector=1, Unknown=0 where id in @id", new { id = Ids }, scope.Transaction);
        }
        /// <summary>
        /// Set forbidden
        /// </summary>
        /// <param name="ids"></param>
        public static void ForbidServers(string ids)
        {
            List<int> Ids = ids.ToIntList(',');
            if (Ids.Count() <= 0) return;
            // Unknown is left unchanged, so an unknown server stays unknown.
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Execute("update [Server] set ApprovedCollector=0 where id in @id", new { id = Ids }, scope.Transaction);
        }
        /// <summary>
        /// Remove servers
        /// </summary>
        /// <param name="ids"></param>
        public static void RemoveServers(string ids)
        {
            List<int> Ids = ids.ToIntList(',');
            if (Ids.Count() <= 0) return;
            // Ids that match no row are simply ignored.
            using (ScopeInfo scope = ConnectionScope.Get())
                scope.Connection.Execute("delete from [Server] where id in @id", new { id = Ids }, scope.Transaction);
        }
    }
}
