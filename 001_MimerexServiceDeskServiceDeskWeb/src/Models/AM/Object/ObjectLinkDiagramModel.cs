/*
 * Builds the relation diagram for one root object and keeps it as a JSON string, next to plain
 * classes shaped as diagram data. The full constructor looks up the root object's name and then
 * calls the relation service. It passes the chosen relation types, the current diagram objects and
 * any expanded or collapsed object id straight through. Json.NET serializes the result into
 * JsonDiagram.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class ObjectLinkDiagramModel
    {
        /// <summary>
        /// Created with every model instance, including ones built by the parameterless
        /// constructor, though only the full constructor uses it.
        /// </summary>
        private IObjectService nodeService = new ObjectService();

        public int ObjectId { get; private set; }
        public string ObjectName { get; private set; }
        public string ChoosenRelationTypes { get; set; }
        public string JsonDiagram { get; private set; }
        public bool Error { get; set; }

        /// <summary>
        /// Leaves ObjectId at 0 and ObjectName and JsonDiagram null, because their setters are
        /// private and nothing here assigns them.
        /// </summary>
        public ObjectLinkDiagramModel()
        {
            Error = false;
        }

        public ObjectLinkDiagramModel(int rootObjectId, string showRelationTypes, string diagramObjects = null, 
            int? expandedObjectId = null, int? collapsedObjectId = null)
        {
            ObjectId = rootObjectId;
            ObjectName = nodeService.GetNodeName(rootObjectId);
            ChoosenRelationTypes = showRelationTypes;
            Error = false;

            JsonDiagram = GenerateDiagram(rootObjectId, showRelationTypes, diagramObjects, expandedObjectId, collapsedObjectId);
        }

        public string GenerateDiagram(int rootObjectId, string showRelationTypes, string diagramObjects = null,
            int? expandedObjectId = null, int? collapsedObjectId = null)
        {
            // Creates a new relation service on every call and changes none of the model's
            // properties, so calling it again returns fresh JSON without updating JsonDiagram.
            return JsonConvert.SerializeObject(((IObjectRelationService)new ObjectRelationService()).GetRelations(rootObjectId, showRelationTypes, diagramObjects, expandedObjectId, collapsedObjectId));
        }
    }

    /// <summary>
    /// Pairs diagram data with a group string; Json.NET writes these public lowercase fields under
    /// exactly these names.
    /// </summary>
    public class LinkDiagramGeneral
    {
        public LinkDiagramData data;
        public string group;

        public LinkDiagramGeneral(LinkDiagramData data, string group)
        {
            this.data = data;
            this.group = group;
        }
    }

    public class LinkDiagramData
    {
        /// <summary>
        /// The id is a string here, while edges refer to their endpoints through the integer source
        /// and target fields.
        /// </summary>
        public string id;
        public string name;

        public LinkDiagramData()
        {
        }
    }

    public class LinkDiagramDataVertex : LinkDiagramData
    {
        public string icon;
        public bool? expandable;
        public string healthClass;
        public string healthTooltip;

        public LinkDiagramDataVertex() : base()
        {

        }
    }

    public class LinkDiagramDataEdge : LinkDiagramData
    {
        public int source;
        public int target;
        public string color;
        public string targetArrowShape;
        public string style;
        public double[] stylePattern;

        public LinkDiagramDataEdge() : base()
        {

        }
    }

    /// <summary>
    /// ObjectId is a string in this model, while LinkDiagramLinkModel refers to its endpoint
    /// objects by int ids.
    /// </summary>
    public class LinkDiagramObjectModel
    {
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public int IconId { get; set; }
        public bool? Expandable { get; set; }
        public int? HealthId { get; set; }
        public string HealthTooltip { get; set; }
    }

    public class LinkDiagramLinkModel
    {
        public int BeginObjectId { get; set; }
        public int EndObjectId { get; set; }
        public string EdgeId { get; set; }
        public string RelationName { get; set; }
        public string LineStyle { get; set; }
        public string LineColor { get; set; }
        public bool Directional { get; set; }
    }
}
