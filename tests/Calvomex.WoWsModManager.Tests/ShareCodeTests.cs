/*
 * Checks that ShareCodeService turns a mod selection into a code that decodes back to the same ids
 * against the known list, and that arbitrary text decodes to null.
 */
using System.Collections.Generic;
using Calvomex.ModManager.Services;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class ShareCodeTests
{
    [Fact]
    public void CodeDecodesBackToTheSameModsAndForeignTextIsRefused()
    {
        var known = new List<string> { "crosshair.a", "minimap.b", "sound.c", "ui.d" };

        var code = ShareCodeService.Encode(new[] { "minimap.b", "ui.d" });

        Assert.Equal(new[] { "minimap.b", "ui.d" }, ShareCodeService.Decode(code, known));
        Assert.Null(ShareCodeService.Decode("not a share code", known));
    }
}
