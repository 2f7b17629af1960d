/*
 * Mirrors the BMP file header; Pack = 1 keeps its five fields at 14 bytes, with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BitmapFileHeader
    {
        public UInt16 bfType;
        public UInt32 bfSize;
        public UInt16 bfReserved1;
        public UInt16 bfReserved2;
        public UInt32 bfOffBits;
    };
}
