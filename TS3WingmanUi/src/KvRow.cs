/*
 * Holds one key with an editable value for data binding, and offers a colour swatch when the value
 * reads as comma-separated byte components.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace TS3Wingman.Ui;

public sealed class KvRow : INotifyPropertyChanged
{
    private string _value;

    public string Key { get; }
    /// <summary>
    /// Raises change notices for both Value and ColorPreview, so a bound swatch redraws when the
    /// text changes; it fires even when the value is unchanged.
    /// </summary>
    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorPreview)));
        }
    }

    /// <summary>
    /// A new brush is built on each read; the result is null when the text is not a colour.
    /// </summary>
    public SolidColorBrush? ColorPreview
    {
        get
        {
            if (!TryParseColor(_value, out var c)) return null;
            return new SolidColorBrush(c);
        }
    }

    public KvRow(string key, string value) { Key = key; _value = value; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Takes three or four comma-separated parts, each trimmed and parsed as a byte, with the
    /// fourth as alpha. For example, "255, 128, 0" gives A=255 R=255 G=128 B=0. "1,2,256" fails
    /// because 256 overflows a byte, and parts beyond the fourth are ignored.
    /// </summary>
    internal static bool TryParseColor(string? val, out System.Windows.Media.Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(val)) return false;
        // support "R,G,B" (alpha defaults to 255)
        var parts = val.Split(',');
        if (parts.Length < 3) return false;
        if (!byte.TryParse(parts[0].Trim(), out var r)) return false;
        if (!byte.TryParse(parts[1].Trim(), out var g)) return false;
        if (!byte.TryParse(parts[2].Trim(), out var b)) return false;
        byte a = 255;
        if (parts.Length >= 4 && !byte.TryParse(parts[3].Trim(), out a)) return false;
        color = System.Windows.Media.Color.FromArgb(a, r, g, b);
        return true;
    }
}
