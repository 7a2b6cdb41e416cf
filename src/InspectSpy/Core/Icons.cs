/*
 * Holds the shared colour brushes for severities, text and tree markers. ForSeverity maps a
 * Severity value to one of these brushes. SeverityBrushConverter exposes that same mapping to XAML
 * bindings, so bindings and TreeNode pick the same colour for a given severity.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace InspectSpy.Core;

public static class Palette
{
    /// <summary>
    /// Each brush is frozen once it is made, so it is immutable and can be shared by every node and
    /// read from any thread.
    /// </summary>
    static SolidColorBrush B(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }

    // Severity.
    public static readonly SolidColorBrush Critical = B(0xE5, 0x48, 0x4D);
    public static readonly SolidColorBrush High = B(0xE0, 0x8A, 0x45);
    public static readonly SolidColorBrush Medium = B(0xCF, 0xB6, 0x5E);
    public static readonly SolidColorBrush Low = B(0x8C, 0x95, 0xA1);
    public static readonly SolidColorBrush Info = B(0x4A, 0x4D, 0x54);

    // Text.
    public static readonly SolidColorBrush Silver = B(0xF1, 0xF2, 0xF4);
    public static readonly SolidColorBrush Text = B(0xD4, 0xD6, 0xDA);
    public static readonly SolidColorBrush Muted = B(0xA2, 0xA6, 0xAD);
    public static readonly SolidColorBrush Dim = B(0x80, 0x83, 0x8B);

    // Tree glyph tints — neutral, just enough to scan categories.
    public static readonly SolidColorBrush KindNs = B(0x6E, 0x72, 0x7A);
    public static readonly SolidColorBrush KindClass = B(0xE6, 0xE8, 0xEB);
    public static readonly SolidColorBrush KindIface = B(0x9F, 0xAE, 0xC0);
    public static readonly SolidColorBrush KindStruct = B(0xBC, 0xB3, 0xA4);
    public static readonly SolidColorBrush KindEnum = B(0xA4, 0xB8, 0xA6);
    public static readonly SolidColorBrush KindMethod = B(0xB8, 0xBC, 0xC3);
    public static readonly SolidColorBrush KindField = B(0x6F, 0x75, 0x7E);
    public static readonly SolidColorBrush KindProp = B(0x9A, 0xA0, 0xA8);
    public static readonly SolidColorBrush KindEvent = B(0xC2, 0xA8, 0x8A);
    public static readonly SolidColorBrush KindRes = B(0x8A, 0x86, 0x96);

    /// <summary>
    /// Any value without its own arm, including Severity.Info itself, maps to the Info brush.
    /// </summary>
    public static SolidColorBrush ForSeverity(Severity s) => s switch
    {
        Severity.Critical => Critical,
        Severity.High => High,
        Severity.Medium => Medium,
        Severity.Low => Low,
        _ => Info,
    };
}

/// <summary>
/// A binding value that is not a Severity, including null, gets the Info brush instead of causing
/// an error.
/// </summary>
public sealed class SeverityBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Severity s ? Palette.ForSeverity(s) : Palette.Info;
    /// <summary>
    /// Throws on any call, so the converter only works for one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
