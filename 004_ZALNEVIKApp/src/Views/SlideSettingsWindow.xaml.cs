using System.Windows;
using System.Windows.Input;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Impostazioni della singola slide.
/// </summary>
public partial class SlideSettingsWindow : Window
{
    public SlideSettingsWindow(SlideViewModel slide, PresentationsViewModel choices)
    {
        // Set before InitializeComponent so that bindings to Choices, which has no change
        // notification, see the value when the XAML loads.
        Choices = choices;
        InitializeComponent();
        Services.UiScale.Attach(this);
        DataContext = slide;
        Title = L.T("Impostazioni della slide");
    }

    public PresentationsViewModel Choices { get; }

    // Where the last drag step on the picture was, in stage pixels; null when no drag is on.
    private Point? _panFrom;

    private void OnPanStart(object sender, MouseButtonEventArgs e)
    {
        _panFrom = e.GetPosition((IInputElement)sender);
        ((UIElement)sender).CaptureMouse();
    }

    private void OnPan(object sender, MouseEventArgs e)
    {
        if (_panFrom is not { } from) return;
        var at = e.GetPosition((IInputElement)sender);
        ((SlideViewModel)DataContext).PanBy(at.X - from.X, at.Y - from.Y);
        _panFrom = at;
    }

    private void OnPanEnd(object sender, MouseButtonEventArgs e)
    {
        _panFrom = null;
        ((UIElement)sender).ReleaseMouseCapture();
    }
}
