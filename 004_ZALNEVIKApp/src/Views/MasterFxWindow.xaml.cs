/*
 * Shows and edits the music bus output chain stored in Settings.MasterFx, which sliders and
 * toggles change directly through bindings and per-band handlers. Every value change or click
 * bubbles up to Changed, which merges a burst of changes into one deferred Apply and save. Picking
 * a preset replaces the whole chain object and rebuilds the controls, while _loading keeps that
 * rebuild from counting as user edits. A timer polls the compressor's reduction for the meter, and
 * the window position is saved on close and restored on open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Views;

/// <summary>
/// The output chain on the music bus (graphic EQ and compressor): built-in and own presets, every
/// control applied at once and saved in Settings.MasterFx. Its place is kept.
/// </summary>
public partial class MasterFxWindow : Window
{
    /// <summary>The prefix of the user's own presets in MasterFxPresetName.</summary>
    private const string UserPrefix = "user:";

    private readonly MasterFxService _fx;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly IDialogs _dialogs;
    private readonly DispatcherTimer _meter;
    /// <summary>
    /// True while FillPresets or Load set up controls, so the events this raises do not apply, save
    /// or switch presets.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set while an apply is queued, so later changes before it runs add nothing.
    /// </summary>
    private bool _pending;

    /// <summary>
    /// Key is a built-in Id or "user:" plus the name, which keeps the two kinds apart in one list;
    /// Name is what is shown.
    /// </summary>
    private sealed record PresetItem(string Key, string Name);

    public MasterFxWindow(MasterFxService fx, AppSettings settings, Action save, IDialogs dialogs)
    {
        InitializeComponent();
        UiScale.Attach(this);
        _fx = fx;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;
        BypassBox.DataContext = fx;
        // Any control moved: the chain is sent once the binding has written the value.
        AddHandler(RangeBase.ValueChangedEvent, new RoutedEventHandler((_, _) => Changed()));
        // BypassBox is bound to the service, not to the settings, so its clicks are left out of
        // Changed.
        AddHandler(ToggleButton.ClickEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource != BypassBox) Changed(); }));
        _meter = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) => ReductionMeter.Value = Math.Abs(_fx.ReductionDb), Dispatcher);
        _meter.Start();
        FillPresets();
        Load();
        // Both coordinates must be stored and reachable; otherwise the startup location set in
        // XAML stands.
        if (settings.MasterFxLeft is { } left && settings.MasterFxTop is { } top && MainWindow.IsReachable(left, top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
    }

    private MasterFxSettings Current => _settings.MasterFx;

    private void FillPresets()
    {
        _loading = true;
        var items = MasterFxPresets.BuiltIn.Select(p => new PresetItem(p.Id, p.Name))
            .Concat(_settings.MasterFxUserPresets.Select(p => new PresetItem(UserPrefix + p.Name, p.Name)))
            .ToList();
        PresetBox.ItemsSource = items;
        // If no key matches, nothing is selected; _loading stops this selection from reapplying a
        // preset.
        PresetBox.SelectedItem = items.FirstOrDefault(i => i.Key == _settings.MasterFxPresetName);
        _loading = false;
    }

    /// <summary>Shows the chain in the settings on every control, the bands included.</summary>
    private void Load()
    {
        _loading = true;
        // Clearing first makes the bindings read again even when Current is the same object as
        // before.
        DataContext = null;
        DataContext = Current;
        BandsPanel.Children.Clear();
        var bands = Current.Eq.Bands;
        for (var i = 0; i < MasterEqSettings.BandCount; i++)
        {
            // A copy of the index, so each handler writes its own band.
            var band = i;
            var hz = MasterEqSettings.Frequencies[i];
            var slider = new Slider
            {
                Orientation = Orientation.Vertical, Height = 120, Width = double.NaN, Margin = new Thickness(6, 2, 6, 2),
                Minimum = -MasterEqSettings.MaxDb, Maximum = MasterEqSettings.MaxDb, Value = bands[band],
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Writes into whatever chain Current holds when the event fires; the same event also
            // bubbles to Changed.
            slider.ValueChanged += (_, e) => Current.Eq.Bands[band] = e.NewValue;
            var column = new StackPanel();
            column.Children.Add(slider);
            // For example, 12500 Hz shows as "12.5k", 1000 Hz as "1k" and 63 Hz as "63".
            column.Children.Add(new TextBlock { Text = hz >= 1000 ? $"{hz / 1000:0.#}k" : $"{hz:0.#}", HorizontalAlignment = HorizontalAlignment.Center });
            BandsPanel.Children.Add(column);
        }
        _loading = false;
    }

    private void Changed()
    {
        // Dragging a slider fires many ValueChanged events: the first queues one apply, and the
        // rest are dropped until it runs.
        if (_loading || _pending) return;
        _pending = true;
        // After the bindings have written their values back.
        Dispatcher.BeginInvoke(() =>
        {
            _pending = false;
            _fx.Apply();
            _save();
        }, DispatcherPriority.Background);
    }

    private void OnPresetChosen(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PresetBox.SelectedItem is not PresetItem item) return;
        // A user preset is cloned, so later edits do not change the saved copy.
        var chain = item.Key.StartsWith(UserPrefix, StringComparison.Ordinal)
            ? _settings.MasterFxUserPresets.FirstOrDefault(p => UserPrefix + p.Name == item.Key)?.Settings.Clone()
            : MasterFxPresets.Find(item.Key)?.Create();
        // A key with no matching preset leaves the chain as it is.
        if (chain is null) return;
        _settings.MasterFx = chain.Normalize();
        _settings.MasterFxPresetName = item.Key;
        _fx.Apply();
        _save();
        // Rebuilds the controls under _loading, so the new values do not trigger a second apply.
        Load();
    }

    private void OnSavePreset(object sender, RoutedEventArgs e)
    {
        var name = _dialogs.Prompt(L.T("Salva come preset"), L.T("Nome"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Removing any preset with the same name first means saving under an existing name
        // replaces it.
        _settings.MasterFxUserPresets.RemoveAll(p => p.Name == name);
        _settings.MasterFxUserPresets.Add(new MasterFxPreset { Name = name, Settings = Current.Clone() });
        _settings.MasterFxPresetName = UserPrefix + name;
        _save();
        FillPresets();
    }

    private void OnDeletePreset(object sender, RoutedEventArgs e)
    {
        // Only the user's own presets can go.
        if (PresetBox.SelectedItem is not PresetItem { Key: var key } item || !key.StartsWith(UserPrefix, StringComparison.Ordinal)) return;
        if (!_dialogs.Confirm(L.T("Elimina preset"), item.Name)) return;
        _settings.MasterFxUserPresets.RemoveAll(p => UserPrefix + p.Name == key);
        // The current chain is kept; only the stored name falls back to Flat.
        _settings.MasterFxPresetName = MasterFxPresets.Flat;
        _save();
        FillPresets();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // When maximised or minimised, Left and Top are not the normal position, so RestoreBounds
        // is used.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        _settings.MasterFxLeft = bounds.Left;
        _settings.MasterFxTop = bounds.Top;
        _save();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the polling once the window is gone.
        _meter.Stop();
        base.OnClosed(e);
    }
}
