/*
 * Gathers data for printing objects. For a node it returns the ids of responsible and entrusted
 * items and of subnodes. It also returns object property rows for a list of ids and a person's
 * last used confirm type. A further call returns four flags describing how an originator node, a
 * receiver node and a set of objects relate.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Debugging;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ActionView;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using System.Collections;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IObjectPrintRepository
    {
        IEnumerable<int> GetReponsibleIds(int nodeId);

        IEnumerable<int> GetEntrustedIds(int nodeId);

        IEnumerable<int> GetSubnodeIds(int nodeId);

        /// <summary>
        /// Each row is a name-to-value dictionary rather than a fixed model, so rows can carry any
        /// set of columns; the property prefix is passed along with the ids.
        /// </summary>
        IList<IDictionary<string, object>> GetObjectRows(IEnumerable<int> idList, string propertyPrefix);

        int GetLastUsedConfirmType(int personId);

        (bool Node1IsNodeParentOrNodeWithin2, bool Node2IsNodeParentOrNodeWithin1, bool IsSameNode, bool AreNodesConnected) GetAssetsRelationships(
            int originatorId,
            int receiverId,
            string objectIds);
    }
}
