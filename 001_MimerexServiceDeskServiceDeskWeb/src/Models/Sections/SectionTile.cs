/*
 * Holds one section tile's settings as plain mutable properties, with no logic or validation.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public class SectionTile
    {

        /// <summary>
        /// Leaves strings null, both flags false and tileType zero until callers set them.
        /// </summary>
        public SectionTile()
        {

        }

        public string tile { get; set; }
        public bool isShortcut { get; set; }
        public bool isRemoved { get; set; }

        public int tileType { get; set; }

        public string color { get; set; }

        public string name { get; set; }
        
    }
}
