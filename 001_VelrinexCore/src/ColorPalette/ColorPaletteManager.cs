using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Velrinex.Core.Settings;

namespace Velrinex.Core.ColorPalette
{
    /// <summary>
    /// Holds the named colour palettes and the active one, and keeps them in the settings store.
    /// A palette called "Default" is always there to fall back on.
    /// </summary>
    public class ColorPaletteManager
    {
        private const string DefaultPaletteName = "Default";
        private const string PalettesKey = "Colors.Palettes";
        private const string ActivePaletteKey = "Colors.ActivePalette";

        private readonly List<Palette> _palettes = new List<Palette> { CreateDefaultPalette() };

        /// <summary>
        /// The name of the palette in use.
        /// </summary>
        public string ActivePalette { get; set; } = DefaultPaletteName;

        /// <summary>
        /// The palette in use, or the first one when the active name is not found.
        /// </summary>
        public Palette CurrentPalette => GetPalette(ActivePalette) ?? _palettes.FirstOrDefault();

        /// <summary>
        /// The names of all palettes in their order.
        /// </summary>
        public IEnumerable<string> GetPaletteNames()
        {
            return _palettes.Select(p => p.Name).ToList();
        }

        /// <summary>
        /// The palette with this name (case-insensitive), or null.
        /// </summary>
        public Palette GetPalette(string name)
        {
            return _palettes.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds an empty palette unless one of that name exists.
        /// </summary>
        public void CreatePalette(string name)
        {
            if (GetPalette(name) == null)
                _palettes.Add(new Palette { Name = name });
        }

        /// <summary>
        /// Removes the palette; when it was active the first remaining palette becomes active.
        /// </summary>
        public void DeletePalette(string name)
        {
            var palette = GetPalette(name);
            if (palette == null)
                return;
            _palettes.Remove(palette);
            if (string.Equals(ActivePalette, palette.Name, StringComparison.OrdinalIgnoreCase))
                ActivePalette = _palettes.FirstOrDefault()?.Name;
        }

        /// <summary>
        /// Gives a palette a new name, keeping it active when it was.
        /// </summary>
        public void RenamePalette(string oldName, string newName)
        {
            var palette = GetPalette(oldName);
            if (palette == null)
                return;
            if (string.Equals(ActivePalette, palette.Name, StringComparison.OrdinalIgnoreCase))
                ActivePalette = newName;
            palette.Name = newName;
        }

        /// <summary>
        /// Replaces the palettes and the active name with those in the settings store; with
        /// nothing stored the built-in Default palette stays.
        /// </summary>
        public void LoadFromSettings()
        {
            var settings = SettingsManager.Instance;
            var stored = settings.GetList(PalettesKey)
                .Select(item => item.ToObject<Palette>())
                .Where(p => !string.IsNullOrEmpty(p?.Name))
                .ToList();
            if (stored.Count > 0)
            {
                _palettes.Clear();
                _palettes.AddRange(stored);
            }
            ActivePalette = settings.GetString(ActivePaletteKey, ActivePalette);
        }

        /// <summary>
        /// Writes the palettes and the active name to the settings file.
        /// </summary>
        public void SaveToSettings()
        {
            var settings = SettingsManager.Instance;
            settings.SetList(PalettesKey, _palettes.Select(JObject.FromObject).ToList());
            settings.SetString(ActivePaletteKey, ActivePalette);
            settings.Save();
        }

        private static Palette CreateDefaultPalette()
        {
            return new Palette
            {
                Name = DefaultPaletteName,
                Colors = new List<NamedColor>
                {
                    new NamedColor { Name = "Black", Color = "#000000" },
                    new NamedColor { Name = "Blue", Color = "#0000FF" },
                    new NamedColor { Name = "Green", Color = "#008000" },
                    new NamedColor { Name = "Red", Color = "#FF0000" },
                    new NamedColor { Name = "Purple", Color = "#800080" },
                    new NamedColor { Name = "Orange", Color = "#FF8C00" },
                    new NamedColor { Name = "White", Color = "#FFFFFF" }
                }
            };
        }
    }
}
