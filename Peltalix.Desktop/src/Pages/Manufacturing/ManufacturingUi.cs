/*
 * Builds the shared look of the manufacturing windows: a fixed brush palette, small factory
 * methods that return pre-styled WPF cards, labels, inputs, combo boxes, buttons, headers and
 * labelled fields, and a method that sizes and orients a window. Callers compose these pieces
 * directly. Field wraps a control built by Input or Combo under a Label, and Prepare sets up a
 * window's title, size, position and layout direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Pages.Manufacturing;

internal static class ManufacturingUi
{
    /// <summary>
    /// One brush instance per color is created once and shared by every element these methods
    /// build.
    /// </summary>
    public static readonly Brush Navy = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#173B70"));
    public static readonly Brush Gold = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0A914"));
    public static readonly Brush Soft = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F8FC"));
    public static readonly Brush Border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4F2"));
    public static readonly Brush Green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#159A62"));
    public static readonly Brush Red = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E45B5B"));

    /// <summary>
    /// A null margin falls back to 8 on all sides, and a null padding falls back to 16.
    /// </summary>
    public static Border Card(UIElement child, Thickness? margin = null, Thickness? padding = null) => new()
    {
        Background = Brushes.White,
        BorderBrush = Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Margin = margin ?? new Thickness(8),
        Padding = padding ?? new Thickness(16),
        Child = child
    };

    public static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Foreground = Navy,
        Margin = new Thickness(0, 0, 0, 5),
        TextAlignment = TextAlignment.Right
    };

    /// <summary>
    /// A NaN width leaves the size to the layout; Field replaces it anyway when the box is wrapped.
    /// </summary>
    public static TextBox Input(double width = double.NaN) => new()
    {
        Height = 36,
        Width = width,
        BorderBrush = Border,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(8, 5, 8, 5),
        HorizontalContentAlignment = HorizontalAlignment.Center
    };

    public static ComboBox Combo(double width = double.NaN) => new()
    {
        Height = 36,
        Width = width,
        BorderBrush = Border,
        Padding = new Thickness(6),
        HorizontalContentAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// The handler is attached before the button is returned, so callers need no separate
    /// subscription; the background defaults to Gold.
    /// </summary>
    public static Button Action(string text, RoutedEventHandler click, Brush? background = null, double width = 140)
    {
        var button = new Button
        {
            Content = text,
            Height = 40,
            Width = width,
            Margin = new Thickness(5),
            Background = background ?? Gold,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            BorderThickness = new Thickness(0)
        };
        button.Click += click;
        return button;
    }

    public static FrameworkElement Field(string label, Control control, double width = 230)
    {
        // Overwrites any width set earlier, so the 230 default wins over a width passed to Input
        // or Combo.
        control.Width = width;
        return new StackPanel { Margin = new Thickness(6), Children = { Label(label), control } };
    }

    /// <summary>
    /// A null, empty or whitespace sub keeps the header to one line; otherwise sub becomes a second
    /// line under text.
    /// </summary>
    public static TextBlock Header(string text, string sub = "") => new()
    {
        Text = string.IsNullOrWhiteSpace(sub) ? text : $"{text}\n{sub}",
        FontSize = 28,
        FontWeight = FontWeights.Bold,
        Foreground = Navy,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(12),
        LineHeight = 34
    };

    public static void Prepare(Window w, string title, double width = 1180, double height = 760)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        w.MinWidth = 980;
        w.MinHeight = 650;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.Background = Soft;
        // Right-to-left flow mirrors the whole window, which matches the right-aligned labels
        // built above.
        w.FlowDirection = FlowDirection.RightToLeft;
    }
}
