/*
 * Builds the logo once from an embedded SVG resource by turning each top-level rect, circle or
 * path element into a WPF drawing call, then freezes and shares the result. Mark and Lockup each
 * create new controls around that single image.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace Mirara.Desktop;

public static class Brand
{
    /// <summary>
    /// Built by the static initializer, so a missing resource or an unsupported element fails on
    /// first use of Brand.
    /// </summary>
    static readonly ImageSource source = Load();
    public static ImageSource Source => source;
    private static ImageSource Load()
    {
        using var stream = typeof(Brand).Assembly.GetManifestResourceStream("Mirara.Brand.svg")!;
        var svg = XDocument.Load(stream).Root!;
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            foreach (var element in svg.Elements())
            {
                // A missing attribute reads as 0, and invariant parsing keeps "1.5" working under
                // any locale.
                double Number(string key) => double.Parse(element.Attribute(key)?.Value ?? "0", CultureInfo.InvariantCulture);
                // An absent attribute or "none" gives a null brush, so no fill or stroke is drawn.
                Brush? Color(string key) => element.Attribute(key) is { } value && value.Value != "none"
                    ? (Brush)new BrushConverter().ConvertFromInvariantString(value.Value)! : null;
                var stroke = Color("stroke") is { } paint ? new Pen(paint, Number("stroke-width"))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round,
                } : null;
                switch (element.Name.LocalName)
                {
                    case "rect":
                        // rx is used for both corner radii.
                        context.DrawRoundedRectangle(Color("fill"), stroke, new System.Windows.Rect(
                            Number("x"), Number("y"), Number("width"), Number("height")), Number("rx"), Number("rx"));
                        break;
                    case "circle":
                        context.DrawEllipse(Color("fill"), stroke, new System.Windows.Point(Number("cx"), Number("cy")),
                            Number("r"), Number("r"));
                        break;
                    case "path":
                        context.DrawGeometry(Color("fill"), stroke, Geometry.Parse(element.Attribute("d")!.Value));
                        break;
                    default:
                        throw new InvalidDataException("Unsupported Mirara brand shape.");
                }
            }
        }
        var image = new DrawingImage(drawing);
        // Freezing makes the shared image immutable and usable from any thread.
        image.Freeze();
        return image;
    }
    public static System.Windows.Controls.Image Mark(double size) => new()
    {
        Source = source, Width = size, Height = size, Stretch = Stretch.Uniform,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };
    public static System.Windows.FrameworkElement Lockup(double size)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 0, 0, 15) };
        panel.Children.Add(Mark(size));
        // The text is the same size as the mark, and its Theme.Text brush follows light and dark
        // switches.
        panel.Children.Add(new TextBlock { Text = "mirara", FontSize = size,
            FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(12, 0, 0, 0),
            Foreground = Theme.Text });
        return panel;
    }
}
