using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.Settings;
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace ZALNEVIK.App.Services;

// Il microfono del cantante attraverso gli effetti di voce: l'app accende, spegne e legge i misuratori.
// Qui resta quale dispositivo si sta usando e che succede quando cambia, quando manca e quando si ferma.
public sealed partial class VoiceFxService : ObservableObject, System.IDisposable
{
    readonly System.Windows.Threading.Dispatcher _dispatcher;
    readonly PlayerService _player;
    readonly System.Func<ZALNEVIK.Core.Settings.AppSettings> _settings;
    readonly System.Action _save;
    readonly DispatcherTimer _timer;

    VoiceProcessor? _processor;
    string? _config;

    [ObservableProperty] string? _problem;
    [ObservableProperty] bool _bypass;

    public VoiceFxService(System.Windows.Threading.Dispatcher dispatcher, PlayerService player,
                          System.Func<ZALNEVIK.Core.Settings.AppSettings> settings, System.Action save)
    {
        _dispatcher = dispatcher;
        _player = player;
        _settings = settings;
        _save = save;

        player.EngineReplaced += OnEngineReplaced;
        player.PropertyChanged += OnPlayerChanged;
        // Ogni tre secondi, se gli effetti sono accesi e il microfono non è aperto, si riprova: copre il
        // microfono che è rientrato o che si è appena liberato dopo un errore.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
                                     (_, _) => Retry(), dispatcher);
        _timer.Start();
        Apply();
    }

    public bool IsOn
    {
        get => _settings().VoiceFxOn;
        set
        {
            // Setting the same value again neither saves nor reopens anything.
            if (_settings().VoiceFxOn == value) return;
            _settings().VoiceFxOn = value;
            _save();
            OnPropertyChanged();
            Apply();
        }
    }

    public bool IsRunning => _processor is not null;
    public VoiceMeters? Meters => _processor?.Meters;
    public string? InputName => _processor?.InputName;
    /// <summary>
    /// This is 0 when nothing is running.
    /// </summary>
    public double LatencyMs => _processor?.LatencyMs ?? 0;

    public VoiceOutput Output => ParseOutput(_settings().VoiceFxOutputKind);

    public void Apply()
    {
        var s = _settings();
        // The key covers only what needs a reopen. The output device counts only when the kind is
        // "Device", so changing it while on Karaoke or None causes no restart. Example:
        // "mic|0|Karaoke||40".
        var config = string.Join("|",
            s.VoiceFxInputDeviceId, s.VoiceFxInputChannel, s.VoiceFxOutputKind,
            s.VoiceFxOutputKind == "Device" ? s.VoiceFxOutputDeviceId : null, s.VoiceFxBufferMs);
        if (!s.VoiceFxOn)
        {
            Close();
            Problem = null;
            return;
        }
        // Niente riavvio se i dispositivi non sono cambiati: si aggiornano soltanto effetti e livelli.
        if (_processor is not null && config == _config)
        {
            Update();
            return;
        }
        Close();
        Open(config);
    }

    // Effetti e livelli si cambiano senza chiudere e riaprire niente.
    public void Update()
    {
        var p = _processor;
        if (p is null) return;
        var s = _settings();
        p.Apply(s.VoiceFx.Clone());
        p.SetLevels(s.VoiceFxInputGainDb, s.VoiceFxVolumeDb);
    }

    void Open(string config)
    {
        var s = _settings();
        VoiceProcessor? p = null;
        try
        {
            // Con una scheda ASIO il microfono si prende dall'ingresso del motore, che la tiene già aperta.
            p = AsioIds.IsAsio(s.VoiceFxInputDeviceId)
                ? VoiceProcessor.FromEngineInput(_player.Engine, s.VoiceFxInputDeviceId,
                      ParseOutput(s.VoiceFxOutputKind), s.VoiceFxOutputDeviceId, s.VoiceFxBufferMs)
                : new VoiceProcessor(s.VoiceFxInputDeviceId, s.VoiceFxInputChannel,
                      ParseOutput(s.VoiceFxOutputKind), s.VoiceFxOutputDeviceId, s.VoiceFxBufferMs);
            p.Apply(s.VoiceFx.Clone());
            p.SetLevels(s.VoiceFxInputGainDb, s.VoiceFxVolumeDb);
            p.Bypass = Bypass;
            p.SongPitch = _player.Pitch;
            p.Attach(_player.Engine);
            // The failure comes back on the dispatcher and is ignored if this processor has
            // already been replaced or closed. A late error from an old processor must not close
            // the new one.
            p.Failed += ex => _dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(_processor, p)) return;
                Close();
                Problem = ZALNEVIK.Core.I18n.L.T("Il microfono o l'uscita si sono fermati: {0}", ex.Message);
            });
            p.Start();
            // The fields are set only after Start succeeds. If anything throws, _processor stays
            // null, so the timer tries again in three seconds.
            _processor = p;
            _config = config;
            Problem = null;
        }
        catch (DeviceMissingException ex)
        {
            // This disposes a processor that was built but failed to configure or start. It is
            // null when the constructor itself threw.
            p?.Dispose();
            Problem = ex.IsCapture
                ? ZALNEVIK.Core.I18n.L.T("Il microfono scelto nelle opzioni non è collegato.")
                : ZALNEVIK.Core.I18n.L.T("L'uscita scelta nelle opzioni non è collegata.");
        }
        catch (System.Exception ex)
        {
            p?.Dispose();
            Problem = ZALNEVIK.Core.I18n.L.T("Il microfono o l'uscita non si aprono: {0}", ex.Message);
        }
        // Listeners are notified on success and failure alike, because Close may already have run
        // before the failed open.
        Changed();
    }

    void Close()
    {
        if (_processor is null) return;
        // The fields are cleared before Dispose, so Apply and Retry, and the failure handler's
        // identity check, already see no processor.
        var p = _processor;
        _processor = null;
        _config = null;
        p.Dispose();
        Changed();
    }

    void Changed()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(Meters));
        OnPropertyChanged(nameof(InputName));
    }

    void Retry()
    {
        // This runs only while effects are on and nothing is open. Problem keeps the last error
        // until an open succeeds.
        if (!_settings().VoiceFxOn || _processor is not null) return;
        Apply();
    }

    void OnEngineReplaced()
    {
        var p = _processor;
        if (p is null) return;
        // Con un ingresso ASIO il processore dipende dal motore e si riapre; altrimenti basta agganciarlo
        // al motore nuovo.
        if (!AsioIds.IsAsio(p.InputDeviceId)) { p.Attach(_player.Engine); return; }
        Close();
        Apply();
    }

    // Il processore segue la tonalità della canzone in riproduzione.
    public int SongPitch => _player.Pitch;

    void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other player property is ignored.
        if (e.PropertyName != nameof(PlayerService.Pitch)) return;
        var p = _processor;
        if (p is not null) p.SongPitch = _player.Pitch;
        OnPropertyChanged(nameof(SongPitch));
    }

    partial void OnBypassChanged(bool value)
    {
        var p = _processor;
        if (p is not null) p.Bypass = value;
    }

    /// <summary>
    /// Null or unknown values fall back to Karaoke.
    /// </summary>
    static VoiceOutput ParseOutput(string? kind) => kind switch
    {
        "Device" => VoiceOutput.Device,
        "None" => VoiceOutput.None,
        _ => VoiceOutput.Karaoke,
    };

    public void Dispose()
    {
        _timer.Stop();
        // The handlers are detached before Close, so an engine swap cannot reopen a processor
        // during disposal.
        _player.EngineReplaced -= OnEngineReplaced;
        _player.PropertyChanged -= OnPlayerChanged;
        Close();
    }
}
