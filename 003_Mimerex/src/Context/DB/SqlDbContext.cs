using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// IDbContext on one SqlConnection: the first scope opens it, the last disposed scope closes
    /// it; all scopes in between share it and its one transaction.
    /// </summary>
    public class SqlDbContext : IDbContext
    {
        private readonly Func<string> connectionStringFactory;
        private SqlConnection connection;
        private SqlTransaction transaction;
        private int openScopes;

        public SqlDbContext(Func<string> connectionStringFactory)
        {
            this.connectionStringFactory = connectionStringFactory;
        }

        public event EventHandler<TransactionEventArgs> TransactionCommited;
        public event EventHandler<TransactionEventArgs> TransactionRolledBack;

        internal SqlConnection Connection => connection;
        internal SqlTransaction Transaction => transaction;

        public IConnectionScope GetScope()
        {
            if (connection == null)
            {
                var newConnection = new SqlConnection(connectionStringFactory());
                newConnection.Open();
                connection = newConnection;
            }
            openScopes++;
            return new SqlConnectionScope(this);
        }

        internal void BeginTransaction(IsolationLevel? isolationLevel)
        {
            transaction = isolationLevel.HasValue ? connection.BeginTransaction(isolationLevel.Value) : connection.BeginTransaction();
        }

        internal void CommitTransaction()
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("The transaction was already rolled back by an inner scope.");
            }
            var committed = transaction;
            transaction = null;
            using (committed)
            {
                committed.Commit();
            }
            TransactionCommited?.Invoke(this, new TransactionEventArgs(committed));
        }

        internal void RollbackTransaction()
        {
            var rolledBack = transaction;
            transaction = null;
            using (rolledBack)
            {
                rolledBack.Rollback();
            }
            TransactionRolledBack?.Invoke(this, new TransactionEventArgs(rolledBack));
        }

        internal void ReleaseScope()
        {
            openScopes--;
            if (openScopes == 0)
            {
                // Closing the connection also ends a transaction nobody finished.
                transaction = null;
                connection.Dispose();
                connection = null;
            }
        }
    }
}
