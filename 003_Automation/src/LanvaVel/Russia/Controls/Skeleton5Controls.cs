// SKELETON (issue 5, controls) - replace with real files.
using System.Drawing;
using System.Windows.Forms;
namespace LanvaVel.Russia.Controls
{
    internal class Slider : Control { internal Color TrackColor, FillColor, ThumbColor, ValueColor; internal int ThumbRadius; internal Font ValueFont; }
    internal class ToggleSwitch : CheckBox { internal Color OnBackColor, OffBackColor, ThumbColor; internal bool UseThumbShadow; }
    internal class PinkCheckBox : CheckBox { internal Color OnBackColor, OffBackColor, OffBorderColor, CheckMarkColor; }
    internal class ComboBox : Control { internal Color FillColor; internal int HeaderHeight, ItemHeight; }
    internal class CommandButton : Button { internal int CornerRadius, HorizontalPadding; internal Color BackColorNormal, BackColorHover, BackColorPressed, BorderColorNormal, BorderColorHover, BorderColorPressed; }
    internal class ScrollBar : Control { internal Color TrackColor, ThumbColor, ThumbHoverColor; }
    internal class ScrollHost : Panel { }
    internal class HiddenPanel : Panel { }
    internal class BorderedPanel : App.TintedPanel2 { }
}
namespace LanvaVel.Russia.Forms
{
    internal class DemorganJobSettingsRow : UserControl { internal DemorganJobSettingsRow(System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.SettingRowBinding> bindings) { } internal int LayoutRow(int width) => throw new System.NotImplementedException(); }
    internal class FarmSettingsRow : UserControl { internal FarmSettingsRow(System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.SettingRowBinding> bindings) { } internal int LayoutRow(int width) => throw new System.NotImplementedException(); }
    internal class FishingSettingsRow : UserControl { internal FishingSettingsRow(System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.SettingRowBinding> bindings, System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.FishChoiceBinding> fish, string[] presets, System.Action<int> applyPreset) { } internal int LayoutRow(int width) => throw new System.NotImplementedException(); }
}
