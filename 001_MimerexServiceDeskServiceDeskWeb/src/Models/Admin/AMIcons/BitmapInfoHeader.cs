/*
 * Mirrors the BMP info header; its eleven fields total 40 bytes, each on natural alignment, so no
 * padding appears without a packing attribute.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons
{
    public struct BitmapInfoHeader
    {
        public UInt32 biSize;
        public Int32 biWidth;
        public Int32 biHeight;
        public UInt16 biPlanes;
        public UInt16 biBitCount;
        public UInt32 biCompression;
        public UInt32 biSizeImage;
        public Int32 biXPelsPerMeter;
        public Int32 biYPelsPerMeter;
        public UInt32 biClrUsed;
        public UInt32 biClrImportant;
    }
}
