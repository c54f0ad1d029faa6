/*
 * Checks that settings survive across service instances and through export and import. The first
 * test points the per-user registry value DataDir at a throwaway temp folder. It then saves with
 * one ConfigurationService, loads with a fresh one, and puts the registry value back afterwards.
 * The second test exports an AppConfig to a file and imports it into a new one, then feeds Import
 * a plain XML file that must be rejected with nothing changed.
 */
using System;
using System.IO;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Microsoft.Win32;
using Xunit;

namespace Calvomex.WoWsModManager.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named folder, so runs never share files; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calvomex-test-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsSurviveARestart()
    {
        // This writes to the real current-user registry, so the previous value is kept in before
        // for the finally block to restore.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Calvomex\WoWsModManager");
        var before = key.GetValue("DataDir");
        key.SetValue("DataDir", _dir);
        try
        {
            var first = new ConfigurationService();
            first.Load();
            first.Config.Options.Theme = "Light";
            first.Config.Options.UiScale = 1.25;
            first.Config.Options.ShowAllCategories = true;
            first.Config.Clients.Add(new ClientConfig { Path = @"C:\Games\World_of_Warships", IsActive = true, Source = "Manual" });
            first.Save();

            // A second instance stands in for a restart: it holds only what Load reads back from
            // the redirected folder.
            var second = new ConfigurationService();
            second.Load();

            Assert.Equal(_dir, second.DataDirectory);
            Assert.Equal("Light", second.Config.Options.Theme);
            Assert.Equal(1.25, second.Config.Options.UiScale);
            Assert.True(second.Config.Options.ShowAllCategories);
            var client = Assert.Single(second.Config.Clients);
            Assert.Equal(@"C:\Games\World_of_Warships", client.Path);
            Assert.True(client.IsActive);
        }
        finally
        {
            // If no value existed before, the temp path is removed rather than left behind; false
            // suppresses an error if it is already gone.
            if (before == null) key.DeleteValue("DataDir", false);
            else key.SetValue("DataDir", before);
        }
    }

    [Fact]
    public void ExportedSettingsImportIntoAFreshConfigAndForeignFilesAreRefused()
    {
        var exported = new AppConfig { Language = "de-DE" };
        exported.Options.Theme = "Light";
        exported.Options.AccentChoice = "Green";
        exported.Options.ModListStars = 420;
        exported.Options.AutoUpdateIntervalMinutes = 15;
        exported.Options.MinimizeToTray = true;
        exported.CollapsedGroups.Add("sounds");
        // The file name uses the service's own extension, so the exported file looks like any
        // normal settings export.
        var path = Path.Combine(_dir, "mine" + SettingsTransferService.FileExtension);
        SettingsTransferService.Export(exported, path);

        var fresh = new AppConfig();
        // Import returns a positive count on success and reports through game which game the file
        // belongs to.
        Assert.True(SettingsTransferService.Import(fresh, path, out var game) > 0);
        Assert.Equal("WoWs", game);
        Assert.Equal("de-DE", fresh.Language);
        Assert.Equal("Light", fresh.Options.Theme);
        Assert.Equal("Green", fresh.Options.AccentChoice);
        Assert.Equal(420, fresh.Options.ModListStars);
        Assert.Equal(15, fresh.Options.AutoUpdateIntervalMinutes);
        Assert.True(fresh.Options.MinimizeToTray);
        Assert.Equal(new[] { "sounds" }, fresh.CollapsedGroups);

        // An XML file not written by Export must make Import return -1 and leave the target at its
        // defaults, Dark and en-US.
        var foreign = Path.Combine(_dir, "other.xml");
        File.WriteAllText(foreign, "<Model Language=\"fr-FR\"><Options><Theme>Light</Theme></Options></Model>");
        var untouched = new AppConfig();
        Assert.Equal(-1, SettingsTransferService.Import(untouched, foreign, out _));
        Assert.Equal("Dark", untouched.Options.Theme);
        Assert.Equal("en-US", untouched.Language);
    }
}
