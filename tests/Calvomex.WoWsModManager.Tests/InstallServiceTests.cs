/*
 * Exercises InstallService and GameClientService.FromFolder against a real folder on disk.
 * TestGame makes a temporary game install (game_info.xml and a bin/<build>/bin64 exe). It also
 * makes a catalog whose Source is a local folder holding zip packages built on the fly. Tests tick
 * ids through Apply, read state back through InstalledIds, ResMods paths and ResolveOutdated, and
 * end with UninstallAll or a check that nothing was written. Dispose removes the whole Root, which
 * also takes the catalog's cache folder placed under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

/// <summary>A temporary game folder (game_info.xml, bin/&lt;build&gt;/bin64 exe) and a catalog served from a local folder.</summary>
internal sealed class TestGame : IDisposable
{
    /// <summary>
    /// Build is the bin subfolder name, and the version FromFolder reports for this install.
    /// </summary>
    public const string Build = "8674011";
    /// <summary>
    /// A fresh GUID per instance gives every test its own folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "calvomex-game-" + Guid.NewGuid().ToString("N"));
    public readonly string Game;
    public readonly string Source;
    public readonly CatalogData Catalog;
    private readonly CatalogGroup _group = new CatalogGroup { Id = "group" };
    /// <summary>Package file contents by file name; other files hold "&lt;mod id&gt; &lt;file&gt;".</summary>
    public readonly Dictionary<string, string> Contents = new Dictionary<string, string>();

    public TestGame()
    {
        Game = Path.Combine(Root, "World_of_Warships");
        Source = Path.Combine(Root, "server");
        Directory.CreateDirectory(Path.Combine(Game, "bin", Build, "bin64"));
        File.WriteAllText(Path.Combine(Game, "game_info.xml"), "<protocol><game><id>WOWS.WW.PRODUCTION</id></game></protocol>");
        File.WriteAllText(Path.Combine(Game, "bin", Build, "bin64", "WorldOfWarships64.exe"), "exe");
        // LocalCacheDirectory sits under Root, so Dispose deletes it together with the game.
        Catalog = new CatalogData { Source = Source, LocalCacheDirectory = Path.Combine(Root, ".Cache", "Server", "13.5") };
        var category = new CatalogCategory { Id = "category" };
        category.Groups.Add(_group);
        Catalog.Categories.Add(category);
    }

    /// <summary>Adds a mod whose package (a zip made here) holds the given files, relative to res_mods.</summary>
    public CatalogMod AddMod(string id, int sizeKb = 0, params string[] files)
    {
        // The zips built here are only a few hundred bytes. A nonzero sizeKb such as 100 therefore
        // disagrees with the package, which the mismatch test relies on.
        var mod = new CatalogMod { Id = id, SizeKb = sizeKb };
        _group.Mods.Add(mod);
        SetPackage(mod, id + ".zip", files);
        return mod;
    }

    public void SetPackage(CatalogMod mod, string name, params string[] files)
    {
        // File.Create overwrites a package of the same name. Using a new name, such as
        // ships-2.zip, changes mod.File instead.
        string path = Path.Combine(Source, "Packages", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            foreach (string file in files)
            {
                using var writer = new StreamWriter(archive.CreateEntry(file).Open());
                writer.Write(Contents.TryGetValue(file, out string text) ? text : mod.Id + " " + file);
            }
        }
        // mod.File is relative to Source and always uses forward slashes.
        mod.File = "Packages/" + name;
    }

    /// <summary>
    /// For example, "gui/hud.xml" maps to Game/bin/8674011/res_mods/gui/hud.xml.
    /// </summary>
    public string ResMods(string file) => Path.Combine(Game, "bin", Build, "res_mods", file);

    public void Dispose()
    {
        // Only IOException is swallowed, so a locked file does not fail a finished test; other
        // exceptions still surface.
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}

public class InstallServiceTests
{
    [Fact]
    public void ApplyInstallsRemovesAndUninstallAllClearsTheModFolder()
    {
        using var game = new TestGame();
        game.AddMod("crosshair", 0, "gui/crosshair/a.png");
        game.AddMod("minimap", 0, "gui/minimap/b.xml");
        var service = new InstallService(game.Catalog);

        InstallResult first = service.Apply(game.Game, new[] { "crosshair", "minimap" }, false, null);

        Assert.Empty(first.Errors);
        Assert.Equal(2, first.Installed);
        Assert.Equal("crosshair gui/crosshair/a.png", File.ReadAllText(game.ResMods("gui/crosshair/a.png")));
        Assert.Equal(new[] { "crosshair", "minimap" }, InstallService.InstalledIds(game.Game).OrderBy(id => id));
        // Applying the same ticked list again installs nothing.
        Assert.Equal(0, service.Apply(game.Game, new[] { "crosshair", "minimap" }, false, null).Installed);

        InstallResult second = service.Apply(game.Game, new[] { "minimap" }, false, null);

        // Removed counts mods; one mod was dropped here.
        Assert.Equal(1, second.Removed);
        Assert.False(File.Exists(game.ResMods("gui/crosshair/a.png")));
        Assert.True(File.Exists(game.ResMods("gui/minimap/b.xml")));
        Assert.Equal(new[] { "minimap" }, InstallService.InstalledIds(game.Game));

        InstallService.UninstallAll(game.Game, null);

        // Only files are checked, so empty folders may remain.
        Assert.Empty(Directory.GetFiles(game.ResMods(""), "*", SearchOption.AllDirectories));
        Assert.Empty(InstallService.InstalledIds(game.Game));
    }

    [Fact]
    public void PackageOfTheWrongSizeFailsItsModAndWritesNothing()
    {
        using var game = new TestGame();
        game.AddMod("broken", 100, "gui/broken.png");
        string[] before = Directory.GetFileSystemEntries(game.Game, "*", SearchOption.AllDirectories);

        InstallResult result = new InstallService(game.Catalog).Apply(game.Game, new[] { "broken" }, false, null);

        Assert.StartsWith("broken:", Assert.Single(result.Errors));
        Assert.Contains("PACKAGE_MISMATCH", result.FailureTags);
        Assert.Equal(0, result.Installed);
        // Comparing the full entry list before and after proves the failed mod wrote neither files
        // nor folders.
        Assert.Equal(before, Directory.GetFileSystemEntries(game.Game, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ResolveOutdatedListsAnInstalledModOnceItsPackageChanges()
    {
        using var game = new TestGame();
        CatalogMod mod = game.AddMod("ships", 0, "content/ships.txt");
        new InstallService(game.Catalog).Apply(game.Game, new[] { "ships" }, false, null);

        // ResolveOutdated takes the catalog as an argument, so a service built without one is
        // enough.
        Assert.Empty(new InstallService().ResolveOutdated(game.Catalog, game.Game));

        game.SetPackage(mod, "ships-2.zip", "content/ships.txt");

        // Repacking under a new name changes mod.File, and that alone makes the installed mod
        // outdated.
        Assert.Same(mod, Assert.Single(new InstallService().ResolveOutdated(game.Catalog, game.Game)));
    }

    [Fact]
    public void ResolveOutdatedListsAModOnceOnlyItsActionsAllFlagOrRequiresAnyChanges()
    {
        using var game = new TestGame();
        CatalogMod mod = game.AddMod("hud", 0, "gui/hud.xml");
        var action = new CatalogAction { Type = "ReplaceText", Target = "gui/hud.xml", Match = "hud", Value = "big" };
        mod.Actions.Add(action);
        var service = new InstallService(game.Catalog);
        service.Apply(game.Game, new[] { "hud" }, false, null);

        // Only the action's All flag changed after install, and that is enough to list the mod.
        action.All = true;
        Assert.Same(mod, Assert.Single(new InstallService().ResolveOutdated(game.Catalog, game.Game)));

        service.Apply(game.Game, new[] { "hud" }, false, null);
        // After reinstalling, changing only RequiresAny lists the mod again.
        action.RequiresAny.Add("hud");
        Assert.Same(mod, Assert.Single(new InstallService().ResolveOutdated(game.Catalog, game.Game)));
    }

    [Fact]
    public void CustomModFileStaysOverANewlyTickedCatalogMod()
    {
        using var game = new TestGame();
        game.AddMod("hud", 0, "gui/hud.xml");
        string custom = Path.Combine(InstallService.CustomModsPath(game.Game), "res_mods", "gui", "hud.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(custom));
        File.WriteAllText(custom, "mine");
        var service = new InstallService(game.Catalog);
        // An Apply with no ticked mods comes first. The later Apply that ticks hud must not
        // overwrite the custom hud.xml.
        service.Apply(game.Game, new string[0], false, null);

        Assert.Empty(service.Apply(game.Game, new[] { "hud" }, false, null).Errors);

        Assert.Equal("mine", File.ReadAllText(game.ResMods("gui/hud.xml")));
    }

    [Fact]
    public void FromFolderRecognisesAGameFolderAndRefusesAnEmptyOne()
    {
        using var game = new TestGame();
        string empty = Path.Combine(game.Root, "empty");
        Directory.CreateDirectory(empty);

        var client = GameClientService.FromFolder(game.Game);

        Assert.Equal(game.Game, client.Path);
        Assert.Equal(TestGame.Build, client.Version);
        Assert.Null(GameClientService.FromFolder(empty));
    }
}
