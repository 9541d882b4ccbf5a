using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Updates;

namespace ZALNEVIK.App.Views;

/// <summary>
/// The options window over <see cref="SettingsViewModel"/>. OK writes the controls onto the
/// settings and applies what changed; theme and interface size apply while they are picked and
/// go back when the window closes without OK.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>The donation page, on the program's own site.</summary>
    private const string DonateUrl = "https://" + UpdateManifest.Host + "/donate";

    private readonly MainViewModel _main;
    private readonly SettingsViewModel _vm;
    private readonly IDialogs _dialogs;
    private bool _applied;

    /// <summary>Opens the options over <paramref name="owner"/> and waits until they are closed.</summary>
    /// <param name="firstRun">No library yet: the window opens on the library page with a hint.</param>
    public static void Open(Window owner, MainViewModel main, bool firstRun)
    {
        var dialogs = new Dialogs();
        Func<string?, MetronomeSound, int, bool, string?>? test = App.Current.Metronome is { } metronome ? metronome.Test : null;
        var vm = new SettingsViewModel(App.Current.Settings, dialogs, () => main.Player.Engine, main.Library.CountRemovable,
            test, main.Queue.Battle.IsOn, main.Queue.CanEditPort, main.Queue.CanEditPin);
        ModalDialog.Show(new SettingsWindow(main, vm, dialogs, firstRun) { Owner = owner });
    }

    /// <summary>Opens the donation page in the browser.</summary>
    public static void OpenDonatePage(Window owner)
    {
        try { Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageDialog.Show(owner, ex.Message, "SolsaVex", MessageKind.Warning);
        }
    }

    private SettingsWindow(MainViewModel main, SettingsViewModel vm, IDialogs dialogs, bool firstRun)
    {
        InitializeComponent();
        UiScale.Attach(this);
        _main = main;
        _dialogs = dialogs;
        var s = App.Current.Settings;
        if (s.SettingsWidth is { } width && s.SettingsHeight is { } height)
        {
            Width = Math.Max(MinWidth, width);
            Height = Math.Max(MinHeight, height);
        }
        FirstRunHint.Visibility = firstRun ? Visibility.Visible : Visibility.Collapsed;
        DataContext = _vm = vm;
        vm.PropertyChanged += OnSettingChanged;
    }

    /// <summary>Theme and interface size show at once, before OK.</summary>
    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.SelectedTheme)) App.Current.ApplyTheme(_vm.SelectedTheme.Code);
        else if (e.PropertyName == nameof(SettingsViewModel.SelectedUiScale)) UiScale.Apply(_vm.SelectedUiScale.Percent);
    }

    /// <summary>While a shortcut row waits for its key, every key goes to it.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm.CapturingRow is not { } row) return;
        _vm.Capture(row, Hotkeys.GestureOf(e));
        e.Handled = true;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!_vm.ValidatePort()) return;
        Apply();
        _applied = true;
        ModalDialog.Close(this, true);
    }

    /// <summary>Writes the settings, saves them and brings the program in line with what changed.</summary>
    private void Apply()
    {
        var app = App.Current;
        var s = app.Settings;
        var changes = _vm.ApplyTo(s);
        app.SaveSettingsNow();

        if (changes.LanguageChanged)
            L.Switch(L.Parse(string.IsNullOrWhiteSpace(s.Language) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : s.Language));
        if (changes.DeviceChanged)
        {
            try
            {
                _main.Player.ReplaceEngine(() => App.CreateEngine(s.OutputDeviceId, s.AudioLatencyMs));
                if (App.TakeEngineWarning() is { } warning) _dialogs.Error(warning);
            }
            catch (Exception ex)
            {
                App.Log(ex);
                _dialogs.Error(ex.Message);
            }
        }
        else
        {
            // The delay of the output in use may have changed with the device kept.
            App.ApplyOutputDelay(_main.Player.Engine);
        }
        if (changes.RootsChanged) _ = _main.Library.ApplyRootsAsync(changes.RemovedRoots, changes.AddedRoots);
        if (changes.ModulesChanged)
        {
            _main.ModulesApplied();
            _main.Queue.ModulesApplied();
        }
        // With the effects module off the microphone closes; else it reopens on the devices chosen.
        if (changes.EffectsModeChanged && !s.Modules.EffectsOn) _main.VoiceFx.IsOn = false;
        else _main.VoiceFx.Apply();
        _main.SettingsApplied();
        _main.Queue.SettingsApplied();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var app = App.Current;
        var s = app.Settings;
        // Closed without OK: the theme and size picked go back to the saved ones.
        if (!_applied)
        {
            if (_vm.SelectedTheme.Code != s.Theme) app.ApplyTheme(s.Theme);
            if (_vm.SelectedUiScale.Percent != s.UiScalePercent) UiScale.Apply(s.UiScalePercent);
        }
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.SettingsWidth = bounds.Width;
        s.SettingsHeight = bounds.Height;
        app.SaveSettings();
        _vm.PropertyChanged -= OnSettingChanged;
        base.OnClosing(e);
    }
}
