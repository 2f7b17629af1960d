/*
 * Turns image bytes into a square JPEG thumbnail. The longer side is trimmed equally from both
 * ends to leave a centered square, which is then scaled to the requested edge length and encoded
 * at JPEG quality 70. The byte-array overload wraps the bytes in a stream and delegates to the
 * stream overload.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class ImageHelper
    {
        public static Stream ResizeAndCrop(byte[] original, int size)
        {
            return ResizeAndCrop(new MemoryStream(original), size);
        }

        //https://stackoverflow.com/questions/1959101/how-to-decrease-the-quality-of-a-saved-bitmap-image
        public static Stream ResizeAndCrop(MemoryStream original, int size)
        {
            Bitmap bit = (Bitmap)Image.FromStream(original);

            if (bit == null)
                return null;

            // A positive value means a portrait image, a negative one a landscape image, and zero
            // a square image that is not cropped. For example, 400x600 gives 200, so rows 100 to
            // 499 are kept as a 400x400 square.
            int heigth = bit.Height - bit.Width;

            if (heigth > 0)
            {
                bit = bit.Clone(new System.Drawing.Rectangle(0, heigth / 2, bit.Width, bit.Height - heigth), bit.PixelFormat);
            }
            else if (heigth < 0)
            {
                // For example, 600x400 gives -200, so the crop starts at x=100 with width 400.
                bit = bit.Clone(new System.Drawing.Rectangle(Math.Abs(heigth) / 2, 0, bit.Width - Math.Abs(heigth), bit.Height), bit.PixelFormat);
            }

            Bitmap b = new Bitmap(size, size);

            // Copies the source DPI so the output's resolution metadata matches the input.
            b.SetResolution(bit.HorizontalResolution, bit.VerticalResolution);


            using (Graphics g = Graphics.FromImage(b))
            {
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;

                g.DrawImage(bit, 0, 0, b.Width, b.Height);
            }

            EncoderParameter qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L);

            // First throws if no encoder with the JPEG MIME type is registered.
            ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().First(ci => ci.MimeType.ToLower() == "image/jpeg");

            EncoderParameters encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;

            MemoryStream imageStream = new MemoryStream();

            b.Save(imageStream, jpegCodec, encoderParams);
            // The stream is rewound because Save leaves it at the end, and a caller would
            // otherwise read nothing.
            imageStream.Position = 0;
            return imageStream;
        }

    }
}
