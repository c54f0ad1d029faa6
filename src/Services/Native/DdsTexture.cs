using System;
using System.IO;

namespace Calvomex.ModManager.Services.Native
{
    /// <summary>
    /// Reads DDS textures into top-down BGRA pixels. WPF has no DDS decoder of its own.
    ///
    /// Only uncompressed 32-bit and the DXT1/DXT3/DXT5 layouts are handled. Any other layout
    /// stops with a reason instead of producing a garbled image.
    /// </summary>
    internal static class DdsTexture
    {
        private const uint Magic = 0x20534444; // "DDS "
        private const int HeaderBytes = 124;   // header size field always reads 124
        private const int PixelDataStart = 128;

        private const uint FourCcDxt1 = 0x31545844;
        private const uint FourCcDxt3 = 0x33545844;
        private const uint FourCcDxt5 = 0x35545844;
        private const uint FourCcDx10 = 0x30315844;

        private const uint PixelFlagAlpha = 0x1;
        private const uint PixelFlagFourCc = 0x4;
        private const uint PixelFlagRgb = 0x40;

        /// <summary>True only for a real DDS header, not merely for the file extension it came with.</summary>
        public static bool LooksLikeDds(byte[] raw)
        {
            return raw != null && raw.Length >= 4 && BitConverter.ToUInt32(raw, 0) == Magic;
        }

        /// <summary>
        /// The texture as top-down BGRA, 4 bytes per pixel.
        /// </summary>
        public static byte[] Decode(byte[] raw, out int width, out int height)
        {
            if (!LooksLikeDds(raw))
                throw new InvalidDataException("not a DDS file");

            if (raw.Length < PixelDataStart)
                throw new InvalidDataException("DDS is truncated: header does not fit");

            var headerSize = BitConverter.ToUInt32(raw, 4);
            if (headerSize != HeaderBytes)
                throw new InvalidDataException("unexpected DDS header size " + headerSize);

            height = (int)BitConverter.ToUInt32(raw, 12);
            width = (int)BitConverter.ToUInt32(raw, 16);
            if (width <= 0 || height <= 0)
                throw new InvalidDataException("DDS declares " + width + "x" + height);

            var flags = BitConverter.ToUInt32(raw, 80);
            var fourCc = BitConverter.ToUInt32(raw, 84);
            var bitCount = (int)BitConverter.ToUInt32(raw, 88);

            // The declared size is checked against the data that follows before any pixels are
            // allocated. Every layout read here stores at least 8 bytes per 4x4 block.
            var pixelBytes = (long)width * height * 4;
            if (pixelBytes > int.MaxValue)
                throw new InvalidDataException("DDS declares " + width + "x" + height + ", too large to decode");
            Require(raw, PixelDataStart, ((width + 3L) / 4) * ((height + 3L) / 4) * 8,
                "a " + width + "x" + height + " texture");

            var pixels = new byte[(int)pixelBytes];

            if ((flags & PixelFlagFourCc) != 0)
            {
                switch (fourCc)
                {
                    case FourCcDxt1:
                        DecodeDxt1(raw, PixelDataStart, width, height, pixels);
                        return pixels;
                    case FourCcDxt3:
                    case FourCcDxt5:
                        DecodeDxtWithAlpha(raw, PixelDataStart, width, height, pixels,
                            fourCc == FourCcDxt5);
                        return pixels;
                    case FourCcDx10:
                        throw new InvalidDataException(
                            "DDS uses the DX10 header, which this decoder does not read");
                    default:
                        throw new InvalidDataException(
                            "unsupported DDS compression " + FourCcName(fourCc));
                }
            }

            if ((flags & PixelFlagRgb) != 0 && bitCount == 32)
            {
                DecodeUncompressed32(raw, PixelDataStart, width, height, pixels);
                return pixels;
            }

            throw new InvalidDataException(
                "unsupported DDS pixel format (flags=0x" + flags.ToString("x")
                + ", bits=" + bitCount + ")");
        }

