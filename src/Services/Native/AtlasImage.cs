using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services.Native
{
    /// <summary>
    /// A UI texture atlas held as top-down BGRA pixels. Sprites are replaced in place at the
    /// coordinates that the atlas's xml describes.
    ///
    /// The atlas can be read from DDS (through DdsTexture) or from any picture that WPF decodes.
    /// </summary>
    internal sealed class AtlasImage
    {
        private readonly byte[] _pixels; // B,G,R,A, top row first, Width * Height * 4

        public int Width { get; private set; }
        public int Height { get; private set; }

        private AtlasImage(byte[] pixels, int width, int height)
        {
            _pixels = pixels;
            Width = width;
            Height = height;
        }

        /// <summary>Reads the texture in whatever form it is stored: DDS or an ordinary picture.</summary>
        public static AtlasImage Load(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                throw new InvalidDataException("atlas file is empty");

            if (DdsTexture.LooksLikeDds(raw))
            {
                int width, height;
                return new AtlasImage(DdsTexture.Decode(raw, out width, out height), width, height);
            }

            // BitmapFrame reads the file as it is and never resamples it. Passing a size or a DPI
            // to BitmapDecoder would scale the image.
            var frame = new FormatConvertedBitmap(Decode(raw), System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var stride = frame.PixelWidth * 4;
            var pixels = new byte[stride * frame.PixelHeight];
            frame.CopyPixels(pixels, stride, 0);
            return new AtlasImage(pixels, frame.PixelWidth, frame.PixelHeight);
        }

        /// <summary>
        /// Writes a sprite back over the texture in place.
        ///
        /// The sprite must already be the same size as its place in the atlas.
        /// </summary>
        public void Replace(Sprite sprite, byte[] source, int sourceWidth, int sourceHeight)
        {
            if (sourceWidth != sprite.Width || sourceHeight != sprite.Height)
                throw new InvalidDataException(
                    "sprite is " + sourceWidth + "x" + sourceHeight
                    + " but its place in the atlas is " + sprite.Width + "x" + sprite.Height);

            if (sprite.X < 0 || sprite.Y < 0
                || sprite.X + sprite.Width > Width || sprite.Y + sprite.Height > Height)
                throw new InvalidDataException(
                    "sprite at " + sprite.X + "," + sprite.Y + " (" + sprite.Width + "x"
                    + sprite.Height + ") falls outside a " + Width + "x" + Height + " atlas");

            for (var row = 0; row < sprite.Height; row++)
                Buffer.BlockCopy(source, row * sourceWidth * 4, _pixels,
                    ((sprite.Y + row) * Width + sprite.X) * 4, sourceWidth * 4);
        }

        /// <summary>
        /// A picture as top-down BGRA, for use as a sprite in the atlas.
        /// </summary>
        public static byte[] LoadSprite(byte[] raw, out int width, out int height)
        {
            // A sprite may arrive as an ordinary picture or as DDS.
            var imageSource = DdsTexture.LooksLikeDds(raw) ? null : Decode(raw);
            if (imageSource == null)
            {
                return DdsTexture.Decode(raw, out width, out height);
            }

            var frame = new FormatConvertedBitmap(imageSource, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            width = frame.PixelWidth;
            height = frame.PixelHeight;
            var stride = width * 4;
            var pixels = new byte[stride * height];
            frame.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        /// <summary>
        /// Encodes the current pixels as PNG, for a preview.
        /// </summary>
        public byte[] ToPng()
        {
            var frame = BitmapSource.Create(
                Width, Height,
                96, 96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                _pixels,
                Width * 4);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Where each part sits on the atlas, keyed by its name.
        ///
        /// Read from the SubTexture elements of the xml that goes with the atlas, whose name and
        /// coordinates are child elements or attributes.
        /// </summary>
        public static Dictionary<string, Sprite> ReadCoordinates(byte[] xml)
        {
            var result = new Dictionary<string, Sprite>(StringComparer.Ordinal);
            if (xml == null || xml.Length == 0)
                return result;

            XDocument document;
            using (var reader = new MemoryStream(xml))
            {
                document = XDocument.Load(reader);
            }

            if (document.Root == null)
                return result;

            foreach (var node in document.Root.Elements("SubTexture"))
            {
                var name = Text(node, "name");
                int x, y, width, height;
                if (string.IsNullOrEmpty(name)
                    || !TryNumber(node, "x", out x) || !TryNumber(node, "y", out y)
                    || !TryNumber(node, "width", out width) || !TryNumber(node, "height", out height))
                    continue;

                result[name] = new Sprite { X = x, Y = y, Width = width, Height = height };
            }

            return result;
        }

        /// <summary>
        /// Decodes any picture that WPF understands.
        /// </summary>
        private static BitmapSource Decode(byte[] raw)
        {
            using (var input = new MemoryStream(raw))
            {
                return BitmapFrame.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private static string Text(XElement parent, string name)
        {
            var element = parent.Element(name);
            return element == null ? ((string)parent.Attribute(name))?.Trim() : element.Value.Trim();
        }

        private static bool TryNumber(XElement parent, string name, out int value)
        {
            value = 0;
            var raw = Text(parent, name);
            return !string.IsNullOrEmpty(raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        internal struct Sprite
        {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }
    }
}
