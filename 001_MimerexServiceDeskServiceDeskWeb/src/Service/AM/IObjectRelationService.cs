/*
 * Declares relation diagrams and relation types. Diagram items come from a root object, filtered
 * by type ids in a string, with optional diagram object ids and one expanded or collapsed object.
 * Types can be created or updated, read and deleted, and selected per person. It also reads single
 * relations, diagram edges and vertex data.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IObjectRelationService
    {
        IEnumerable<LinkDiagramGeneral> GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null);

        IEnumerable<RelationTypesModel> GetRelationTypes();

        IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet);

        void SetUserRelationTypes(int personId, string relationTypes);

        void CreateOrUpdateType(NodeRelationType model);

        NodeRelationType GetTypeById(int id);

        void DeleteType(int id);

        NodeRelation GetById(int id);

        LinkDiagramDataEdge GetDiagramLinkById(int relationId);

        IEnumerable<LinkDiagramDataVertex> GetObjectsData(int[] objectIds);
    }
}