        private static void DecodeDxt1(byte[] raw, int start, int width, int height, byte[] pixels)
        {
            var colors = new byte[16];
            var blocksX = (width + 3) / 4;
            var blocksY = (height + 3) / 4;
            Require(raw, start, (long)blocksX * blocksY * 8, "DXT1");

            for (var blockY = 0; blockY < blocksY; blockY++)
            {
                for (var blockX = 0; blockX < blocksX; blockX++)
                {
                    var offset = start + (blockY * blocksX + blockX) * 8;
                    var fourColour = BuildColors(raw, offset, colors);
                    var indices = BitConverter.ToUInt32(raw, offset + 4);

                    for (var inner = 0; inner < 16; inner++)
                    {
                        var index = (int)((indices >> (inner * 2)) & 3);

                        // In three colour mode, index 3 is transparent (one-bit alpha).
                        // In four colour mode it is the fourth colour, like the others.
                        var transparent = !fourColour && index == 3;
                        Place(pixels, width, height, blockX, blockY, inner, colors, index,
                            transparent ? (byte)0 : (byte)255);
                    }
                }
            }
        }

        private static void DecodeDxtWithAlpha(byte[] raw, int start, int width, int height,
            byte[] pixels, bool interpolatedAlpha)
        {
            var colors = new byte[16];
            var alpha = new byte[8];
            var blocksX = (width + 3) / 4;
            var blocksY = (height + 3) / 4;
            Require(raw, start, (long)blocksX * blocksY * 16, "DXT3/DXT5");

            for (var blockY = 0; blockY < blocksY; blockY++)
            {
                for (var blockX = 0; blockX < blocksX; blockX++)
                {
                    var offset = start + (blockY * blocksX + blockX) * 16;
                    ulong alphaBits = 0;
                    uint colorBits;

                    if (interpolatedAlpha)
                    {
                        BuildAlpha(raw[offset], raw[offset + 1], alpha);
                        for (var i = 0; i < 6; i++)
                            alphaBits |= (ulong)raw[offset + 2 + i] << (i * 8);
                    }

                    BuildColors(raw, offset + 8, colors, true);
                    colorBits = BitConverter.ToUInt32(raw, offset + 12);

                    for (var inner = 0; inner < 16; inner++)
                    {
                        byte alphaValue;
                        if (interpolatedAlpha)
                        {
                            alphaValue = alpha[(int)((alphaBits >> (inner * 3)) & 7)];
                        }
                        else
                        {
                            // Four bit explicit alpha, doubled up (0xF becomes 0xFF, not 0xF0)
                            var packed = raw[offset + inner / 2];
                            var nibble = (inner & 1) == 0 ? packed & 0xF : packed >> 4;
                            alphaValue = (byte)(nibble * 17);
                        }

                        var index = (int)((colorBits >> (inner * 2)) & 3);
                        Place(pixels, width, height, blockX, blockY, inner, colors, index, alphaValue);
                    }
                }
            }
        }

        private static void DecodeUncompressed32(byte[] raw, int start, int width, int height, byte[] pixels)
        {
            Require(raw, start, (long)width * height * 4, "uncompressed 32-bit");
            // A red mask of 0xFF and a blue mask of 0xFF0000 mean the bytes are stored R,G,B,A,
            // so red and blue are swapped. Any other layout is taken to be B,G,R,A. Without the
            // alpha flag the fourth byte is padding and every pixel is opaque.
            var straight = BitConverter.ToUInt32(raw, 92) == 0xFF
                && BitConverter.ToUInt32(raw, 100) == 0xFF0000;
            var hasAlpha = (BitConverter.ToUInt32(raw, 80) & PixelFlagAlpha) != 0;

            for (var i = 0; i < width * height; i++)
            {
                var source = start + i * 4;
                var target = i * 4;

                if (straight)
                {
                    pixels[target] = raw[source + 2];     // B
                    pixels[target + 1] = raw[source + 1]; // G
                    pixels[target + 2] = raw[source];     // R
                }
                else
                {
                    pixels[target] = raw[source];         // B
                    pixels[target + 1] = raw[source + 1]; // G
                    pixels[target + 2] = raw[source + 2]; // R
                }
                pixels[target + 3] = hasAlpha ? raw[source + 3] : (byte)255; // A
            }
        }

