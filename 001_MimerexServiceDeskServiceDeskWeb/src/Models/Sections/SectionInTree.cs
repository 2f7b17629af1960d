/*
 * Plain data for one node of the sections tree, with no logic. The lowercase member names are kept
 * as they stand, and nullable members stay null when no value is set.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public partial class SectionInTree
    {
		public SectionInTree() { }

		public int id { get; set; }

		public string icon { get; set; }

		public bool isParent { get; set; }

		public string color { get; set; }

		public int? targetSectionId { get; set; }

		public bool sectionRemoved { get; set; }

		public int? pId { get; set; }

		public bool drop { get; set; }

		public string name { get; set; }

		public int? tileType { get; set; }

		public bool isFolder { get; set; }

		public int? defaultTemplateId { get; set; }

		public string sHdSectionNewHdTicketUrl { get; set; }

		public bool homePage { get; set; }
		public bool showMore { get; set; }
    }
}
