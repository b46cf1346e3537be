using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TViewAlertsCopier;

/// <summary>
/// The dark colours of every window. Brushes are frozen, so one instance is shared everywhere and
/// a window's Background is this very object.
/// </summary>
internal static class Theme
{
    internal static SolidColorBrush Background { get; } = Brush("#111418");
    internal static SolidColorBrush Foreground { get; } = Brush("#E6E9EF");
    internal static SolidColorBrush Muted { get; } = Brush("#9AA3AF");
    internal static SolidColorBrush Green { get; } = Brush("#2FBF71");
    private static SolidColorBrush Surface { get; } = Brush("#1B2027");
    private static SolidColorBrush Line { get; } = Brush("#2E3540");

    internal static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Colours, icon and dark title bar of a window. The handle exists only from SourceInitialized
    /// on, so the title bar is styled there.
    /// </summary>
    internal static void Apply(Window window)
    {
        window.Background = Background;
        window.Foreground = Foreground;
        window.Icon = AppAssets.Icon;
        window.FontFamily = new("Segoe UI");
        window.FontSize = 13;
        window.Resources[typeof(Button)] = ButtonStyle;
        window.SourceInitialized += (_, _) => NativeExtra.DarkTitleBar(new WindowInteropHelper(window).Handle);
    }

    /// <summary>
    /// A read-only table: no new-item row, so its rows are exactly its items, also for UI
    /// Automation's GridPattern.
    /// </summary>
    internal static DataGrid Table(string name) => new()
    {
        Name = name,
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        Background = Background,
        RowBackground = Background,
        AlternatingRowBackground = Surface,
        Foreground = Foreground,
        BorderBrush = Line,
        HorizontalGridLinesBrush = Line,
        VerticalGridLinesBrush = Line,
        ColumnHeaderStyle = HeaderStyle
    };

    private static Style HeaderStyle { get; } = Sealed(new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Surface),
            new Setter(Control.ForegroundProperty, Muted),
            new Setter(Control.BorderBrushProperty, Line),
            new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
            new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4))
        }
    });

    /// <summary>
    /// The system button turns light blue under the pointer, which would hide light text, so
    /// buttons get a flat dark face instead. The caption still comes from Content, which is also
    /// the button's automation name.
    /// </summary>
    private static Style ButtonStyle { get; } = Sealed(new Style(typeof(Button))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Surface),
            new Setter(Control.ForegroundProperty, Foreground),
            new Setter(Control.BorderBrushProperty, Line),
            new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)),
            new Setter(Control.TemplateProperty, XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">" +
                "<Border x:Name=\"Face\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"4\" Padding=\"{TemplateBinding Padding}\">" +
                "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Face\" Property=\"BorderBrush\" Value=\"#8CA5FF\"/></Trigger>" +
                "<Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Face\" Property=\"BorderBrush\" Value=\"#8CA5FF\"/></Trigger>" +
                "<Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Face\" Property=\"Background\" Value=\"#2A313B\"/></Trigger>" +
                "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>"))
        }
    });

    private static Style Sealed(Style style)
    {
        style.Seal();
        return style;
    }
}

internal static class AppAssets
{
    /// <summary>
    /// Decoded once, on first use, which comes after the Application exists so the pack URI
    /// resolves; frozen so every window shares it.
    /// </summary>
    internal static ImageSource Icon { get; } = Load();

    private static ImageSource Load()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new("pack://application:,,,/Assets/AppIcon.png");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
