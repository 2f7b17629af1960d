using System;
using System.Collections.Generic;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Installations of products on computers (tblInstHist; Uninstalled, the date an installation
    /// went, is null while it is there) and installations on special terms (tblInstTrial).
    /// </summary>
    public static class Installation
    {
        /// <summary>Records a product installed on a computer by the current person.</summary>
        public static void Install(int productId, int computerId, string note)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"insert into tblInstHist (lintProductId, lintComputerNodeId, liInstalledPersonId, txtMemo, dteInstalled)
values (@productId, @computerId, @personId, @note, GETUTCDATE())", new { productId, computerId, note, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
            }
        }

        public static void Uninstall(IEnumerable<int> installationIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("update tblInstHist set dteUninstalled = GETUTCDATE(), liUninstalledPersonId = @personId where intInstHistId in @installationIds", new { installationIds, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
            }
        }

        /// <summary>Marks the product on the computer as needing no licence, until a date if given.</summary>
        public static void MarkAsSpecial(int productId, int computerId, string note, DateTime? validUntil)
        {
            using (var scope = ConnectionScope.Get())
            {
                var parameters = new { productId, computerId, note, validUntil };
                if (scope.Connection.Execute("update tblInstTrial set txtDesc = @note, ValidUntil = @validUntil where lintProductId = @productId and lintComputerNodeId = @computerId", parameters, scope.Transaction) == 0)
                {
                    scope.Connection.Execute("insert into tblInstTrial (lintProductId, lintComputerNodeId, txtDesc, ValidUntil) values (@productId, @computerId, @note, @validUntil)", parameters, scope.Transaction);
                }
            }
        }

        public static SpecialInstallation GetSpecial(int productId, int computerId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<SpecialInstallation>("select lintProductId ProductId, lintComputerNodeId ComputerNodeId, txtDesc, ValidUntil from tblInstTrial where lintProductId = @productId and lintComputerNodeId = @computerId", new { productId, computerId }, scope.Transaction);
            }
        }

        public static void RemoveSpecial(int productId, int computerId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from tblInstTrial where lintProductId = @productId and lintComputerNodeId = @computerId", new { productId, computerId }, scope.Transaction);
            }
        }
    }
}
