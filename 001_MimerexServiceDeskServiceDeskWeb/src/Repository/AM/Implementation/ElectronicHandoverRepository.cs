/*
 * Loads what is needed to send the electronic handover message for one document: the alert-day
 * thresholds of three alert rules, the recipient's email and locale, the source and destination
 * node names and the memo. Only unsigned, unremoved documents of kind 2 with confirmation type 2
 * and a destination node qualify, so any other id yields null.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ElectronicHandover;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ElectronicHandoverRepository : IElectronicHandoverRepository
    {
        public ElectronicHandoverMessageToSendModel MessageToSend(int docId)
        {
            var command = @"
select distinct id AtomId, IssuedDate Created, PersonAfterDays, txtSrcNodeName SrcNodeName, 
		TeamAfterDays, txtMemo Memo, TechnicianAfterDays, txtDestNodeName DestNodeName, IdNumber Id,
		PersonEmail, lintSrcNodeId SrcNodeId, PersonLocaleId
from (
	select D.sDocument
		,TP.*
		,(select AlertAfterDays from TransferConfirmAlertRule tcar where tcar.id = 2 and Active = 1) as PersonAfterDays
		,(select AlertAfterDays from TransferConfirmAlertRule tcar where tcar.id = 3 and Active = 1) as TechnicianAfterDays
		,(select AlertAfterDays from TransferConfirmAlertRule tcar where tcar.id = 4 and Active = 1) as TeamAfterDays
		,ISNULL(Pdest.sPersonEmail, email.txtValue) as PersonEmail
		,ISNULL(Pdest.iPersonLocaleId, @defaultLocaleId) as PersonLocaleId
	from wDocument TP
	join tDocument D on D.AMDocumentId = TP.id
	left join vAssetUserPerson AUPdest on AUPdest.NodeId = TP.lintDestNodeId
	left join tPerson Pdest on AUPdest.PersonId = Pdest.iPersonId 
	left join tblProperty email on TP.lintDestNodeId = lintNodeId and lintKindId = (select intKindId from tblKind where intKindCode = 46)
	where lintDocumentKindId = 2 
		and SignDate is null 
		and TransferConfirmTypeId = 2 
		and dteRemoved is null
		and lintDestNodeId is not null
) aux
where id = @docId";
            // This value fills PersonLocaleId when the destination person has no locale of their
            // own.
            var defaultLocaleId = tLocale.GetDefaultDbLocaleId();
            using (var scope = ConnectionScope.Get())
            {
                // QuerySingleOrDefault returns null when no row matches, but it throws if distinct
                // still leaves several rows, for example when the joins find two persons or two
                // email properties for the destination node.
                return scope.Connection.QuerySingleOrDefault<ElectronicHandoverMessageToSendModel>(command, new { docId, defaultLocaleId }, transaction: scope.Transaction);
            }
            
        }
        
    }
}
