/*
 * Reads and writes a server's network scan switches in the Server table. Get also computes
 * DontShowIpWarning from a subquery over nodes, properties and kinds. Execute writes back only
 * Active and AlwaysSaveIP for ServerId.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    public class NetScanSettingsModel
    {
        public int ServerId { get; set; }
        public bool Active { get; set; }
        public bool AlwaysSaveIP { get; set; }
        public bool DontShowIpWarning { get; set; }


        public static NetScanSettingsModel Get(int id)
        {
            using (ScopeInfo conScope = ConnectionScope.Get())
            {
                // The subquery yields 1 when a matching node exists and NULL otherwise.
                // SingleOrDefault gives null for an unknown server id.
                return conScope.Connection.Query<NetScanSettingsModel>
                    (@"
select id as ServerId, NetScanActive as Active, NetScanAlwaysSaveIP as AlwaysSaveIP, (
    select TOP 1 1 from tblNode as n 
    left join tblNodeParent as np on np.lintNodeId=n.intNodeId 
    left join tblProperty as p on p.lintNodeId=n.intNodeId and p.ParentNodeId is null 
    left join tblKind as k on k.intKindId=p.lintKindId 
    where lintClassId=5 
        and lintParentNodeId=(select top 1 intNodeId from tblNode where lintClassId=3 and IsHidden=1) 
        and intKindCode=62) as DontShowIpWarning
 from Server where id = @id",
                    new { id }, conScope.Transaction).SingleOrDefault();
            }
        }

        public void Execute()
        {
            // Turning scanning off also clears AlwaysSaveIP, so a row written here is never
            // inactive with AlwaysSaveIP still set.
            if (!Active)
            {
                AlwaysSaveIP = false;
            }
            using (ScopeInfo conScope = ConnectionScope.Get())
            {
                conScope.Connection.Execute("update [Server] set NetScanActive=@Active, NetScanAlwaysSaveIP = @AlwaysSaveIP  where id = @ServerId", new { Active, AlwaysSaveIP, ServerId }, conScope.Transaction);
            }
        }
    }
}
