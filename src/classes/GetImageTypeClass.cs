/*
 * Tells an image file's format from its first bytes, not from its extension. GetImageType reads up
 * to eight bytes, which is the length of the longest signature here. It compares them with each
 * signature in a fixed order through StartsWith, and returns the first matching System.Drawing
 * ImageFormat, or null when none matches.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace quadeZa.classes
{
    static class GetImageTypeClass
    {
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] Gif = { 0x47, 0x49, 0x46, 0x38 };
        private static readonly byte[] Bmp = { 0x42, 0x4D };
        private static readonly byte[] TiffIntel = { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] TiffMotorola = { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] Icon = { 0x00, 0x00, 0x01, 0x00 };

        public static ImageFormat GetImageType(string path)
        {
            var header = new byte[8];
            int read;
            using (var stream = File.OpenRead(path))
            {
                read = stream.Read(header, 0, header.Length);
            }
            // Trimming to the bytes actually read keeps the zero-filled rest of the buffer out of
            // the comparison. A 3-byte file yields a 3-byte header, so only the 2- and 3-byte
            // signatures can still match, and an empty file gives null.
            header = header.Take(read).ToArray();

            if (StartsWith(header, Png)) return ImageFormat.Png;
            if (StartsWith(header, Jpeg)) return ImageFormat.Jpeg;
            if (StartsWith(header, Gif)) return ImageFormat.Gif;
            if (StartsWith(header, Bmp)) return ImageFormat.Bmp;
            if (StartsWith(header, TiffIntel) || StartsWith(header, TiffMotorola)) return ImageFormat.Tiff;
            if (StartsWith(header, Icon)) return ImageFormat.Icon;
            return null;
        }

        /// <summary>
        /// True only when the header is at least as long as the signature and its first bytes equal
        /// it, so a short header gives false instead of throwing.
        /// </summary>
        private static bool StartsWith(byte[] header, byte[] magic)
        {
            return header.Length >= magic.Length && header.Take(magic.Length).SequenceEqual(magic);
        }
    }
}
