/*
 * Turns object relations into link-diagram data and manages relation types and per-user relation
 * settings. GetRelations asks the repository for nodes and edges. It maps each node to a vertex
 * with an icon URL and optional health display, maps each edge through RelationSetup, and returns
 * one list tagged nodes or edges. Relation types are cached per person inside one shared cache
 * entry, which InvalidateRelationTypesCache clears as a whole.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public class ObjectRelationService : IObjectRelationService
    {
        /// <summary>
        /// Shared cache key; GetRelationTypes and InvalidateRelationTypesCache must use the same
        /// value.
        /// </summary>
        private const string RelationTypesCacheId = "ObjectRelationTypes";

        public IObjectRelationRepository objectRelationRepository = new ObjectRelationRepository();

        public IEnumerable<LinkDiagramGeneral> GetRelations(int rootObjectId, string showRelationTypeIds, string diagramObjectIds = null, int? expandedObjectId = null, int? collapsedObjectId = null)
        {
            if (rootObjectId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter rootObjectId must be greater than 0");
            }

            (IEnumerable<LinkDiagramObjectModel> nodes, IEnumerable<LinkDiagramLinkModel> edges) = objectRelationRepository.GetRelations(rootObjectId, showRelationTypeIds, diagramObjectIds, expandedObjectId, collapsedObjectId);

            var data = new List<LinkDiagramGeneral>();

            // Reads HttpContext.Current, so this method needs an active web request and fails
            // outside one.
            var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);

            // All nodes are added before any edge, so every "nodes" entry precedes the "edges"
            // entries in the returned list.
            foreach (var node in nodes)
            {
                var obj = new LinkDiagramDataVertex
                {
                    id = node.ObjectId,
                    name = node.ObjectName,
                    expandable = node.Expandable,
                    icon = urlHelper.DefaultAction("Icon", "Object", new { id = node.IconId, cacheParam = CacheParams.ObjectIcons.Value })
                };
                if (node.HealthId != null)
                {
                    var health = new ObjectHealthViewModel((int)node.HealthId, node.HealthTooltip);
                    obj.healthClass = health.IconClass;
                    obj.healthTooltip = health.Tooltip;
                }

                data.Add(new LinkDiagramGeneral(obj, "nodes"));
            }

            foreach (var edge in edges)
            {
                data.Add(new LinkDiagramGeneral(RelationSetup(edge), "edges"));
            }

            return data;
        }

        /// <summary>
        /// Maps stored line settings to diagram styles. A missing color falls back to #50504f, and
        /// directional relations get a triangle arrow at the target. Dashed and dotted lines both
        /// use style dashed but differ in pattern: dotted gives [0.2, 3], while dashed and solid
        /// both get [6, 3].
        /// </summary>
        private LinkDiagramDataEdge RelationSetup(LinkDiagramLinkModel edge)
        {
            return new LinkDiagramDataEdge()
            {
                id = edge.EdgeId,
                name = edge.RelationName,
                source = edge.BeginObjectId,
                target = edge.EndObjectId,
                color = edge.LineColor ?? "#50504f",
                targetArrowShape = edge.Directional ? "triangle" : "none",
                style = edge.LineStyle == "dashed" || edge.LineStyle == "dotted" ? "dashed" : "solid",
                stylePattern = (edge.LineStyle == "dotted") ? new double[] { 0.2, 3 } : new double[] { 6, 3 }
            };
        }

        public LinkDiagramDataEdge GetDiagramLinkById(int relationId)
        {
            var relation = objectRelationRepository.GetDiagramLinkById(relationId);

            return RelationSetup(relation);
        }

        public IEnumerable<RelationTypesModel> GetRelationTypes()
        {
            // One cache entry holds a LazyLoadMap keyed by person id, created on first use with
            // 240 passed to CacheUtil. Each person's list is loaded from the repository on that
            // person's first request and reused afterwards.
            LazyLoadMap<int, IEnumerable<RelationTypesModel>> cached = CacheUtil.GetOrCreateCachedItem(RelationTypesCacheId, () =>
            {
                return new LazyLoadMap<int, IEnumerable<RelationTypesModel>>(personId =>
                    objectRelationRepository.GetRelationTypes(personId));
            }, 240);
            return cached.GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Removing the entry drops every person's list, so the next GetRelationTypes call builds a
        /// new map and reloads.
        /// </summary>
        public static void InvalidateRelationTypesCache()
        {
            CacheUtil.RemoveItem(RelationTypesCacheId);
        }

        public IEnumerable<RelationTypesDropdownModel> GetSeparateRelationTypes(string relationTypesToGet)
        {
            // Null or empty input is replaced by "0" before it reaches the repository.
            if (String.IsNullOrEmpty(relationTypesToGet))
            {
                relationTypesToGet = "0";
            }

            return objectRelationRepository.GetSeparateRelationTypes(relationTypesToGet);
        }

        public void SetUserRelationTypes(int personId, string relationTypes)
        {
            if (personId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter personId must be greater than 0");
            }
            
            // Matches only comma-separated digits with no spaces, such as 3,12,7; input like "3,
            // 7" or "3," fails.
            Regex regex = new Regex(@"^[0-9]+(,[0-9]+)*$");
            // Null or empty is stored as given, while a value that fails the pattern is ignored
            // without an error and leaves the previous setting in place.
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

            // For a non-directional type, the end name is overwritten with the begin name before
            // saving.
            if (!model.Directional)
            {
                model.EndName = model.BeginName;
            }

            if (model.id == 0)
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
            var model = objectRelationRepository.GetTypeById(id);
            if (model == null)
            {
                throw new InvalidOperationException(string.Format("Object relation type with {0}: {1} not found.", nameof(id), id));
            }

            // Only a type whose NodeRelationTypeBehaviorId is 1 and which the repository reports
            // as unused can be deleted; anything else throws.
            if (model.NodeRelationTypeBehaviorId != 1 || objectRelationRepository.IsTypeUsed(id))
            {
                throw new InvalidOperationException(string.Format("Object relation type with {0}: {1} cannot be deleted.", nameof(id), id));
            }
            objectRelationRepository.DeleteType(model);
        }

        public NodeRelation GetById(int id)
        {
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter id must be greater than 0");
            }

            return objectRelationRepository.GetById(id);
        }
    }
}
