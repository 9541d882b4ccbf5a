using System.ComponentModel;
using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Finestra degli effetti voce; la sua posizione è ricordata tra un'apertura e l'altra.
/// </summary>
public partial class VoiceFxWindow : Window
{
    private readonly VoiceFxViewModel _vm;

    public VoiceFxWindow(VoiceFxViewModel vm)
    {
        InitializeComponent();
        // Modalità semplice: larghezza ridotta.
        if (vm.IsSimple) Width = 720;
        UiScale.Attach(this);
        DataContext = _vm = vm;
        RestorePlacement();
    }

    /// <summary>
    /// La finestra torna dove l'utente l'ha lasciata, se quel punto cade ancora su uno
    /// schermo collegato.
    /// </summary>
    private void RestorePlacement()
    {
        var settings = App.Current.Settings;
        // Restores the position only if it is no more than 50 px beyond the left or top edge and
        // at least 100 px inside the right and bottom edges, so part of the window stays
        // reachable.
        if (settings.VoiceFxLeft is { } left && settings.VoiceFxTop is { } top
            && left > SystemParameters.VirtualScreenLeft - 50
            && top > SystemParameters.VirtualScreenTop - 50
            && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
            && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var settings = App.Current.Settings;
        // When maximized or minimized, Left and Top do not reflect the normal position, so
        // RestoreBounds is saved instead.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        settings.VoiceFxLeft = bounds.Left;
        settings.VoiceFxTop = bounds.Top;
        App.Current.SaveSettings();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The view model belongs to the window and is disposed when it closes; the instance must
        // not be reused.
        _vm.Dispose();
        base.OnClosed(e);
    }
}
