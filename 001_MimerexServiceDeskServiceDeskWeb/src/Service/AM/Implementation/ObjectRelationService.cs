/*
 * Builds data for an object relation diagram and manages relation types and the relation types a
 * user shows, storing through an IObjectRelationRepository. GetRelations wraps each repository
 * vertex and edge into a LinkDiagramGeneral tagged "nodes" or "edges". Vertices go through
 * CreateVertex, which needs the current HTTP request to build icon URLs, and edges through
 * RelationSetup, which GetDiagramLinkById also uses. Relation types are cached as one entry
 * holding a lazy map keyed by person id, and InvalidateRelationTypesCache drops that entry for all
 * persons at once.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectRelationService : IObjectRelationService
    {
        /// <summary>
        /// Public and created with the concrete repository, so callers can replace it.
        /// </summary>
        public IObjectRelationRepository objectRelationRepository = new ObjectRelationRepository();

        /// <summary>
        /// Cache key shared by GetRelationTypes and InvalidateRelationTypesCache.
        /// </summary>
        private const string RelationTypesCacheId = "ObjectRelationTypes";

        public IEnumerable<LinkDiagramGeneral> GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null)
        {
            if (rootObjectId <= 0) { throw new ArgumentOutOfRangeException("Parameter rootObjectId must be greater than 0"); }
            // Item1 holds the objects (vertices) and Item2 the relations (edges).
            var relationData = objectRelationRepository.GetRelations(rootObjectId, showRelationTypeIds, diagramObjectIds, expandedObjectId, collapsedObjectId);
            IEnumerable<LinkDiagramObjectModel> vertexes = relationData.Item1;
            IEnumerable<LinkDiagramLinkModel> edges = relationData.Item2;

            // Vertices are added before edges, so all nodes precede all edges in the result.
            var relationDataJson = new List<LinkDiagramGeneral>();
            // HttpContext.Current is needed here, so this works only while serving an HTTP
            // request.
            UrlHelper url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            foreach (var vertex in vertexes)
            {
                relationDataJson.Add(new LinkDiagramGeneral(CreateVertex(vertex, url), "nodes"));
            }
            foreach (var edge in edges)
            {
                relationDataJson.Add(new LinkDiagramGeneral(RelationSetup(edge), "edges"));
            }
            return relationDataJson;
        }

        /// <summary>
        /// Health class and tooltip are filled only when HealthId has a value and otherwise keep
        /// their defaults. The icon URL carries CacheParams.ObjectIcons as nocache, so changing
        /// that value changes every icon URL.
        /// </summary>
        private LinkDiagramDataVertex CreateVertex(LinkDiagramObjectModel vertex, UrlHelper urlHelper)
        {
            LinkDiagramDataVertex createdVertex = new LinkDiagramDataVertex()
            {
                id = vertex.ObjectId,
                name = vertex.ObjectName,
                expandable = vertex.Expandable,
                icon = urlHelper.DefaultAction("Icon", "Object", new { id = vertex.IconId, nocache = CacheParams.ObjectIcons.Value })
            };

            if (vertex.HealthId != null)
            {
                ObjectHealthViewModel health = new ObjectHealthViewModel(vertex.HealthId.Value, vertex.HealthTooltip);
                createdVertex.healthClass = health.IconClass;
                createdVertex.healthTooltip = health.Tooltip;
            }

            return createdVertex;
        }

        /// <summary>
        /// A null LineColor falls back to "#50504f". An arrow is drawn only for directional
        /// relations. "dashed" and "dotted" both give style "dashed" and differ only in
        /// stylePattern: dotted gives {0.2, 3} and any other style, solid included, gives {6, 3}.
        /// </summary>
        private LinkDiagramDataEdge RelationSetup(LinkDiagramLinkModel edge)
        {
            LinkDiagramDataEdge relation = new LinkDiagramDataEdge();
            relation.id = edge.EdgeId;
            relation.name = edge.RelationName;
            relation.source = edge.BeginObjectId;
            relation.target = edge.EndObjectId;
            relation.color = edge.LineColor ?? "#50504f";
            relation.targetArrowShape = edge.Directional ? "triangle" : "none";
            relation.style = (edge.LineStyle == "dashed" || edge.LineStyle == "dotted") ? "dashed" : "solid";
            relation.stylePattern = edge.LineStyle == "dotted" ? new double[] { 0.2, 3 } : new double[] { 6, 3 };
            return relation;
        }

        public LinkDiagramDataEdge GetDiagramLinkById(int relationId)
        {
            // The repository result goes straight into RelationSetup, which reads its members.
            var model = objectRelationRepository.GetDiagramLinkById(relationId);
            return RelationSetup(model);
        }

        public IEnumerable<RelationTypesModel> GetRelationTypes()
        {
            // The lazy map loads a person's types on first request and then reuses them while the
            // cache entry lives. The entry's lifetime argument is 8 * 60 = 480.
            var map = CacheUtil.GetOrCreateCachedItem(RelationTypesCacheId,
                () => new LazyLoadMap<int, IEnumerable<RelationTypesModel>>(personId => objectRelationRepository.GetRelationTypes(personId)), 8 * 60);

            return map.GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Static, so it can be called without an instance; removing the entry forces every
        /// person's types to reload.
        /// </summary>
        public static void InvalidateRelationTypesCache()
        {
            CacheUtil.RemoveItem(RelationTypesCacheId);
        }

        public IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet)
        {
            // Null or empty becomes "0" before it reaches the repository.
            if (string.IsNullOrEmpty(relationTypesToGet))
            {
                relationTypesToGet = "0";
            }
            return objectRelationRepository.GetSeparateRelationTypes(relationTypesToGet);
        }

        public void SetUserRelationTypes(int personId, string relationTypes)
        {
            if (personId <= 0) { throw new ArgumentOutOfRangeException("Parameter personId must be greater than 0"); }

            // Accepts only comma-separated digit runs such as "3,12,7". Spaces, trailing commas
            // and signs fail.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+(,[0-9]+)*$");
            // Null or empty is stored as given and any other non-matching input is ignored without
            // error. The value is written to CurrentUserSettings, and personId is only
            // range-checked.
            if (string.IsNullOrEmpty(relationTypes) || regex.IsMatch(relationTypes))
            {
                CurrentUserSettings.ObjectRelationTypesShown.Value = relationTypes;
            }
        }

        public void CreateOrUpdateType(NodeRelationType model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // A non-directional relation reads the same from both ends, so the end name copies the
            // begin name.
            if (!model.Directional)
            {
                model.EndName = model.BeginName;
            }

            // An id of 0 (the default) means a new type. Any other id updates an existing one.
            if (model.id == default)
            {
                objectRelationRepository.CreateType(model);
            }
            else
            {
                objectRelationRepository.UpdateType(model);
            }
        }

        public NodeRelationType GetTypeById(int id)
        {
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter id must be greater than 0");
            }

            return objectRelationRepository.GetTypeById(id);
        }

        public void DeleteType(int id)
        {
            // A missing type raises InvalidOperationException rather than returning.
            NodeRelationType type = objectRelationRepository.GetTypeById(id) ?? throw new InvalidOperationException($"Object relation type with {nameof(id)}: {id} not found.");

            // Only types with behavior id 1 that are not in use may be deleted. IsTypeUsed is
            // queried only when the behavior id is 1.
            if (type.NodeRelationTypeBehaviorId != 1 || objectRelationRepository.IsTypeUsed(id))
            {
                throw new InvalidOperationException($"Object relation type with {nameof(id)}: {id} cannot be deleted.");
            }

            objectRelationRepository.DeleteType(type);
        }

        public NodeRelation GetById(int id)
        {
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter id must be greater than 0");
            }

            return objectRelationRepository.GetById(id);
        }

        /// <summary>
        /// Uses the same vertex conversion as GetRelations but returns the vertices without the
        /// "nodes" wrapper.
        /// </summary>
        public IEnumerable<LinkDiagramDataVertex> GetObjectsData(int[] objectIds)
        {
            IEnumerable<LinkDiagramObjectModel> vertexes = objectRelationRepository.GetObjectsData(objectIds);
            var relationDataJson = new List<LinkDiagramDataVertex>();
            UrlHelper url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            foreach (var vertex in vertexes)
            {
                relationDataJson.Add(CreateVertex(vertex, url));
            }
            return relationDataJson;
        }
    }
}
