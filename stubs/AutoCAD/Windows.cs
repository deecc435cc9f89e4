// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows: a palette set that keeps what it is given. No
// window is shown; AutoCAD's palettes are not rebuilt here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowAutoHideButton = 2,
        ShowPropertiesMenu = 4,
        ShowCloseButton = 8,
    }

    public sealed class PaletteSet
    {
        private readonly List<KeyValuePair<string, Control>> _palettes = new List<KeyValuePair<string, Control>>();

        public PaletteSet(string name, Guid toolId)
        {
            Name = name;
            Id = toolId;
        }

        public string Name { get; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public bool Visible { get; set; }
        public bool KeepFocus { get; set; }
        /// <summary>The palettes added, by name, in order.</summary>
        public IReadOnlyList<KeyValuePair<string, Control>> Palettes => _palettes;

        public void Add(string name, Control control) => _palettes.Add(new KeyValuePair<string, Control>(name, control));
    }
}
