using System;

namespace Mimerex.Context.DB
{
    /// <summary>
    /// The database context of one request (or one logical call): nested scopes share one
    /// connection and one transaction.
    /// </summary>
    public interface IDbContext
    {
        /// <summary>
        /// Opens a scope on the context's connection; the connection is opened by the outermost
        /// scope and closed when that scope is disposed.
        /// </summary>
        IConnectionScope GetScope();

        /// <summary>
        /// Raised after the shared transaction was committed (the transaction is cleared first).
        /// </summary>
        event EventHandler<TransactionEventArgs> TransactionCommited;

        /// <summary>
        /// Raised after the shared transaction was rolled back (the transaction is cleared first).
        /// </summary>
        event EventHandler<TransactionEventArgs> TransactionRolledBack;
    }
}
