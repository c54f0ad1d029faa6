/*
 * Unit tests for the low-level format code: DdsTexture decoding of DXT5 and plain 32-bit textures,
 * atlas coordinates, printing an Expression back to text, MO catalog hashing, and UnifiedDiff's
 * handling of dashed lines and partly present patches. Each test builds its input bytes or text by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Native;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class NativeFormatTests
{
    /// <summary>
    /// Builds a 128-byte header: the 4-byte magic, then a 124-byte header. The payload bytes after
    /// it are left at zero. Offset 80 holds the pixel-format flags, so offsets 84 (FourCC) and 88
    /// (RGB bit count) fall in the same pixel-format block.
    /// </summary>
    static byte[] Dds(uint side, uint pixelFlags, int payload)
    {
        var raw = new byte[128 + payload];
        BitConverter.GetBytes(0x20534444u).CopyTo(raw, 0);   // "DDS "
        BitConverter.GetBytes(124u).CopyTo(raw, 4);
        BitConverter.GetBytes(side).CopyTo(raw, 12);         // height
        BitConverter.GetBytes(side).CopyTo(raw, 16);         // width
        BitConverter.GetBytes(pixelFlags).CopyTo(raw, 80);
        return raw;
    }

    [Fact]
    public void Dxt5BlockWithFirstEndpointNotGreaterUsesFourColours()
    {
        // A DXT5 block is 16 bytes: 8 alpha bytes, then colour0 at 136, colour1 at 138 and the
        // indices at 140. DXT5 always uses four colours even when colour0 <= colour1. Index 3 is
        // therefore (0 + 2*255)/3 = 170 per channel.
        var raw = Dds(4, 4, 16);                             // FourCC flag
        BitConverter.GetBytes(0x35545844u).CopyTo(raw, 84);  // DXT5
        raw[128] = raw[129] = 255;                           // opaque alpha block
        BitConverter.GetBytes((ushort)0x0000).CopyTo(raw, 136); // black <= white
        BitConverter.GetBytes((ushort)0xFFFF).CopyTo(raw, 138);
        BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(raw, 140); // every pixel takes index 3

        var pixels = DdsTexture.Decode(raw, out _, out _);

        Assert.Equal(new byte[] { 170, 170, 170, 255 }, new[] { pixels[0], pixels[1], pixels[2], pixels[3] });
    }

    [Fact]
    public void Uncompressed32BitTextureWithoutAlphaDecodesOpaque()
    {
        // 0x40 is the DDS RGB flag with no alpha flag. The fourth output byte must come out 255,
        // not the padding byte's 0.
        var raw = Dds(1, 0x40, 8);                           // RGB, no alpha
        BitConverter.GetBytes(32u).CopyTo(raw, 88);
        raw[128] = 1; raw[129] = 2; raw[130] = 3;            // B, G, R and a zero padding byte

        var pixels = DdsTexture.Decode(raw, out _, out _);

        Assert.Equal(new byte[] { 1, 2, 3, 255 }, pixels);
    }

    [Fact]
    public void AtlasCoordinatesAreReadFromAttributes()
    {
        var xml = "<TextureAtlas><SubTexture name=\"flag\" x=\"1\" y=\"2\" width=\"3\" height=\"4\"/></TextureAtlas>";

        var sprite = AtlasImage.ReadCoordinates(Encoding.UTF8.GetBytes(xml))["flag"];

        Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { sprite.X, sprite.Y, sprite.Width, sprite.Height });
    }

    [Fact]
    public void NotOverAnAndGroupIsWrittenBackInParentheses()
    {
        // The parentheses must be kept, because "not a and b" would apply not to a alone.
        Assert.Equal("not (a and b)", Expression.ToText(Expression.Parse("not (a and b)")));
    }

    [Fact]
    public void PluralEntryIsHashedByItsMsgidOnly()
    {
        // The key is msgid "x" and plural "xs", separated by a NUL byte. The slot holds the
        // entry's index plus one, so index 0 reads as 1.
        var entry = new MoCatalog.Entry { Key = new byte[] { (byte)'x', 0, (byte)'x', (byte)'s' }, Value = new byte[] { (byte)'y' } };

        var mo = MoCatalog.Write(new List<MoCatalog.Entry> { entry });

        // One entry: hash table of 3 slots at offset 44; hashpjw("x") = 0x78 lands in slot 0.
        Assert.Equal(1u, BitConverter.ToUInt32(mo, 44));
    }

    [Fact]
    public void DiffKeepsDashedLinesAndRefusesAPatchWithOnlyOneHunkAlreadyPresent()
    {
        // Inside the hunk, "---b" removes the line "--b" and "+++d" adds "++d". They must not be
        // taken for file headers.
        var patched = UnifiedDiff.Apply("a\n--b\nc\n", "--- x\n+++ x\n@@ -1,3 +1,3 @@\n a\n---b\n+++d\n c\n", out var applied, out _);

        Assert.Equal("a\n++d\nc\n", patched);
        Assert.Equal(1, applied);
        // The first hunk's new line "a" is already in the file. The second hunk finds neither its
        // old "y" nor its new "z", so Apply throws rather than patch part of the file.
        Assert.Throws<UnifiedDiff.PatchException>(() => UnifiedDiff.Apply("a\nb\n", "@@ -1 +1 @@\n-x\n+a\n@@ -2 +2 @@\n-y\n+z\n", out _, out _));
    }
}
