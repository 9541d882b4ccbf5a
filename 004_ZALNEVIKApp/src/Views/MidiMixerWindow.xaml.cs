using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

/// <summary>The MIDI mixer of the playing song: its channels, SoundFont, encoding and melody.</summary>
public partial class MidiMixerWindow : Window
{
    private readonly MidiMixerViewModel _vm;

    public MidiMixerWindow(MidiMixerViewModel vm)
    {
        InitializeComponent();
        UiScale.Attach(this);
        DataContext = _vm = vm;
    }

    private void OnGuideVoice(object sender, RoutedEventArgs e) => _vm.ToggleGuideVoice();

    protected override void OnClosed(EventArgs e)
    {
        // The view model follows the player; it belongs to this window and goes with it.
        _vm.Dispose();
        base.OnClosed(e);
    }
}
