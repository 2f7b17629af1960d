/*
 * Manages asset icons stored as bitmap data plus an optional SVG, and converts between the stored
 * form and standalone BMP files. On save, CreateOrUpdate removes the BMP file header from an
 * uploaded bitmap and corrects the info header's image size, so stored data begins with the info
 * header. On read, ConvertToBmpIcon puts a freshly computed file header back in front, which
 * GetById, GetByIds and Download use when a real BMP file is needed. RawSerialize and
 * RawDeserialize copy the header structs to and from byte arrays through unmanaged memory.
 * Download gives duplicate names unique names and zips one SVG and one BMP per icon.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class IconService : IIconService
    {
        public IIconRepository iconRepository = new IconRepository();

        /// <summary>
        /// Ids above 1 go to the update path, and any other id creates a new icon; only the create
        /// path requires a description and bitmap data.
        /// </summary>
        public int CreateOrUpdate(tblIcon icon)
        {
            if (icon == null)
            {
                throw new ArgumentNullException("Parameter icon is not set.");
            }

            // The uploaded bytes are expected to be a complete BMP file; the file header is
            // dropped and biSizeImage is recomputed from what remains after the info header. With
            // a 14-byte file header and a 40-byte info header, a 1078-byte upload yields a
            // 1064-byte stored array whose biSizeImage is 1024.
            if (icon.oleIcon.Length > 0)
            {
                int bfhSize = Marshal.SizeOf(typeof(BitmapFileHeader));
                var temp = new byte[icon.oleIcon.Length - bfhSize];

                var bihSize = Marshal.SizeOf(typeof(BitmapInfoHeader));
                var infoHeader = (BitmapInfoHeader)RawDeserialize(icon.oleIcon, bfhSize, typeof(BitmapInfoHeader));
                infoHeader.biSizeImage = (uint)(temp.Length - bihSize);
                var rawData = RawSerialize(infoHeader);

                Array.Copy(rawData, 0, temp, 0, rawData.Length);
                Array.Copy(icon.oleIcon, bfhSize + bihSize, temp, bihSize, temp.Length - bihSize);

                icon.oleIcon = temp;
            }

            if (icon.intIconId > 1)
            {
                var dbIcon = iconRepository.GetById(icon.intIconId);

                // Only non-empty incoming values overwrite the stored icon, so a partial update
                // keeps the existing bitmap, SVG or description.
                if (icon.oleIcon.Length > 0)
                {
                    dbIcon.oleIcon = icon.oleIcon;
                }
                if (icon.Svg.Length > 0)
                {
                    dbIcon.Svg = icon.Svg;
                }
                if (!string.IsNullOrEmpty(icon.txtDesc))
                {
                    dbIcon.txtDesc = icon.txtDesc;
                }
                iconRepository.Update(dbIcon);
                return icon.intIconId;
            }

            if (string.IsNullOrEmpty(icon.txtDesc))
                throw new ArgumentNullException("Parameter txtDesc is not set.");

            if (icon.oleIcon.Length == 0)
                throw new ArgumentNullException("Parameter oleIcon is not set.");

            icon.intIconId = iconRepository.Create(icon);
            return icon.intIconId;
        }

        /// <summary>
        /// Flattens any image the ImageConverter can read onto a white 24-bit canvas of the same
        /// size, so transparent areas become white, and returns it encoded as BMP.
        /// </summary>
        public byte[] EditIconAfterConversion(byte[] icon)
        {
            Bitmap bm = (Bitmap)(new ImageConverter().ConvertFrom(icon));
            var destImage = new Bitmap(bm.Width, bm.Height, PixelFormat.Format24bppRgb);

            using (var ms = new MemoryStream())
            {
                using (var grD = Graphics.FromImage(destImage))
                {
                    grD.Clear(Color.White);
                    grD.DrawImage(bm, new Rectangle(0, 0, destImage.Width, destImage.Height));
                }
                destImage.Save(ms, ImageFormat.Bmp);
                return ms.ToArray();
            }
        }

        public void Delete(IEnumerable<int> iconsIds)
        {
            if (iconsIds == null || !iconsIds.Any())
            {
                throw new ArgumentNullException("Parameter iconsIds is not set or has zero elements");
            }

            this.iconRepository.Delete(iconsIds);
        }

        public byte[] Download(IEnumerable<int> ids)
        {
            // showBmp is true so each oleIcon already has a file header and can be written as a
            // standalone .bmp entry.
            var icons = GetByIds(ids, true).ToList();

            var existingNames = icons.Select(x => x.txtDesc);

            // Yields each name once for every extra occurrence; the second pass over a name finds
            // nothing left to rename because earlier passes already changed those entries.
            var duplicateNames = existingNames.GroupBy(s => s)
                .SelectMany(grp => grp.Skip(1));

            foreach (string duplicateName in duplicateNames)
            {
                int counter = 2;
                // The first icon keeps its name and later ones get _2, _3 and so on; three icons
                // named "Pump" become "Pump", "Pump_2" and "Pump_3". If a generated name already
                // exists, a random four-digit suffix is tried until it is unique.
                foreach (tblIcon icon in icons.Where(x => x.txtDesc == duplicateName).Skip(1))
                {
                    string newName = string.Format("{0}_{1}", icon.txtDesc, counter);
                    while (icons.Any(x => x.txtDesc == newName))
                    {
                        newName = icon.txtDesc + "_" + new Random().Next(0, 9999).ToString("D4");
                    }
                    icon.txtDesc = newName;
                    counter++;
                }
            }

            using (MemoryStream mstream = new MemoryStream())
            {
                // The archive leaves the stream open, so the buffer can still be read after
                // disposal has written the zip's central directory.
                using (var archive = new ZipArchive(mstream, ZipArchiveMode.Create, true))
                {
                    foreach (var icon in icons)
                    {

                        // Icons without SVG data get the application's default object icon under
                        // their own name, so every icon has both an .svg and a .bmp entry.
                        if (icon.Svg == null)
                        {
                            archive.CreateEntryFromFile(HostingEnvironment.MapPath("~/Content/img/defaultObjectIcon.svg"), icon.txtDesc + ".svg");
                        }
                        else
                        {
                            using (var svgStream = archive.CreateEntry(icon.txtDesc + ".svg").Open())
                            {
                                svgStream.Write(icon.Svg, 0, icon.Svg.Length);
                            }
                        }

                        using (var bmpStream = archive.CreateEntry(icon.txtDesc + ".bmp").Open())
                        {
                            bmpStream.Write(icon.oleIcon, 0, icon.oleIcon.Length);
                        }
                    }
                }
                return mstream.ToArray();
            }
        }

        public tblIcon GetById(int iconId, bool showBmp = false)
        {
            if (iconId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter iconId must be greater than 0");
            }

            var icon = iconRepository.GetById(iconId);
            // Stored data has no file header, so it is added here only when the caller needs a BMP
            // file.
            if (showBmp)
            {
                icon.oleIcon = ConvertToBmpIcon(icon.oleIcon);
            }
            return icon;
        }

        public IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds, bool showBmp = false)
        {
            if (iconsIds == null || !iconsIds.Any())
            {
                throw new ArgumentNullException("Parameter iconsIds is not set or has zero elements");
            }

            var icons = iconRepository.GetByIds(iconsIds);
            if (showBmp)
            {
                foreach (var icon in icons)
                {
                    icon.oleIcon = ConvertToBmpIcon(icon.oleIcon);
                }
            }
            return icons;
        }

        public tblIcon GetByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("Parameter name is not set or is empty");
            }

            return iconRepository.GetByName(name);
        }

        public tblIcon GetSystemByUid(int iconUid)
        {
            if (iconUid <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter iconUid must be greater than 0");
            }

            return this.iconRepository.GetSystemByUid(iconUid);
        }

        /// <summary>
        /// Expects data that starts with the info header, as CreateOrUpdate stores it, and returns
        /// a new array with a file header prepended. Bit depths of 8 or less get a palette of
        /// 2^bits entries, e.g. 256 for 8 bits.
        /// </summary>
        private byte[] ConvertToBmpIcon(byte[] dbData)
        {
            var infoHeader = (BitmapInfoHeader)RawDeserialize(dbData, 0, typeof(BitmapInfoHeader));

            int numberOfColors;

            if (infoHeader.biBitCount <= 8)
            {
                numberOfColors = 1 << infoHeader.biBitCount;
            }
            else
            {
                if (infoHeader.biBitCount == 24)
                {
                    numberOfColors = 3;
                }
                else
                {
                    numberOfColors = 3;
                }
            }

            BitmapFileHeader fileHeader = new BitmapFileHeader();
            RGBQuad rgbquad = new RGBQuad();

            fileHeader.bfType = 19778;
            fileHeader.bfSize = (uint)(Marshal.SizeOf(fileHeader) + dbData.Length);
            // Integer division gives bytes per pixel; exactly 3 means the pixels follow the
            // headers directly, otherwise the pixel offset also skips the palette. An 8-bit 16x16
            // image with biSizeImage 256 gives 1, so the offset includes 256 RGBQuad entries.
            if (infoHeader.biSizeImage / infoHeader.biWidth / infoHeader.biHeight == 3)
            {
                fileHeader.bfOffBits = (uint)(Marshal.SizeOf(fileHeader) + Marshal.SizeOf(infoHeader));
            }
            else
            {
                fileHeader.bfOffBits = (uint)(Marshal.SizeOf(fileHeader) +
                                              Marshal.SizeOf(infoHeader) +
                                              numberOfColors * Marshal.SizeOf(rgbquad));
            }
            var rdata = RawSerialize(fileHeader);

            return rdata.Concat(dbData).ToArray();
        }

        /// <summary>
        /// Returns null when the struct is larger than the whole array; the unmanaged buffer is
        /// freed after the struct is read.
        /// </summary>
        private object RawDeserialize(byte[] rawData, int position, Type anyType)
        {
            int rawsize = Marshal.SizeOf(anyType);
            if (rawsize > rawData.Length)
                return null;

            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawData, position, buffer, rawsize);
            object retobj = Marshal.PtrToStructure(buffer, anyType);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }

        private byte[] RawSerialize(object anything)
        {
            int rawSize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawDatas = new byte[rawSize];
            Marshal.Copy(buffer, rawDatas, 0, rawSize);
            Marshal.FreeHGlobal(buffer);
            return rawDatas;
        }

        /// <summary>
        /// Each suggestion is stamped with the current object-icon cache value before being
        /// returned.
        /// </summary>
        public async Task<IEnumerable<SuggestIconModel>> SuggestIconAsync(string query, CancellationToken token)
        {
            var result = await this.iconRepository.SuggestIconAsync(query, token);
            foreach (var icon in result)
                icon.Cache = Infrastructure.CacheParams.ObjectIcons.Value;

            return result;
        }
    }
}
