using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace FCModHub.UI.Styles;

/// <summary>
/// A focusable row whose whole surface acts for the check box inside it: a left click anywhere on
/// the row, or Enter or Space while it has focus, toggles the first enabled ToggleButton in its
/// content. A click that starts on an element marked SuppressActivation is left to that element,
/// so clicking the check box itself toggles it once, not twice.
/// </summary>
public class ActionArea : ContentControl
{
    /// <summary>
    /// The row's single accessible name. Set on the row, it becomes its AutomationProperties.Name,
    /// so assistive technology announces one name for the row rather than each text inside it.
    /// </summary>
    public static readonly AttachedProperty<string?> QuietAccessibilityProperty =
        AvaloniaProperty.RegisterAttached<ActionArea, Control, string?>("QuietAccessibility");

    public static readonly AttachedProperty<bool> SuppressActivationProperty =
        AvaloniaProperty.RegisterAttached<ActionArea, Control, bool>("SuppressActivation");

    static ActionArea()
    {
        FocusableProperty.OverrideDefaultValue<ActionArea>(true);
        QuietAccessibilityProperty.Changed.AddClassHandler<Control>((control, e) =>
            AutomationProperties.SetName(control, e.NewValue as string));
    }

    /// <summary>
    /// Uses the ContentControl template of the theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ContentControl);

    public static string? GetQuietAccessibility(Control control) => control.GetValue(QuietAccessibilityProperty);

    public static void SetQuietAccessibility(Control control, string? value) =>
        control.SetValue(QuietAccessibilityProperty, value);

    public static bool GetSuppressActivation(Control control) => control.GetValue(SuppressActivationProperty);

    public static void SetSuppressActivation(Control control, bool value) =>
        control.SetValue(SuppressActivationProperty, value);

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.Handled || e.InitialPressMouseButton != MouseButton.Left || IsSuppressed(e.Source))
            return;
        // A press dragged off the row before release does not count.
        if (!new Rect(Bounds.Size).Contains(e.GetPosition(this)))
            return;

        e.Handled = Activate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Key is not (Key.Enter or Key.Space))
            return;

        e.Handled = Activate();
    }

    private bool IsSuppressed(object? source)
    {
        // Walks from the clicked element up to this row.
        for (var visual = source as Visual; visual is not null && !ReferenceEquals(visual, this);
             visual = visual.GetVisualParent())
        {
            if (visual is Control control && GetSuppressActivation(control))
                return true;
        }

        return false;
    }

    private bool Activate()
    {
        var toggle = this.GetVisualDescendants().OfType<ToggleButton>()
            .FirstOrDefault(candidate => candidate.IsEffectivelyEnabled);
        if (toggle is null)
            return false;

        toggle.IsChecked = toggle.IsChecked != true;
        return true;
    }
}
