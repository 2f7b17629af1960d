namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// A custom view (a page of a custom application shown as a tab) of a ticket.
    /// </summary>
    public class CustomViewDesc
    {
        public int id { get; set; }
        public string name { get; set; }
        public string Url { get; set; }
    }
}
