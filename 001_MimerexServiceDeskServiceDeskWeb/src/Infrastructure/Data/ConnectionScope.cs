/*
 * Wraps the current database context's connection scope in a disposable ScopeInfo that also holds
 * notifications to run after data is saved. When a transaction is open as the notification list is
 * first used, the list is sent on commit and cleared on rollback. Without a transaction, pending
 * notifications are sent when the scope is disposed.
 */
using Mimerex.Context;
using Mimerex.Context.DB;
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data
{
    public class ConnectionScope
    {
        public static ScopeInfo Get()
        {
            IDbContext dbcontext = MimerexContext.DbContextProvider.GetCurrentContext();
            IConnectionScope scope = dbcontext.GetScope();

            return new ScopeInfo(dbcontext, scope);
        }
    }
    /// <summary>
    /// Disposing ScopeInfo also disposes the underlying connection scope, so each instance should
    /// be used in a using block.
    /// </summary>
    public class ScopeInfo : IDisposable
    {
        private readonly IDbContext context;
        private readonly IConnectionScope scope;

        private DelayedNotification notification;

        private void OnCommit(object source, EventArgs eventArgs)
        {
            notification.Send();
        }
        private void OnRollback(object source, TransactionEventArgs eventArgs)
        {
            notification.Clear();
        }

        internal ScopeInfo(IDbContext context, IConnectionScope scope)
        {
            this.context = context;
            this.scope = scope;
        }

        public IDbTransaction Transaction { get { return scope.Transaction; } }
        public IDbConnection Connection { get { return scope.Connection; } }
        public SqlConnection LegacyConnection { get { return scope.LegacyConnection; } }
        public SqlTransaction LegacyTransaction { get { return scope.LegacyTransaction; } }

        public DelayedNotification Notification
        {
            get
            {
                // Created lazily. The commit and rollback handlers are subscribed only if a
                // transaction is already open at this moment, so notifications added before
                // BeginTransaction are not tied to that transaction.
                if (notification == null)
                {
                    notification = new DelayedNotification();
                    if (scope.Transaction != null)
                    {
                        context.TransactionCommited += OnCommit;
                        context.TransactionRolledBack += OnRollback;
                    }
                }

                return notification;
            }
        }

        public virtual void Dispose()
        {
            // Outside a transaction, queued notifications run here just before the scope is
            // disposed. Inside one, they wait for the commit or rollback event.
            if (scope.Transaction == null && notification != null)
            {
                notification.Send();
            }
            scope.Dispose();
        }

        public void BeginTransaction()
        {
            scope.BeginTransaction(null);
        }
        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            scope.BeginTransaction(isolationLevel);
        }
        public void CommitTransaction()
        {
            scope.CommitTransaction();
        }
        public void RollbackTransaction()
        {
            scope.RollbackTransaction();
        }

        /// <summary>
        /// Goes through the Notification property so that the list and its event subscriptions
        /// exist before the first item is added.
        /// </summary>
        public void AddNotification(DelayedNotification.Notification notification)
        {
            Notification.Add(notification);
        }
    }
}
