/*
 * GetRelations returns the objects and links of a diagram around a root object, limited by
 * relation type ids passed as a string. It optionally takes the current diagram object ids and one
 * object to expand or collapse. The other members read relation types, links and object data, and
 * create, update, test the use of and delete NodeRelationType records.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectRelationRepository
    {
        (IEnumerable<LinkDiagramObjectModel> Objects, IEnumerable<LinkDiagramLinkModel> Links) GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null);

        IEnumerable<RelationTypesModel> GetRelationTypes(int personId);

        IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet);

        NodeRelationType GetTypeById(int id);

        LinkDiagramLinkModel GetDiagramLinkById(int id);

        void CreateType(NodeRelationType model);

        void UpdateType(NodeRelationType model);

        bool IsTypeUsed(int id);

        void DeleteType(NodeRelationType model);

        NodeRelation GetById(int id);

        IEnumerable<LinkDiagramObjectModel> GetObjectsData(int[] objectIds);
    }
}