        /// <summary>
        /// Expands the two endpoint colours into a palette of four entries.
        /// Returns whether the block uses four colour mode. Otherwise it uses three colours
        /// plus transparent black. DXT3/DXT5 colour blocks always use four colours.
        /// </summary>
        private static bool BuildColors(byte[] raw, int offset, byte[] colors, bool alwaysFour = false)
        {
            var a = BitConverter.ToUInt16(raw, offset);
            var b = BitConverter.ToUInt16(raw, offset + 2);

            Rgb565(a, colors, 0);
            Rgb565(b, colors, 4);

            if (a > b || alwaysFour)
            {
                for (var channel = 0; channel < 3; channel++)
                {
                    colors[8 + channel] = (byte)((2 * colors[channel] + colors[4 + channel] + 1) / 3);
                    colors[12 + channel] = (byte)((colors[channel] + 2 * colors[4 + channel] + 1) / 3);
                }
                return true;
            }

            for (var channel = 0; channel < 3; channel++)
            {
                colors[8 + channel] = (byte)((colors[channel] + colors[4 + channel]) / 2);
                colors[12 + channel] = 0;
            }
            return false;
        }

        private static void BuildAlpha(byte first, byte second, byte[] alpha)
        {
            alpha[0] = first;
            alpha[1] = second;

            if (first > second)
            {
                for (var i = 1; i < 7; i++)
                    alpha[i + 1] = (byte)(((7 - i) * first + i * second) / 7);
            }
            else
            {
                for (var i = 1; i < 5; i++)
                    alpha[i + 1] = (byte)(((5 - i) * first + i * second) / 5);
                alpha[6] = 0;
                alpha[7] = 255;
            }
        }

        private static void Rgb565(ushort packed, byte[] colors, int at)
        {
            var red = (packed >> 11) & 0x1F;
            var green = (packed >> 5) & 0x3F;
            var blue = packed & 0x1F;

            colors[at] = (byte)((blue << 3) | (blue >> 2));
            colors[at + 1] = (byte)((green << 2) | (green >> 4));
            colors[at + 2] = (byte)((red << 3) | (red >> 2));
            colors[at + 3] = 255;
        }

        /// <summary>
        /// Writes one pixel of a 4x4 block. Pixels that fall past the texture's edge are skipped.
        /// </summary>
        private static void Place(byte[] pixels, int width, int height, int blockX, int blockY,
            int inner, byte[] colors, int slot, byte alpha)
        {
            var x = blockX * 4 + (inner & 3);
            var y = blockY * 4 + (inner >> 2);
            if (x >= width || y >= height)
                return;

            var target = (y * width + x) * 4;
            var source = slot * 4;
            pixels[target] = colors[source];
            pixels[target + 1] = colors[source + 1];
            pixels[target + 2] = colors[source + 2];
            pixels[target + 3] = alpha;
        }

        private static void Require(byte[] raw, int start, long needed, string what)
        {
            if (raw.Length - start < needed)
                throw new InvalidDataException(
                    "DDS is truncated: " + what + " needs " + needed + " bytes of pixel data, "
                    + (raw.Length - start) + " are present");
        }

        private static string FourCcName(uint fourCc)
        {
            var chars = new char[4];
            for (var i = 0; i < 4; i++)
            {
                var value = (byte)(fourCc >> (i * 8));
                chars[i] = value >= 32 && value < 127 ? (char)value : '?';
            }
            return new string(chars);
        }
    }
}
