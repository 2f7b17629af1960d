/*
 * Reads and updates the rows of TransferConfirmAlertRule through Dapper, each inside a scope taken
 * from ConnectionScope.Get(). GetAllRules returns every row mapped to this class. UpdateRule
 * rewrites one row, found by casting a RuleType value to its id, inside a transaction that it
 * begins and then commits or rolls back.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TransferConfirmAlertRule")]
    public class TransferConfirmAlertRule
    {
        /// <summary>
        /// The alert rules (rows of this table, by id) and the message templates of the transfer
        /// confirmation (tEmailTemplate.TransferConfirmAlertRuleId). Rules 2, 3 and 4 alert the
        /// recipient, the transferring person and the team; each template kind of the editor is
        /// the template of one rule.
        /// </summary>
        public enum RuleType
        {
            None = 0,
            InitialMessage = 1,
            Recipient = 2,
            TransferringPerson = 3,
            Team = 4,
            Manager = 5,
            /// <summary>The message on a new transfer.</summary>
            TransferAlerts = InitialMessage,
            /// <summary>
            /// Aliases share the value of the member they name, so Send casts to 2 just like
            /// Recipient, and UpdateRule cannot tell the two apart.
            /// </summary>
            Simple = InitialMessage,
            Send = Recipient,
            Take = TransferringPerson,
            Revision = Team,
            Substitute = Manager
        }

        public virtual bool Active { get; set; }
        public virtual int? AlertAfterDays { get; set; }
        public virtual int? AlertRoleId { get; set; }
        public virtual int id { get; set; }

        public static IEnumerable<TransferConfirmAlertRule> GetAllRules()
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // Dapper's Query buffers by default, so all rows are read before the scope is
                // disposed at the end of the using block.
                return sqlTrans.Connection.Query<TransferConfirmAlertRule>
                    (@"
                    SELECT * FROM TransferConfirmAlertRule",
                     transaction: sqlTrans.Transaction
                       );
            }
        }

        /// <summary>
        /// The enum value is the row id, so Team updates id 4 and None updates id 0. An id with no
        /// row changes nothing and raises no error, because the affected-row count from Execute is
        /// not checked.
        /// </summary>
        public static void UpdateRule(
            RuleType rule,
            bool active,
            int alertAfterDays,
            int? roleId = null)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                sqlTrans.BeginTransaction();
                try
                {
                    // If roleId is left at its default of null, NULL is written and any stored
                    // role is cleared. AlertAfterDays can only be set to a number here, never to
                    // NULL.
                    sqlTrans.Connection.Execute
                        (@"
                        update TransferConfirmAlertRule 
                            set Active = @active, AlertAfterDays = @alertAfterDays, AlertRoleId = @roleId 
                        where id = @id", new
                        {
                            active,
                            alertAfterDays,
                            roleId,
                            id = (int)rule
                        },
                            transaction: sqlTrans.Transaction
                       );
                    sqlTrans.CommitTransaction();
                }
                catch (Exception)
                {
                    // A failed update is rolled back before the exception is rethrown unchanged.
                    sqlTrans.RollbackTransaction();
                    throw;
                }

            }
        }
    }
}
