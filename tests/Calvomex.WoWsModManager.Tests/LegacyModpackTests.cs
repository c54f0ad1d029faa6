/*
 * Checks that ImportClassicDownloads carries files over from the old Calvomex_Modpack folder. Zips
 * in DL_cache whose names match a catalog package move to that package's cache path, and zips in
 * Custom_mods move to CustomModsPath. Each file holds its own name as text, so each assert shows
 * which file ended up where.
 */
using System.IO;
using System.Linq;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class LegacyModpackTests
{
    [Fact]
    public void ClassicDownloadsAndCustomModsMoveOver()
    {
        using var game = new TestGame();
        // AddMod gives each mod exactly one package, so Single() holds.
        CatalogPackage[] named = new[] { game.AddMod("crosshair"), game.AddMod("minimap") }.Select(mod => mod.AllPackages().Single()).ToArray();
        string cache = Path.Combine(game.Game, "Calvomex_Modpack", "DL_cache");
        string custom = Path.Combine(game.Game, "Calvomex_Modpack", "Custom_mods");
        Directory.CreateDirectory(cache);
        Directory.CreateDirectory(custom);
        foreach (string name in new[] { "crosshair.zip", "minimap.zip", "unknown.zip" })
            File.WriteAllText(Path.Combine(cache, name), name);
        File.WriteAllText(Path.Combine(custom, "mine.zip"), "mine");

        LegacyModpackService.ImportClassicDownloads(game.Catalog, game.Game);

        Assert.Equal("crosshair.zip", File.ReadAllText(InstallService.CachePackagePath(game.Catalog, named[0])));
        Assert.Equal("minimap.zip", File.ReadAllText(InstallService.CachePackagePath(game.Catalog, named[1])));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(InstallService.CustomModsPath(game.Game), "mine.zip")));
        // unknown.zip matches no package and stays put. The other zips are gone from DL_cache, so
        // they were moved, not copied.
        Assert.Equal(new[] { Path.Combine(cache, "unknown.zip") }, Directory.GetFiles(cache));
    }
}
