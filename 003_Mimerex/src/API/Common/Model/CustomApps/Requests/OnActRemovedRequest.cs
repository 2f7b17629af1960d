namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// Tells the custom applications that the person removed the act.
    /// </summary>
    public class OnActRemovedRequest
    {
        public int ActId { get; set; }
        public int PersonId { get; set; }
    }
}
