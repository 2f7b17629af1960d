/*
 * Plain data holders for a diagram: a vertex has an Id and Name, an edge a source and target id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class DiagramVertex
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DiagramEdge
    {
        public int SourceId { get; set; }
        public int TargetId { get; set; }
    }
}
