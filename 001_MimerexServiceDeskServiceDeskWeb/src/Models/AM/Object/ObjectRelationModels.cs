/*
 * Holds simple relation-type shapes and a helper that loads an existing object relation into its
 * edit view model. The helper reads the relation by id, then turns each endpoint object into a
 * suggest entry with id, name, icon and path. Name searches go straight to the objects service.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class RelationTypesModel
    {
        public int RelationId { get; set; }
        public string RelationName { get; set; }
        public string LineStyle { get; set; }
        public string LineColor { get; set; }

        public int NodeRelationTypeBehaviorId { get; set; }
    }

    public class RelationTypesDropdownModel
    {
        public string RelationName { get; set; }
        public int RelationTypeId { get; set; }
    }

    public class EditRelationModel
    {
        /// <summary>
        /// Each instance creates its own three services, which the methods below use.
        /// </summary>
        private IObjectService objectService = new ObjectService();
        private IObjectsService objectsService = new ObjectsService();
        private IObjectRelationService objectRelationService = new ObjectRelationService();

        public EditRelationViewModel GetRelationViewModel(int relationId)
        {
            EditRelationViewModel relObj = new EditRelationViewModel();

            // Both endpoint lookups depend on this relation, and each fetches its object again
            // through GetObjectSuggestValue, so building one edit view takes three reads.
            NodeRelation objectRel = objectRelationService.GetById(relationId);
            relObj.SourceObject = GetObjectSuggestValue(objectRel.BeginNodeId);
            relObj.TargetObject = GetObjectSuggestValue(objectRel.EndNodeId);
            relObj.RelationId = objectRel.id;
            relObj.RelationTypeId = objectRel.NodeRelationTypeId;

            return relObj;
        }

        public RelationObjectViewModel GetObjectSuggestValue(int objectId)
        {
            var symbol = objectService.GetById(objectId);

            // Maps the node's stored id, name, icon id and path onto the suggest entry's matching
            // properties.
            return new RelationObjectViewModel()
            {
                Id = symbol.intNodeId,
                Name = symbol.txtName,
                IconId = symbol.lintIconId,
                Path = symbol.txtPath
            };
        }

        public IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest)
        {
            return objectsService.GetObjectsByName(suggest);
        }
    }
}
