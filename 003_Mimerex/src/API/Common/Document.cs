using System;
using Dapper;
using Mimerex.API.Setting;
using Mimerex.Context;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Asset management documents (tblDocument).
    /// </summary>
    public static class Document
    {
        /// <summary>
        /// Signs a transfer protocol in the name of the current person: the time of signing, the
        /// signer and the computer it was signed on (its host name or IP address).
        /// </summary>
        public static void Sign(int documentId, string computer)
        {
            var provider = ProviderSetting.ApplicationContextProvider
                ?? throw new InvalidOperationException("ProviderSetting.ApplicationContextProvider is not set.");
            int personId = provider.GetCurrentPersonId();
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute(
                    "UPDATE tblDocument SET SignDate = GETUTCDATE(), SignPersonId = @personId, SignComputer = @computer WHERE id = @documentId",
                    new { documentId, personId, computer }, scope.Transaction);
            }
        }
    }
}
