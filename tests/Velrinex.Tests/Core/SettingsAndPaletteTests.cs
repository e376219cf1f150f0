/*
 * Checks persistence of the shared settings store, palettes and library items, and checks that
 * licence activation fails when no server can be reached. SettingsManager.Instance is one object
 * for the process, so the settings tests write keys under a Tests prefix and work against the same
 * settings file on disk. Palettes travel through that store via SaveToSettings and
 * LoadFromSettings. Library items are stored under a fresh temporary folder, and a second
 * LibraryManager over that folder shows they were written out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Velrinex.Core.ColorPalette;
using Velrinex.Core.Libraries;
using Velrinex.Core.Licensing;
using Velrinex.Core.Settings;
using Xunit;

namespace Velrinex.Tests
{
    public class SettingsAndPaletteTests
    {
        [Fact]
        public void Settings_AreKeptAcrossSaveAndLoad_UnderDottedPaths()
        {
            var settings = SettingsManager.Instance;
            settings.SetString("Tests.Nested.Text", "abc");
            settings.SetInt("Tests.Nested.Number", 42);
            settings.SetBool("Tests.Flag", true);
            settings.SetList("Tests.List", new List<JObject> { new JObject { ["Command"] = "Bold" } });
            settings.Save();

            // Changed after Save and then discarded by Load, which shows that Load replaces
            // in-memory values with what is on disk.
            settings.SetString("Tests.Nested.Text", "not saved");
            settings.Load();

            Assert.Equal("abc", settings.GetString("Tests.Nested.Text", ""));
            // Dotted keys are stored as nested objects, so a JSON path lookup on the whole tree
            // finds the value.
            Assert.Equal("abc", (string)settings.GetAllSettings().SelectToken("Tests.Nested.Text"));
            Assert.Equal(42, settings.GetInt("Tests.Nested.Number", 0));
            Assert.True(settings.GetBool("Tests.Flag", false));
            Assert.Equal("Bold", settings.GetList("Tests.List").Single()["Command"].Value<string>());
            // A key that holds text, read as an int, falls back to the default.
            Assert.Equal(7, settings.GetInt("Tests.Nested.Text", 7));
            Assert.Equal("none", settings.GetString("Tests.Missing.Key", "none"));
        }

        [Fact]
        public void Settings_UnreadableFile_LoadsEmptyInsteadOfThrowing()
        {
            var settings = SettingsManager.Instance;
            settings.SetString("Tests.Text", "kept");
            settings.Save();
            // Corrupts the settings file the store writes, under the roaming application-data
            // folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velrinex", "settings.json");
            File.WriteAllText(path, "{ not json");

            settings.Load();

            // After invalid JSON is loaded the store is empty, so the saved key is gone and the
            // default comes back.
            Assert.Equal("default", settings.GetString("Tests.Text", "default"));
        }

        [Fact]
        public void Palettes_CreatedRenamedAndActive_AreKeptInSettings()
        {
            var manager = new ColorPaletteManager();
            manager.CreatePalette("Brand");
            manager.GetPalette("Brand").Colors.Add(new NamedColor { Name = "Navy", Color = "#203864" });
            manager.RenamePalette("Brand", "Corporate");
            manager.ActivePalette = "Corporate";
            manager.SaveToSettings();

            var reloaded = new ColorPaletteManager();
            reloaded.LoadFromSettings();

            // Default is listed first; the renamed palette keeps its colour, and the old name no
            // longer resolves.
            Assert.Equal(new[] { "Default", "Corporate" }, reloaded.GetPaletteNames());
            Assert.Equal("Corporate", reloaded.CurrentPalette.Name);
            Assert.Equal("#203864", reloaded.CurrentPalette.Colors.Single().Color);
            Assert.Null(reloaded.GetPalette("Brand"));

            // Deleting the active palette makes Default current again, and Default still has
            // colours.
            reloaded.DeletePalette("Corporate");
            Assert.Equal("Default", reloaded.CurrentPalette.Name);
            Assert.NotEmpty(reloaded.CurrentPalette.Colors);
        }

        [Fact]
        public void Library_AddedItem_IsFoundAfterReloadByNameAndType()
        {
            // A fresh folder per run, so no items from earlier runs are found.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var item = new LibraryItem("Quarterly bridge", LibraryItemType.Library, "Charts", Path.Combine(folder, "deck.pptx"))
            {
                CreatedBy = "tester"
            };
            new LibraryManager(folder, null, null).Add("Personal", item);

            var reloaded = new LibraryManager(folder, null, null);

            Assert.Equal(item.Id, reloaded.Search("bridge").Single().Id);
            // An empty query with a type filter matches every item of that type.
            Assert.Single(reloaded.Search("", LibraryItemType.Library));
            Assert.Empty(reloaded.Search("", LibraryItemType.ChartTemplate));
        }

        [Fact]
        public void Licence_ActivationIsRefusedWhenTheServerCannotBeReached()
        {
            // A whitespace key and a key that can't be checked with the server both fail, and the
            // state stays unlicensed.
            var empty = LicenseManager.Instance.Activate("  ");
            var result = LicenseManager.Instance.Activate("TEST-KEY-0000");

            Assert.False(empty.Success);
            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            Assert.False(LicenseManager.Instance.IsLicensed);
        }
    }
}
