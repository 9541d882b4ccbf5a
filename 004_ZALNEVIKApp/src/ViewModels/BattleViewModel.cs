using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Quiz;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>The operator side of the singers' battle. The schedule
/// is the settings' own — the singers only enter votes.</summary>
public sealed partial class BattleViewModel : ObservableObject
{
    /// <summary>How long the wheel turns before the podium appears —
    /// one number per second.</summary>
    public const int RevealSeconds = 5;

    /// <summary>The live quiz, if any. Battle and quiz must not overlap:
    /// both use the same screens.</summary>
    public QuizGame? Quiz { get; init; }

    private readonly BattleRepository _battle;
    private readonly SingersPlaylist _singers;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly IDialogs _dialogs;
    private readonly DispatcherTimer _timer;

    public BattleViewModel(BattleRepository battle, QueueRepository queue,
        SingersPlaylist singers, AppSettings settings, Action save, IDialogs dialogs,
        Dispatcher ui)
    {
        _battle = battle;
        _singers = singers;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;

        // Changes can be reported from another thread; the refresh happens
        // on the UI thread.
        battle.Changed += () => ui.BeginInvoke(Refresh);
        queue.Changed += () => ui.BeginInvoke(Refresh);
        // This subscription has no BeginInvoke, unlike the two above.
        L.Changed += Refresh;

        // Four ticks a second keep the shown clock at most a quarter second behind the deadline.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal,
            (_, _) => Tick(), ui);
        Refresh();
    }

    public string Phase => _battle.Phase;
    public bool IsOn => _battle.IsOn;

    // The three schedule numbers are the settings' own and are saved at
    // once on every change.
    public int MaxEntries
    {
        get => _settings.BattleMaxEntries;
        set => SetSetting(value, 2, v => _settings.BattleMaxEntries = v);
    }

    public int JoinMinutes
    {
        get => _settings.BattleJoinMinutes;
        set => SetSetting(value, 1, v => _settings.BattleJoinMinutes = v);
    }

    public int VoteMinutes
    {
        get => _settings.BattleVoteMinutes;
        set => SetSetting(value, 1, v => _settings.BattleVoteMinutes = v);
    }

    private void SetSetting(int value, int min, Action<int> set,
        [CallerMemberName] string? name = null)
    {
        set(Math.Clamp(value, min, MaxEdit));
        _save();
        // The name is the calling property's name, such as "MaxEntries", so the view re-reads the
        // clamped value.
        OnPropertyChanged(name);
    }

    /// <summary>The three numbers are edited only between battles — a
    /// running timer does not take a new length.</summary>
    public bool CanEditSettings => !IsOn;

    public bool CheckIp
    {
        get => _battle.State.CheckIp;
        set => _battle.SetCheckIp(value);
    }

    /// <summary>
    /// Null when no vote was refused.
    /// </summary>
    public string? IpWarning => _battle.IpRefusals > 0
        ? L.T("{0} voti rifiutati perché da un indirizzo che aveva già votato. Se tutti i telefoni arrivano dallo stesso indirizzo, togli il controllo.",
            _battle.IpRefusals)
        : null;

    /// <summary>What the one button does now.</summary>
    public string NextStepText => Phase switch
    {
        "registration" => L.T("Inizia la gara"),
        "running" => L.T("Fine gara: si vota"),
        "voting" => L.T("Chiudi le votazioni"),
        "closed" => L.T("Mostra la classifica"),
        "results" => L.T("Chiudi la gara"),
        _ => L.T("Apri le iscrizioni alla gara"),
    };

    [RelayCommand]
    private void NextStep()
    {
        // The quiz check applies only to opening a battle. Later steps go through even if a quiz
        // started meanwhile.
        if (Phase == "off" && Quiz?.IsOn == true)
        {
            _dialogs.Error(L.T("Chiudi prima il quiz: quiz e gara usano gli stessi schermi."));
            return;
        }

        switch (Phase)
        {
            case "off":
                // The normal video is stopped before registration opens.
                StopForStage?.Invoke();
                _battle.OpenRegistration(MaxEntries, JoinMinutes);
                // The existing singer queue is the field; nobody has to go
                // and click "Play next singer" first.
                _singers.Activate();
                break;
            case "registration": _battle.Start(); break;
            case "running": _battle.EndSinging(VoteMinutes); break;
            case "voting": _battle.CloseVoting(); break;
            case "closed": _battle.ShowResults(); break;
            case "results": _battle.Close(); break;
        }
    }

    /// <summary>Set by the shell to what "stop the normal video" means at
    /// this moment.</summary>
    public Action? StopForStage { get; set; }

    /// <summary>
    /// In "results" the main button already closes the battle, so cancelling is not offered there.
    /// </summary>
    public bool CanCancel => IsOn && Phase != "results";

    [RelayCommand]
    private void Cancel()
    {
        // The votes so far would be lost, so ask first.
        if (!_dialogs.Confirm(L.T("Annulla gara"),
            L.T("Annullare la gara? Torna la coda normale dei cantanti; i brani già cantati restano nella playlist della serata.")))
        {
            return;
        }

        _battle.Close();
    }

    /// <summary>Only once the voting is closed and there is a ranking.</summary>
    public bool CanSendResults => Phase is "closed" or "results"
        && Ranking.Count > 0;

    public bool ResultsSent => _battle.State.ResultsSent;

    [RelayCommand]
    private void SendResults() => _battle.SendResults();

    /// <summary>Rebuilt from the table wholesale — a Changed ping means
    /// rows were rewritten, partial patching would have to track all of them.</summary>
    public void Refresh()
    {
        // When the battle is off and no results were sent, the ranking stays empty. That keeps
        // sending disabled and the podium lists empty.
        Ranking.Clear();
        // The ranking is shown while the battle is on, and after it once
        // the results were sent.
        if (IsOn || _battle.State.ResultsSent)
            foreach (var r in _battle.Ranking()) Ranking.Add(r);
        FreeSeats = _battle.FreeSeats();
        Voters = _battle.Voters();
        // The timer runs only while the battle is on. Tick still runs once, so the clock and
        // status are right when it is off.
        _timer.IsEnabled = IsOn;
        Tick();
        // An empty name tells WPF that every property changed, so the phase-derived flags, texts
        // and podium lists are re-read together.
        OnPropertyChanged(string.Empty);
    }

    private void Tick()
    {
        var remaining = _battle.RemainingMs;
        // Rounds up to whole seconds, so 0:00 appears only when nothing is left. For example,
        // 61001 ms gives 62 seconds, shown as "1:02", and 1 ms shows "0:01".
        var seconds = (remaining + 999) / 1000;
        Clock = $"{seconds / 60}:{seconds % 60:00}";

        // The host need not be at the laptop: a run-out clock closes the
        // voting.
        if (Phase == "voting" && remaining == 0)
        {
            _battle.CloseVoting();
            return;
        }
        // The phone page shows "not open yet" / "closed" from this deadline
        // alone; changing no battle data means nobody else hears about it.
        if (Phase == "registration") OnPropertyChanged(nameof(RegistrationOpen));

        // The wheel's number: computed from the reveal time, so nothing
        // needs a timer of its own for its five seconds.
        if (Phase == "results")
            WheelNumber = (int)Math.Max(0, RevealSeconds - (Database.Now() - _battle.State.RevealAt) / 1000);

        StatusText = Phase switch
        {
            "registration" when remaining > 0
                => L.T("Iscrizioni aperte: {0} · posti liberi {1} di {2}", Clock, FreeSeats, MaxEntries),
            "registration"
                => L.T("Iscrizioni chiuse: posti liberi {0} di {1}", FreeSeats, MaxEntries),
            "running" => L.T("Gara in corso · votanti: {0}", Voters),
            "voting" => L.T("Votazioni: {0} · votanti: {1}", Clock, Voters),
            "closed" => L.T("Votazioni chiuse · votanti: {0}", Voters),
            "results" => L.T("Classifica sugli schermi"),
            _ => "",
        };
    }

    /// <summary>The phases in which the battle shows its own screen.</summary>
    public bool HasStageScreen => Phase is "registration" or "voting"
        or "closed" or "results";

    public bool IsRegistration => Phase == "registration";

    public bool RegistrationOpen => _battle.RegistrationOpen;
    public bool IsVoting => Phase == "voting";
    public bool IsClosed => Phase == "closed";

    private const int MaxEdit = 99;

    /// <summary>The seconds left on the wheel; 0 once the podium shows.
    /// The number is recomputed from the reveal time, so a view that
    /// re-enters the screen afterwards finds it right.</summary>
    public int WheelNumber
    {
        get;
        set
        {
            // SetProperty returns true only when the value changes, so the wheel and podium flags
            // are re-announced only on a real change.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(ShowWheel));
                OnPropertyChanged(nameof(ShowPodium));
            }
        }
    }

    /// <summary>The wheel and the podium share the same screen: the podium
    /// stays hidden while numbers are still due.</summary>
    public bool ShowWheel => Phase == "results" && WheelNumber > 0;
    public bool ShowPodium => Phase == "results" && WheelNumber == 0;

    public ObservableCollection<BattleRank> Ranking { get; } = new();

    /// <summary>
    /// A place can hold several singers or none.
    /// </summary>
    public IReadOnlyList<BattleRank> First => Place(1);
    public IReadOnlyList<BattleRank> Second => Place(2);
    public IReadOnlyList<BattleRank> Third => Place(3);

    /// <summary>All with the same place — ties are legal.</summary>
    private List<BattleRank> Place(int position) =>
        Ranking.Where(r => r.Position == position).ToList();

    public string StatusText { get; set => SetProperty(ref field, value); } = "";
    public string Clock { get; set => SetProperty(ref field, value); } = "";
    public int FreeSeats { get; set => SetProperty(ref field, value); }
    public int Voters { get; set => SetProperty(ref field, value); }
}
