namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>An object (a tblNode row) with the name of its class in the person's language.</summary>
    public class Node : tblNode
    {
        public virtual string LocalizedClassName { get; set; }
    }
}
