using Avalonia.Controls;

namespace Qualarex.Launcher.Controls;

/// <summary>Avalonia's own ColorPicker (a swatch with a drop-down editor), styled as one.</summary>
public class CompactColorPicker : ColorPicker
{
    /// <summary>
    /// Reuses ColorPicker's theme; without this, Avalonia would look for a style keyed to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ColorPicker);
}
