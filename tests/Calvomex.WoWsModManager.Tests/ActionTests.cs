/*
 * Checks that catalog actions (ApplyDiff, ReplaceText, XmlSet) change files on install, and that
 * those changes are taken back when the mod is unticked or everything is uninstalled. The changed
 * files are either client files in the game folder or files another mod's package put in res_mods.
 * Each test builds a throwaway TestGame, attaches actions to mods, and calls InstallService.Apply
 * with the list of ticked ids. The order of calls matters: first both mods are applied, then a
 * smaller list, which is what exercises the undo path. Results are compared as text, or byte for
 * byte.
 */
using System.IO;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class ActionTests
{
    [Fact]
    public void ClientDiffIsAppliedByInstallAndUndoneByUninstall()
    {
        using var game = new TestGame();
        string prefs = Path.Combine(game.Game, "preferences.xml");
        // The file uses CRLF while the diff below uses LF. The expected result keeps CRLF, so the
        // target's own line endings must survive patching.
        const string original = "<root>\r\n  <fov>70</fov>\r\n</root>\r\n";
        File.WriteAllText(prefs, original);
        Directory.CreateDirectory(game.Catalog.LocalCacheDirectory);
        // The action names its diff only as "fov.diff", so that file is written into the catalog's
        // local cache directory before Apply runs.
        File.WriteAllText(Path.Combine(game.Catalog.LocalCacheDirectory, "fov.diff"),
            "--- a\n+++ b\n@@ -1,3 +1,3 @@\n <root>\n-  <fov>70</fov>\n+  <fov>95</fov>\n </root>\n");
        CatalogMod mod = game.AddMod("wide.fov", 0, "gui/fov.txt");
        mod.Actions.Add(new CatalogAction { Type = "ApplyDiff", Scope = "Client", Target = "preferences.xml", Diff = "fov.diff" });

        InstallResult result = new InstallService(game.Catalog).Apply(game.Game, new[] { "wide.fov" }, false, null);

        Assert.Empty(result.Errors);
        Assert.Equal("<root>\r\n  <fov>95</fov>\r\n</root>\r\n", File.ReadAllText(prefs));

        // UninstallAll is static and takes no catalog, yet it still has to put the client file
        // back exactly as it was.
        InstallService.UninstallAll(game.Game, null);

        Assert.Equal(original, File.ReadAllText(prefs));
    }

    [Fact]
    public void UntickingAnOptionTakesItsPatchOutOfAnotherModsFile()
    {
        using var game = new TestGame();
        game.AddMod("hud", 0, "gui/hud.xml");
        var option = new CatalogMod { Id = "hud.big" };
        // The option has no package of its own and patches hud's file. TestGame writes that file
        // as "hud gui/hud.xml", so Match "hud gui" turns it into "big gui/hud.xml".
        option.Actions.Add(new CatalogAction { Type = "ReplaceText", Target = "gui/hud.xml", Match = "hud gui", Value = "big gui" });
        game.Catalog.Categories[0].Groups[0].Mods.Add(option);
        var service = new InstallService(game.Catalog);

        Assert.Empty(service.Apply(game.Game, new[] { "hud", "hud.big" }, false, null).Errors);
        Assert.Equal("big gui/hud.xml", File.ReadAllText(game.ResMods("gui/hud.xml")));

        // Unticking the option while keeping hud must give back hud's untouched package text.
        Assert.Empty(service.Apply(game.Game, new[] { "hud" }, false, null).Errors);

        Assert.Equal("hud gui/hud.xml", File.ReadAllText(game.ResMods("gui/hud.xml")));
    }

    [Fact]
    public void TwoModsPatchingOneClientFileLeaveItAsItWasOnceUntickedAndUninstalled()
    {
        using var game = new TestGame();
        string prefs = Path.Combine(game.Game, "preferences.xml");
        File.WriteAllText(prefs, "<root>\r\n  <fov>70</fov>\r\n  <volume>5</volume>\r\n</root>\r\n");
        byte[] original = File.ReadAllBytes(prefs);
        // Two mods edit different lines of one client file.
        game.AddMod("wide").Actions.Add(new CatalogAction { Type = "ReplaceText", Scope = "Client", Target = "preferences.xml", Match = "<fov>70", Value = "<fov>95" });
        game.AddMod("loud").Actions.Add(new CatalogAction { Type = "ReplaceText", Scope = "Client", Target = "preferences.xml", Match = "<volume>5", Value = "<volume>9" });
        var service = new InstallService(game.Catalog);
        service.Apply(game.Game, new[] { "wide", "loud" }, false, null);

        // With wide unticked, fov returns to 70 while loud's volume 9 stays.
        Assert.Empty(service.Apply(game.Game, new[] { "loud" }, false, null).Errors);
        Assert.Equal("<root>\r\n  <fov>70</fov>\r\n  <volume>9</volume>\r\n</root>\r\n", File.ReadAllText(prefs));

        service.Apply(game.Game, new[] { "wide", "loud" }, false, null);
        InstallService.UninstallAll(game.Game, null);

        // Bytes are compared, so encoding and line endings must round-trip through two installs
        // and an uninstall.
        Assert.Equal(original, File.ReadAllBytes(prefs));
    }

    [Fact]
    public void UntickingAnEngineConfigXmlSetWritesTheOwningModsFileAgain()
    {
        using var game = new TestGame();
        game.Contents["engine_config.xml"] = "<engine_config/>";
        game.AddMod("camera", 0, "engine_config.xml");
        // The XmlSet target is "EngineConfig", not a path. The asserts show it lands in the
        // engine_config.xml that camera placed in res_mods.
        game.AddMod("zoom").Actions.Add(new CatalogAction { Type = "XmlSet", Target = "EngineConfig", Path = "fov", Value = "110" });
        var service = new InstallService(game.Catalog);
        service.Apply(game.Game, new[] { "camera", "zoom" }, false, null);
        Assert.Contains("110", File.ReadAllText(game.ResMods("engine_config.xml")));

        Assert.Empty(service.Apply(game.Game, new[] { "camera" }, false, null).Errors);

        // After zoom is unticked, the file must equal camera's package content exactly, with no
        // trace of 110.
        Assert.Equal("<engine_config/>", File.ReadAllText(game.ResMods("engine_config.xml")));
    }
}
