using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Controller-style adjust: hover a control and roll the wheel. Attached properties on the
/// control itself name the commands to fire per notch.
///
/// <code>
/// &lt;Slider views:WheelAdjust.Up="{Binding BassUpCommand}" .../&gt;
/// &lt;Button  views:WheelAdjust.Up="{Binding ZoomInCommand}"/&gt;
/// </code>
///
/// A slider with no command for the rolled direction steps by its own small change.
/// <c>RegisterSliders</c> routes the wheel only to whichever slider was clicked last, so one
/// hover does not scatter a wheelful of notches as the cursor crosses every slider on the way.
/// </summary>
public static class WheelAdjust
{
    public static readonly DependencyProperty UpProperty =
        DependencyProperty.RegisterAttached("Up", typeof(ICommand), typeof(WheelAdjust), new(null, OnAttach));
    public static readonly DependencyProperty DownProperty =
        DependencyProperty.RegisterAttached("Down", typeof(ICommand), typeof(WheelAdjust), new(null, OnAttach));

    /// <summary>Left double-click fires this command: put the value back where it started this song.</summary>
    public static readonly DependencyProperty ResetProperty =
        DependencyProperty.RegisterAttached("Reset", typeof(ICommand), typeof(WheelAdjust), new(null, OnAttach));

    public static ICommand? GetUp(DependencyObject d) => (ICommand?)d.GetValue(UpProperty);
    public static void SetUp(DependencyObject d, ICommand? value) => d.SetValue(UpProperty, value);
    public static ICommand? GetDown(DependencyObject d) => (ICommand?)d.GetValue(DownProperty);
    public static void SetDown(DependencyObject d, ICommand? value) => d.SetValue(DownProperty, value);
    public static ICommand? GetReset(DependencyObject d) => (ICommand?)d.GetValue(ResetProperty);
    public static void SetReset(DependencyObject d, ICommand? value) => d.SetValue(ResetProperty, value);

    private static readonly DependencyProperty PendingDeltaProperty =
        DependencyProperty.RegisterAttached("PendingDelta", typeof(int), typeof(WheelAdjust), new(0));
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(WheelAdjust), new(false));

    private static void OnAttach(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Each element is wired only once, however many of Up, Down and Reset get set. A
        // non-UIElement target gets no handlers at all.
        if (d is not UIElement element || (bool)d.GetValue(AttachedProperty)) return;
        d.SetValue(AttachedProperty, true);

        element.PreviewMouseWheel += OnWheel;
        element.PreviewMouseLeftButtonDown += OnMouseDown;

        // Bare panels only receive mouse events where something paints their background.
        if (d is Panel p && p.Background is null) p.Background = Brushes.Transparent;
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var d = (DependencyObject)sender;
        // The wheel is marked handled even when no step fires, so a partial notch never scrolls an
        // enclosing ScrollViewer.
        e.Handled = true;

        var pending = (int)d.GetValue(PendingDeltaProperty) + e.Delta;
        // Wheel delta accumulates per element, so high-resolution wheels that send deltas under
        // 120 still add up to whole notches. Integer division truncates toward zero, so a pending
        // -250 gives -2 steps and leaves -10 carried with its sign.
        var steps = pending / 120;                                   // WHEEL_DELTA per notch
        d.SetValue(PendingDeltaProperty, pending - steps * 120);
        if (steps == 0) return;

        var command = steps > 0 ? GetUp(d) : GetDown(d);
        if (command is null)
        {
            // Plain slider: its own small change per notch.
            if (sender is Slider s) s.Value += steps * s.SmallChange;
            return;
        }
        // One Execute per notch, so three notches in one event fire the command three times. Each
        // call checks CanExecute again, which lets a command stop partway when it reaches its
        // limit.
        for (int i = 0; i < Math.Abs(steps); i++)
            if (command.CanExecute(null)) command.Execute(null);
    }

    // The slider clicked last is the one the wheel adjusts; a roll over any other slider is
    // left alone. Each notch runs the slider's own IncreaseSmall / DecreaseSmall command.
    private static readonly WeakReference<Slider?> Selected = new(null);

    public static void RegisterSliders()
    {
        // The last argument is handledEventsToo, so the click still selects the slider when its
        // thumb or track has already handled it.
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseLeftButtonDownEvent,
            (MouseButtonEventHandler)((sender, _) => Selected.SetTarget((Slider)sender)), true);
        EventManager.RegisterClassHandler(typeof(Slider), UIElement.PreviewMouseWheelEvent,
            (MouseWheelEventHandler)((sender, e) =>
            {
                // A slider that also has Up or Down bound is left to the attached-property handler,
                // so it is not stepped twice and its commands still fire.
                if (e.Handled || !Selected.TryGetTarget(out var s) || !ReferenceEquals(s, sender)) return;
                if (GetUp(s) is not null || GetDown(s) is not null) return;
                e.Handled = true;

                var pending = (int)s.GetValue(PendingDeltaProperty) + e.Delta;
                var steps = pending / 120;                           // WHEEL_DELTA per notch
                s.SetValue(PendingDeltaProperty, pending - steps * 120);

                // With zero steps the loop body never runs, so picking DecreaseSmall here has no
                // effect.
                var command = steps > 0 ? Slider.IncreaseSmall : Slider.DecreaseSmall;
                for (int i = 0; i < Math.Abs(steps); i++) command.Execute(null, s);
            }));
    }

    /// <summary>
    /// Double-click anywhere on the control body fires the reset command. A double-click on a
    /// button inside the control is left to the button.
    /// </summary>
    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || GetReset((DependencyObject)sender) is not { } reset) return;
        // This is checked before Handled is set, so a double-click on an inner button still
        // reaches that button.
        if (IsOnButton(e.OriginalSource as DependencyObject, (DependencyObject)sender)) return;

        e.Handled = true;
        if (reset.CanExecute(null)) reset.Execute(null);
    }

    private static bool IsOnButton(DependencyObject? d, DependencyObject root)
    {
        // Content elements are not Visuals, so the walk switches to the logical parent for them.
        // GetParent on a Visual would throw for these.
        for (; d is not null && d != root; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ButtonBase) return true;
        return false;
    }
}
