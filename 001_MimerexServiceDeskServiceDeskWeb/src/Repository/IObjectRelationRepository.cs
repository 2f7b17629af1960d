/*
 * Data access for object relations and their types. GetRelations builds a link diagram as a pair
 * of object and link sets around a root object, filtered by a string of relation type ids. It
 * optionally takes the objects already shown and one object to expand or collapse, all defaulting
 * to null. Other members list relation types for a person or by a given string, read single types,
 * links and relations by id, and create, update, delete or usage-check a type.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IObjectRelationRepository
    {
        (IEnumerable<LinkDiagramObjectModel> diagramObjects, IEnumerable<LinkDiagramLinkModel> diagramLinks) GetRelations(
            int rootObjectId,
            string showRelationTypeIds,
            string diagramObjectIds = null,
            int? expandedObjectId = null,
            int? collapsedObjectId = null);

        IEnumerable<RelationTypesModel> GetRelationTypes(int personId);

        IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet);

        NodeRelationType GetTypeById(int id);

        LinkDiagramLinkModel GetDiagramLinkById(int id);

        void CreateType(NodeRelationType model);

        void UpdateType(NodeRelationType model);

        bool IsTypeUsed(int id);

        void DeleteType(NodeRelationType model);

        NodeRelation GetById(int id);
    }
}
