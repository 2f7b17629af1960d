/*
 * One palette entry, stored as blue, green, red, then a reserved byte.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons
{
    public struct RGBQuad
    {
        public byte rgbBlue;
        public byte rgbGreen;
        public byte rgbRed;
        public byte rgbReserved;
    }
}
