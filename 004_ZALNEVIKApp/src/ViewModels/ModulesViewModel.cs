using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Zapínacie moduly ako čítací pohľad na <see cref="AppSettings.Modules"/>.
/// Vlastník NIČOHO – <see cref="AppSettings"/> zostáva jediným
/// pôvodcom; pôvodcovia (Nastavenia) dajú <see cref="Refresh"/> po
/// uložení.
/// </summary>
public sealed class ModulesViewModel : ObservableObject
{
    /// <summary>
    /// Never copied: every getter reads the current Modules object, so Refresh only has to raise
    /// the notification.
    /// </summary>
    private AppSettings _settings;

    public ModulesViewModel(AppSettings settings) => _settings = settings;

    private AppModules M => _settings.Modules;

    public bool Preview => M.Preview;
    public bool SecondPlaylist => M.SecondPlaylist;
    public bool Stats => M.StatsOn;
    public bool Recording => M.Recording;
    public bool Presentations => M.Presentations;
    public bool Quiz => M.Quiz;
    public bool MusicProgram => M.MusicProgram;
    public bool Singers => M.Singers;
    public bool Phones => M.PhonesOn;
    public bool Control => M.ControlOn;
    /// <summary>
    /// True when either server module is on, so the tab stays while one remains enabled.
    /// </summary>
    public bool Server => M.PhonesOn || M.ControlOn;  // záložka omrvinkovej lišty
    public bool Battle => M.BattleOn;
    public bool Background => M.Background;            // 'u video podkres'
    public bool Effects => M.EffectsOn;                // vizuálne efekty
    public bool EffectsSimple => M.EffectsSimple;      // zjednodušené ponuky

    /// <summary>Pôvodca (Nastavenia) dal <see cref="AppSettings"/> novú
    /// hodnotu – väzby prekreslia všetko naraz.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
