using System.Globalization;
using System.Windows.Data;

namespace UI.Desktop;

public sealed class EventPartConverter : IValueConverter
{
    private static readonly string[] AlertWords = ["fail", "error", "blocked", "unhealthy", "dropped", "refused", "not ", "lost", "killswitch"];
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        string text = value as string ?? string.Empty;
        // A prefix counts as a timestamp only in the form hh:mm:ss followed by a space. For
        // "12:34:56 NAT active" the time is "12:34:56" and the body is "NAT active"; other text
        // keeps its body whole.
        bool timestamped = text.Length > 9 && text[2] == ':' && text[5] == ':' && text[8] == ' ';
        string time = timestamped ? text[..8] : string.Empty;
        string body = timestamped ? text[9..] : text;
        return (parameter as string) switch
        {
            "Time" => time,
            "Tone" => AlertWords.Any(word => body.Contains(word, StringComparison.OrdinalIgnoreCase)) ? "Alert" : "Normal",
            _ => body,
        };
    }
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}


public sealed class ReadoutRowsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        string[] lines = (value as string ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return lines.Select(line =>
        {
            // Key and value are split at the first double space. "tunnel  up" gives ("tunnel",
            // "up"); a line without one gives the whole line with an empty value.
            int gap = line.IndexOf("  ", StringComparison.Ordinal);

            return gap >= 0
                ? new KeyValuePair<string, string>(line[..gap].Trim(), line[gap..].Trim())
                : new KeyValuePair<string, string>(line.Trim(), string.Empty);
        }).ToArray();
    }
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Negates a boolean in both directions; anything that is not a boolean becomes false.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
}
