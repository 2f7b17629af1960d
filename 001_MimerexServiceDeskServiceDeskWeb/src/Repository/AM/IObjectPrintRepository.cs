/*
 * Reads print data: responsible, entrusted and sub-node ids, and object and user rows as
 * string-keyed dictionaries under a property prefix. It also reads a person's last confirm type
 * and a four-flag tuple relating the originator and the receiver to the objects.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectPrintRepository
    {
        IEnumerable<int> GetReponsibleIds(int nodeId);
        IEnumerable<int> GetEntrustedIds(int nodeId);
        IEnumerable<int> GetSubNodeIds(IEnumerable<int> idList);
        IList<IDictionary<string, object>> GetObjectRows(IEnumerable<int> idList, string propertyPrefix);
        IDictionary<string, object> GetUserRow(int objectId, string propertyPrefix);
        int GetLastUsedConfirmType(int personId);

        (bool ReceiverEntrusted, bool ReceiverResponsible, bool OriginatorEntrusted, bool OriginatorResponsible) GetAssetsRelationships(int originatorId, int receiverId, string objectIds);
    }
}
