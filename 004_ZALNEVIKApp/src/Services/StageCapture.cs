using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.App.Stage;
using ZALNEVIK.App.Views;

namespace ZALNEVIK.App.Services;

/// <summary>
/// A stage drawn off screen at the size of a video, for recording: a <see cref="StageView"/> in
/// capture mode over <c>stageContext</c>, hosted in a hidden window so it lays out, loads and
/// follows its bindings like the one on screen, and copied out as BGRA pixels one frame at a time.
/// </summary>
public sealed class StageCapture : IDisposable
{
    private readonly HwndSource _host;
    private readonly StageView _view;
    private readonly RenderTargetBitmap _bitmap;
    private readonly int _width;
    private readonly int _height;

    /// <param name="offline">
    /// An export, whose stage follows a clock driven by hand, rather than a live recording. Both
    /// are drawn the same way: the caller sets the pace.
    /// </param>
    public StageCapture(object stageContext, int width, int height, bool offline)
    {
        _width = width;
        _height = height;
        _view = new StageView { IsCapture = true, DataContext = stageContext, Width = width, Height = height };
        // A window never shown: a presentation source for the view, so it is visible to itself
        // (its media decode, its clocks tick) without appearing anywhere.
        _host = new HwndSource(new HwndSourceParameters("StageCapture", width, height)
        {
            WindowStyle = unchecked((int)0x80000000),   // WS_POPUP, without WS_VISIBLE
            ExtendedWindowStyle = 0x08000080            // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        })
        { RootVisual = _view };
        _bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        Layout();
    }

    /// <summary>Whether every photo and video on the stage has its picture for the current time.</summary>
    public bool MediaReady()
    {
        UpdateMedia();
        return Media(_view).All(m => m.IsReady);
    }

    /// <summary>
    /// Copies the stage, width × height × 4 bytes, into <paramref name="bgra"/>.
    /// <paramref name="updateMedia"/> brings the photos and videos to the current time first;
    /// without it they stay as the last <see cref="MediaReady"/> left them.
    /// </summary>
    public void CopyTo(byte[] bgra, bool updateMedia)
    {
        if (updateMedia) UpdateMedia();
        else Layout();
        _bitmap.Clear();
        _bitmap.Render(_view);
        _bitmap.CopyPixels(new Int32Rect(0, 0, _width, _height), bgra, _width * 4, 0);
    }

    private void Layout()
    {
        _view.Measure(new Size(_width, _height));
        _view.Arrange(new Rect(0, 0, _width, _height));
        _view.UpdateLayout();
    }

    private void UpdateMedia()
    {
        Layout();
        foreach (var media in Media(_view)) media.Update(_view);
    }

    /// <summary>The photo and video elements on the stage, wherever they sit.</summary>
    private static IEnumerable<CaptureMedia> Media(DependencyObject parent)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is CaptureMedia media) yield return media;
            foreach (var inner in Media(child)) yield return inner;
        }
    }

    public void Dispose()
    {
        // Taking the view out unloads it, which closes its decoders.
        _host.RootVisual = null;
        _host.Dispose();
    }
}
