using System;
using System.Collections.Generic;
using System.IO;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class ActionTests
{
    [Fact]
    public void ClientDiffIsAppliedByRunAndUndoneByUndo()
    {
        string game = Path.Combine(Path.GetTempPath(), "actions-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(game);
        try
        {
            string prefs = Path.Combine(game, "preferences.xml");
            const string original = "<root>\r\n  <fov>70</fov>\r\n</root>\r\n";
            File.WriteAllText(prefs, original);
            var mod = new CatalogMod { Id = "wide.fov" };
            mod.Actions.Add(new CatalogAction { Type = "ApplyDiff", Scope = "Client", Target = "preferences.xml", Diff = "fov.diff" });
            var context = new ActionPhaseContext
            {
                ReinstalledModIds = new HashSet<string> { "wide.fov" },
                ReadAsset = _ => "--- a\n+++ b\n@@ -1,3 +1,3 @@\n <root>\n-  <fov>70</fov>\n+  <fov>95</fov>\n </root>\n",
                Labels = new InstallLabels()
            };

            var result = ActionPhaseService.Run(new CatalogData(), game, "1", new List<CatalogMod> { mod }, "@implicit", context);

            Assert.Empty(result.Errors);
            Assert.Equal("<root>\r\n  <fov>95</fov>\r\n</root>\r\n", File.ReadAllText(prefs));
            Assert.Empty(ActionPhaseService.Undo(game, result.RestoreByMod["wide.fov"]));
            Assert.Equal(original, File.ReadAllText(prefs));
        }
        finally
        {
            Directory.Delete(game, true);
        }
    }
}
