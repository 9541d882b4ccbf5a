using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The output chain (graphic EQ and bus compressor) of Settings.MasterFx on the karaoke engine's
/// master bus, put back on the new bus whenever the player changes engine.
/// </summary>
public sealed partial class MasterFxService : ObservableObject, IDisposable
{
    private readonly PlayerService _player;
    private readonly Func<AppSettings> _settings;

    /// <summary>Listens without the chain, to compare; not saved.</summary>
    [ObservableProperty] private bool _bypass;

    public MasterFxService(PlayerService player, Func<AppSettings> settings)
    {
        _player = player;
        _settings = settings;
        player.EngineReplaced += Apply;
        Apply();
    }

    /// <summary>The chain as saved in the settings: edit it, then call <see cref="Apply"/>.</summary>
    public MasterFxSettings Current => _settings().MasterFx;

    /// <summary>Gain taken off by the compressor in the last block, dB, for a meter.</summary>
    public float ReductionDb => _player.Engine.Bus.Effects.ReductionDb;

    /// <summary>Sends the settings' chain to the bus; it takes over at the next block.</summary>
    public void Apply()
    {
        var chain = _player.Engine.Bus.Effects;
        chain.Apply(Current.Clone().Normalize());
        chain.Bypass = Bypass;
    }

    partial void OnBypassChanged(bool value) => _player.Engine.Bus.Effects.Bypass = value;

    public void Dispose() => _player.EngineReplaced -= Apply;
}
