/*
 * Holds the app's shared brushes and switches them between a light and a dark palette in place.
 * Each brush's Color is bound to a private notifying Swatch, so Set changes swatches and every
 * element already using a brush repaints without being given a new one. The brushes start with the
 * light palette.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Mirara.Desktop;

public static class Theme
{
    /// <summary>
    /// Must stay declared before the brush fields: static initializers run in text order, and Paint
    /// adds to this map. Update throws KeyNotFoundException for a brush that Paint did not create.
    /// </summary>
    static readonly Dictionary<SolidColorBrush, Swatch> swatches = new();
    /// <summary>
    /// "Dark" always wins, "System" follows the OS flag, and any other string, including a
    /// different casing, gives light.
    /// </summary>
    public static bool UseDark(string choice, bool systemDark) => choice == "Dark" || (choice == "System" && systemDark);
    static SolidColorBrush Paint(Color color)
    {
        var brush = new SolidColorBrush();
        var swatch = new Swatch(color);
        swatches.Add(brush, swatch);
        // The brush takes its color through a binding to the swatch, not by direct assignment.
        BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding("Color") { Source = swatch });
        return brush;
    }
    static void Update(SolidColorBrush brush, Color value)
    {
        swatches[brush].Set(value);
        // Refreshes the brush at once, in addition to the PropertyChanged event the swatch raises.
        BindingOperations.GetBindingExpression(brush, SolidColorBrush.ColorProperty)?.UpdateTarget();
    }
    public static readonly SolidColorBrush Background = Paint(Color.FromRgb(242, 244, 247));
    public static readonly SolidColorBrush Surface = Paint(Colors.White);
    public static readonly SolidColorBrush Text = Paint(Color.FromRgb(30, 35, 40));
    public static readonly SolidColorBrush Muted = Paint(Color.FromRgb(85, 95, 105));
    public static readonly SolidColorBrush Border = Paint(Color.FromRgb(215, 221, 227));
    public static readonly SolidColorBrush Accent = Paint(Color.FromRgb(39, 86, 65));
    public static readonly SolidColorBrush Hover = Paint(Color.FromRgb(225, 234, 242));
    public static readonly SolidColorBrush InactiveSelection = Paint(Color.FromRgb(85, 98, 114));
    public static readonly SolidColorBrush Selection = Paint(Color.FromRgb(28, 86, 148));
    public static readonly SolidColorBrush TabSelected = Paint(Color.FromRgb(218, 233, 249));
    public static readonly SolidColorBrush WorkspaceTabSelected = Paint(Color.FromRgb(217, 240, 227));
    public static readonly SolidColorBrush IconBlue = Paint(Color.FromRgb(24, 100, 177));
    public static readonly SolidColorBrush IconGreen = Paint(Color.FromRgb(21, 125, 75));
    public static readonly SolidColorBrush IconRed = Paint(Color.FromRgb(183, 53, 61));
    public static readonly SolidColorBrush IconAmber = Paint(Color.FromRgb(153, 99, 12));
    public static readonly SolidColorBrush IconPurple = Paint(Color.FromRgb(121, 76, 177));
    /// <summary>
    /// Set(false) restores the exact colors given to Paint. Selection is not updated here, so it
    /// keeps one color in both modes.
    /// </summary>
    public static void Set(bool dark)
    {
        Update(InactiveSelection, dark ? Color.FromRgb(63, 76, 92) : Color.FromRgb(85, 98, 114));
        Update(TabSelected, dark ? Color.FromRgb(24, 57, 87) : Color.FromRgb(218, 233, 249));
        Update(WorkspaceTabSelected, dark ? Color.FromRgb(25, 65, 48) : Color.FromRgb(217, 240, 227));
        Update(Background, dark ? Color.FromRgb(20, 23, 27) : Color.FromRgb(242, 244, 247));
        Update(Surface, dark ? Color.FromRgb(27, 31, 36) : Colors.White);
        Update(Text, dark ? Color.FromRgb(235, 238, 242) : Color.FromRgb(30, 35, 40));
        Update(Muted, dark ? Color.FromRgb(177, 187, 198) : Color.FromRgb(85, 95, 105));
        Update(Border, dark ? Color.FromRgb(47, 53, 61) : Color.FromRgb(215, 221, 227));
        Update(Hover, dark ? Color.FromRgb(38, 45, 53) : Color.FromRgb(225, 234, 242));
        Update(Accent, dark ? Color.FromRgb(111, 208, 166) : Color.FromRgb(39, 86, 65));
        Update(IconBlue, dark ? Color.FromRgb(102, 177, 255) : Color.FromRgb(24, 100, 177));
        Update(IconGreen, dark ? Color.FromRgb(94, 211, 151) : Color.FromRgb(21, 125, 75));
        Update(IconRed, dark ? Color.FromRgb(255, 132, 137) : Color.FromRgb(183, 53, 61));
        Update(IconAmber, dark ? Color.FromRgb(241, 189, 79) : Color.FromRgb(153, 99, 12));
        Update(IconPurple, dark ? Color.FromRgb(194, 157, 249) : Color.FromRgb(121, 76, 177));
    }
    /// <summary>
    /// Holds one brush's current color and notifies the binding when Set changes it.
    /// </summary>
    private sealed class Swatch : INotifyPropertyChanged
    {
        public Swatch(Color color) => Color = color;
        public Color Color { get; private set; }
        public event PropertyChangedEventHandler? PropertyChanged;
        public void Set(Color value)
        {
            Color = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
        }
    }
}
