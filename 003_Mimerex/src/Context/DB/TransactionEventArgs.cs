using System;
using Microsoft.Data.SqlClient;

namespace Mimerex.Context.DB
{
    public class TransactionEventArgs : EventArgs
    {
        public TransactionEventArgs(SqlTransaction transaction)
        {
            Transaction = transaction;
        }

        /// <summary>
        /// The transaction that was committed or rolled back (no longer usable).
        /// </summary>
        public SqlTransaction Transaction { get; }
    }
}
