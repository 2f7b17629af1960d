using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// One use of the context's shared connection. Disposing the outermost scope closes the
    /// connection.
    /// </summary>
    public interface IConnectionScope : IDisposable
    {
        IDbConnection Connection { get; }

        /// <summary>
        /// The shared transaction, or null when none is open.
        /// </summary>
        IDbTransaction Transaction { get; }

        SqlConnection LegacyConnection { get; }

        SqlTransaction LegacyTransaction { get; }

        /// <summary>
        /// Starts the shared transaction; when one is already open (begun by an outer scope), the
        /// scope joins it and leaves the commit to the scope that began it.
        /// </summary>
        void BeginTransaction(IsolationLevel? isolationLevel);

        void CommitTransaction();

        void RollbackTransaction();
    }
}
