using System.Windows;
using System.Windows.Media;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The interface zoom of the settings (100, 110, 125, 150 %): every attached window lays out its
/// content through one shared scale, so a new value applies live to all of them.
/// </summary>
public static class UiScale
{
    private static readonly ScaleTransform Scale = new(1, 1);

    public static void Apply(int percent)
    {
        Scale.ScaleX = Scale.ScaleY = percent / 100.0;
    }

    public static void Attach(Window window)
    {
        // A Window cannot take a layout transform itself, so its root element does.
        if (window.Content is FrameworkElement root) root.LayoutTransform = Scale;
    }
}
