using System.ComponentModel;
using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

/// <summary>
/// The headphone preview: the song opened from the library, a playlist, the queue or the quiz,
/// with its own transport and volume. Closing it stops the preview; its place and size are kept.
/// </summary>
public partial class PreviewWindow : Window
{
    public PreviewWindow(PreviewViewModel vm)
    {
        InitializeComponent();
        UiScale.Attach(this);
        DataContext = vm;
        var s = App.Current.Settings;
        if (s.PreviewWidth is > 0 and var width && s.PreviewHeight is > 0 and var height)
        {
            Width = width;
            Height = height;
        }
        if (s.PreviewLeft is { } left && s.PreviewTop is { } top && MainWindow.IsReachable(left, top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var s = App.Current.Settings;
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.PreviewLeft = bounds.Left;
        s.PreviewTop = bounds.Top;
        s.PreviewWidth = bounds.Width;
        s.PreviewHeight = bounds.Height;
        App.Current.SaveSettings();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        App.Current.Preview?.Close();
        base.OnClosed(e);
    }
}
