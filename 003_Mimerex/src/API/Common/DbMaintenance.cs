using System;
using System.Data;
using Dapper;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Maintenance of the database that an administrator starts from the web application.
    /// </summary>
    public static class DbMaintenance
    {
        /// <summary>
        /// Rebuilds the report views (the views that show the objects' properties by class) from
        /// the current definitions of classes and properties.
        /// </summary>
        public static void UpdateQueryViews()
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute("spUpdateQueryViews", null, scope.Transaction, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Plans the optimization of the database: the request is recorded
        /// (DbOptimization.LastRequestCreated) for the background service, which runs it and
        /// records when it finished and its error.
        /// </summary>
        public static void Run()
        {
            DbProperty.DbOptimization_LastErrorMessage = null;
            DbProperty.DbOptimization_LastRequestCreated = DateTime.UtcNow;
        }

        /// <summary>
        /// Rebuilds the data that the database keeps derived from other data: the cache of the
        /// objects' properties and the cache of the rights in the service desk sections.
        /// </summary>
        public static void Repair()
        {
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute("spUpdatePropCache_All", null, scope.Transaction, commandType: CommandType.StoredProcedure);
                scope.Connection.Execute("spUpdateHdSectionRightsCache", null, scope.Transaction, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
