/*
 * Declares access to object relations and relation types. It builds diagram data from a root
 * object, lists types, saves a person's chosen types as a string, and creates or updates, gets and
 * deletes a NodeRelationType. It also fetches one relation or one diagram edge by id.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IObjectRelationService
    {
        /// <summary>
        /// Only rootObjectId and showRelationTypeIds are required; diagramObjectIds,
        /// expandedObjectId and collapsedObjectId all default to null.
        /// </summary>
        IEnumerable<LinkDiagramGeneral> GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null);
        IEnumerable<RelationTypesModel> GetRelationTypes();
        IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet);
        void SetUserRelationTypes(int personId, string relationTypes);
        void CreateOrUpdateType(NodeRelationType model);
        NodeRelationType GetTypeById(int id);
        void DeleteType(int id);
        NodeRelation GetById(int id);
        LinkDiagramDataEdge GetDiagramLinkById(int relationId);
    }
}
