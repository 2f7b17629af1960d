using System.Data;
using Microsoft.Data.SqlClient;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// A scope of SqlDbContext. The scope that began the shared transaction commits it; disposing
    /// that scope without a commit rolls it back.
    /// </summary>
    public class SqlConnectionScope : IConnectionScope
    {
        private readonly SqlDbContext context;
        private bool beganTransaction;
        private bool disposed;

        internal SqlConnectionScope(SqlDbContext context)
        {
            this.context = context;
        }

        public IDbConnection Connection => context.Connection;
        public IDbTransaction Transaction => context.Transaction;
        public SqlConnection LegacyConnection => context.Connection;
        public SqlTransaction LegacyTransaction => context.Transaction;

        public void BeginTransaction(IsolationLevel? isolationLevel)
        {
            if (context.Transaction == null)
            {
                context.BeginTransaction(isolationLevel);
                beganTransaction = true;
            }
        }

        public void CommitTransaction()
        {
            if (beganTransaction)
            {
                beganTransaction = false;
                context.CommitTransaction();
            }
        }

        public void RollbackTransaction()
        {
            beganTransaction = false;
            if (context.Transaction != null)
            {
                context.RollbackTransaction();
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                if (beganTransaction && context.Transaction != null)
                {
                    beganTransaction = false;
                    context.RollbackTransaction();
                }
            }
            finally
            {
                context.ReleaseScope();
            }
        }
    }
}
