using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Media;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Quiz;
using ZALNEVIK.Core.Settings;
using ZALNEVIK.Remote;
using System.Windows.Threading;

namespace ZALNEVIK.App.ViewModels;

/// Il pannello del quiz: che cosa si gioca, a che punto è la partita, la classifica,
/// la pagina per i telefoni con il suo QR. La partita vive in aggiornamento continuo
/// (un timer che chiede a QuizGame a che punto è): da qui si può passare al passo dopo,
/// mettere in pausa tutto, togliere un concorrente o smettere.
public sealed partial class QuizPlayViewModel : ObservableObject
{
    private readonly QuizGame _game;
    private readonly RemoteServer _server;
    private readonly PlayerService _player;
    private readonly SongRepository _songs;
    private readonly BattleRepository _battle;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly IDialogs _dialogs;
    private readonly DispatcherTimer _timer;
    // Il brano della domanda o del duello in corso: si controlla se il palco ne chiede
    // uno nuovo e lo si fa partire, o lo si ferma quando non c'è più.
    private (QuizPhase Phase, int Index)? _playing;
    private bool _paused;
    // La partita va scritta da qualche parte, sennò un riavvio perde tutto: ma non a
    // ogni colpo del timer, solo se qualcosa è cambiato o è passato un secondo.
    private volatile bool _dirty;
    private long _savedAt;

    public QuizPlayViewModel(QuizGame game, QuizRepository quizzes, RemoteServer server, PlayerService player,
        SongRepository songs, BattleRepository battle, AppSettings settings, Action save,
        IDialogs dialogs, Dispatcher ui)
    {
        _game = game;
        _quizzes = quizzes;
        _server = server;
        _player = player;
        _songs = songs;
        _battle = battle;
        _settings = settings;
        _save = save;
        _dialogs = dialogs;
        _timer = new DispatcherTimer(DispatcherPriority.Normal, ui) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => OnTick();
        // Il gioco può scattare fuori dal nostro timer (dalla pagina del telefono, dal
        // tempo scaduto sulla domanda): si riprende appena si sa, sennò la pagina dello
        // spettatore resta ferma sull'ultimo stato ricevuto.
        game.Changed += () =>
        {
            // The flag is set right away, even from another thread, while the refresh goes through
            // the dispatcher, because the screen can only be touched from the UI thread.
            _dirty = true;
            ui.BeginInvoke(Refresh);
        };
        L.Changed += Refresh;
        State = game.Snapshot();
    }

    public QuizSnapshot State { get; private set; }

    public bool IsOn => State.IsOn;
    public bool IsOff => !State.IsOn;

    /// Le schermate complete che copre il palco: il menù non serve con la partita
    /// aperta, le altre pagine del pannello restano raggiungibili.
    public bool BlocksBackground => State.Phase is not (QuizPhase.Off or QuizPhase.Registration or QuizPhase.Podium);

    /// Quanto resta aperta la prima fase. Nelle impostazioni generali.
    public int JoinMinutes
    {
        get => _settings.QuizJoinMinutes;
        // The clamp holds values set from anywhere, not only those from the list: 45 becomes 30
        // and 0 becomes 1.
        set => SetSetting(() => _settings.QuizJoinMinutes = Math.Clamp(value, 1, 30));
    }

    /// Quanto dura il conto alla rovescia che annuncia la prima domanda.
    public int StartSeconds
    {
        get => _settings.QuizStartSeconds;
        set => SetSetting(() => _settings.QuizStartSeconds = Math.Clamp(value, 3, 60));
    }

    /// Quanto dura la ruota pazza in fondo quando una risposta è giusta per più persone.
    public int WheelSeconds
    {
        get => _settings.QuizWheelSeconds;
        set => SetSetting(() => _settings.QuizWheelSeconds = Math.Clamp(value, 3, 10));
    }

    public IReadOnlyList<int> JoinChoices { get; } = [1, 2, 3, 5, 10, 15, 20, 30];
    public IReadOnlyList<int> StartChoices { get; } = [5, 10, 15, 20, 30];
    public IReadOnlyList<int> WheelChoices { get; } = [3, 4, 5, 6, 7, 8, 9, 10];
    public string JoinHint => L.T("Minuti dall'apertura delle iscrizioni alla partenza annunciata");

    private void SetSetting(Action set, [CallerMemberName] string? name = null)
    {
        set();
        // Every change is saved right away, then notified with the caller's name taken from
        // CallerMemberName.
        _save();
        OnPropertyChanged(name);
    }

    /// Apre la pagina, prepara lo schermo e parte. `false` se non si apre.
    public async Task<bool> OpenAsync(string name, IReadOnlyList<QuizQuestion> questions,
        IReadOnlyList<QuizQuestion> challenge, QuizSettings quiz)
    {
        // Quiz and contest share the screens, so the quiz never opens while the contest is on.
        if (_battle.IsOn)
        {
            _dialogs.Error(L.T("Chiudi prima la gara: quiz e gara usano gli stessi schermi."));
            return false;
        }
        // The page comes first: if it fails, the player isn't stopped and the game isn't opened.
        if (!await OpenPageAsync()) return false;
        QuizName = name;
        // Il quiz va a schermo intero: il player non deve continuare a disegnare
        // testi e icone sotto le domande o la classifica.
        StopForStage?.Invoke();
        // The join, start and wheel times are taken from the general settings at opening time;
        // changes made later don't affect this game.
        _game.Open(questions, new QuizRules(quiz.Mode, quiz.Lives, quiz.QuestionSeconds,
            JoinMinutes, StartSeconds, WheelSeconds, quiz.ChallengeSeconds, quiz.PenaltySeconds), challenge, name);
        return true;
    }

    public Action? StopForStage { get; set; }

    /// Riapre la partita in corso quando si entra nella pagina: l'app si è chiusa di
    /// colpo (spegnimento, crash), la partita e l'ordine delle sorti erano in memoria e
    /// col riavvio si sarebbero persi.
    public async Task ResumeAsync()
    {
        var json = _quizzes.LoadGame();
        if (json is null) return;
        // Starting values used when the file can't be read: Idle discards the game below without
        // asking anything.
        var (name, phase) = ("", QuizPhase.Off);
        try { (name, phase) = QuizGame.Describe(json); } catch (JsonException) { /* file guasto: si riparte quiz nuovo */ }
        // A game that hadn't started or had already finished gets no prompt: it is thrown away
        // along with the one the host refuses.
        if (phase is QuizPhase.Off or QuizPhase.Podium || !_dialogs.Confirm(L.T("Quiz interrotto"), L.T("La partita del quiz \"{0}\" si è interrotta. Riprenderla da dove era?", name)))
        {
            // Anche a "no" la partita si scarta, sennò la prossima pagina riproporrebbe
            // sempre la stessa.
            _quizzes.SaveGame(null);
            return;
        }
        // If the page doesn't open, the saved file stays, so the game will be offered again next
        // time.
        if (!await OpenPageAsync()) return; // senza la pagina coi telefoni non ha senso
        QuizName = name;
        // Name and state are set only after the page is open, so a failure leaves the game
        // untouched.
        _game.Import(json);
    }

    /// Tutto quello che serve perché i telefoni possano aprire la pagina.
    private async Task<bool> OpenPageAsync()
    {
        // With the server already running it keeps its port, so phones that are connected don't
        // lose the page.
        var port = _server.IsRunning ? _server.Port : _settings.RemotePort;
        try { await _server.SetQuizAsync(true, port); }
        catch (Exception ex) { _dialogs.Error(L.T("Impossibile attivare la pagina sulla porta {0}: {1}", port, ex.Message)); return false; }

        var ip = LanInfo.Address();
        // Without a network the URL holds the message and the QR stays empty: the page is still
        // considered open.
        Url = ip is null ? L.T("Nessuna rete trovata") : LanInfo.Url(ip, _server.Port) + "/quiz";
        Qr = ip is null ? null : QueueViewModel.Png(LanInfo.QrPng(Url));
        return true;
    }

    private readonly QuizRepository _quizzes;

    private void SaveGame()
    {
        var now = Environment.TickCount64;
        // The timer fires every 250 ms, so with no news the game is written about once every four
        // ticks. _dirty is volatile because game.Changed can set it from outside the UI thread.
        if (!_dirty && now - _savedAt < 1000) return; // nessuna novità e ultima scrittura di poco fa
        // Cleared before the export: a change that arrives during the write sets the flag again
        // and gets saved on the next tick.
        _dirty = false;
        _savedAt = now;
        _quizzes.SaveGame(_game.Export());
    }

    public bool IsPaused => State.Paused;
    public string PauseText => State.Paused ? L.T("Riprendi il quiz") : L.T("Metti in pausa");

    [ObservableProperty] private ImageSource? _qr;
    [ObservableProperty] private string _quizName = "";
    [ObservableProperty] private string _url = "";

    public ObservableCollection<QuizStageOption> Options { get; } = [];
    public ObservableCollection<QuizRankRow> Ranking { get; } = [];

    public bool Auto
    {
        get => State.Auto;
        set => _game.SetAuto(value);
    }

    public bool CanNext => State.CanNext;

    public string NextText => State.Phase switch
    {
        QuizPhase.Registration => L.T("Si parte!"),
        QuizPhase.Answer => State.Index + 1 < State.Count ? L.T("Domanda successiva") : L.T("Classifica finale"),
        QuizPhase.Ranking => State.HasChallenge ? L.T("Sfida finale") : L.T("Mostra il podio"),
        QuizPhase.ChallengeOver => L.T("Mostra il podio"),
        QuizPhase.ChallengeStart => L.T("Inizia la sfida"),
        QuizPhase.Challenge => L.T("Fai partire il brano di {0}", Finalist(State.Challenge?.Turn ?? 0)),
        _ => L.T("Avanti"),
    };

    [RelayCommand]
    private void Next() => _game.Next();

    [RelayCommand]
    private void TogglePause() => _game.SetPaused(!State.Paused);

    [RelayCommand]
    private void RemovePlayer(QuizRankRow row)
    {
        // The command can arrive with no row, for example from an empty binding.
        if (row is null) return;
        // The wording depends on the phase: during registration the phone can join again,
        // afterwards it's out of the game.
        var text = IsRegistration
            ? L.T("Togliere \"{0}\" dal quiz? Il suo telefono potrà iscriversi di nuovo con un altro nome.", row.Name)
            : L.T("Togliere \"{0}\" dal quiz? Non potrà più rientrare in questa partita.", row.Name);
        if (_dialogs.Confirm(L.T("Togli dal quiz"), text)) _game.Remove(row.Name);
    }

    [RelayCommand]
    private async Task Stop()
    {
        // A game already at the podium closes without asking, because nothing is lost.
        if (State.Phase != QuizPhase.Podium
            && !_dialogs.Confirm(L.T("Chiudi il quiz"), L.T("Chiudere il quiz? La partita in corso si perde."))) return;
        await CloseAsync();
    }

    public async Task CloseAsync()
    {
        _game.Stop();
        // Cleared before turning off the page: a game closed on purpose is never offered for
        // resuming.
        _quizzes.SaveGame(null); // chiuso apposta: niente da riprendere
        await _server.SetQuizAsync(false, 0);
        Url = "";
        Qr = null;
    }

    /// <summary>
    /// Recomputed on each read from the current Ranking: the podium groups by Position, so ties
    /// land on the same step.
    /// </summary>
    public IReadOnlyList<QuizRankRow> TopRanking => [.. Ranking.Take(5)];
    public IReadOnlyList<QuizRankRow> FinalRanking => [.. Ranking.Take(10)];
    public IReadOnlyList<QuizRankRow> First => [.. Ranking.Where(r => r.Position == 1)];
    public IReadOnlyList<QuizRankRow> Second => [.. Ranking.Where(r => r.Position == 2)];
    public IReadOnlyList<QuizRankRow> Third => [.. Ranking.Where(r => r.Position == 3)];

    /// La partita si è chiusa: dal podio, fermata o scartata.
    public event Action? Ended;

    /// Rilegge la partita: lo stato, le opzioni sul palco, la classifica, il brano e la
    /// pausa; il timer gira solo a partita aperta.
    private void Refresh()
    {
        bool wasOn = State.IsOn;
        State = _game.Snapshot();
        Options.Clear();
        if (Current is { } q)
        {
            // The outcome shows from the answer on; in the duel, the options already
            // played are out, and the right one shows once it is found.
            var duel = State.Challenge;
            for (int i = 0; i < q.Options.Count; i++)
            {
                bool right = i == q.Correct && (IsAnswer || duel is { Right: true });
                bool wrong = IsAnswer ? i != q.Correct : duel?.Off.Contains(i) == true;
                string count = IsAnswer && i < State.Choices.Count ? State.Choices[i].ToString() : "";
                Options.Add(new QuizStageOption(((char)('A' + i)).ToString(), q.Options[i], right, wrong, count));
            }
        }
        Ranking.Clear();
        foreach (var r in State.Ranking)
            Ranking.Add(new QuizRankRow(r.Position, r.Name, r.Points,
                !IsElimination ? "" : r.OutAt is null ? new string('♥', r.Lives) : L.T("Eliminato"), r.OutAt is not null));
        if (IsOn) _timer.Start(); else _timer.Stop();
        FollowSong();
        FollowPause();
        // Every property reads from State, so all of them are raised.
        OnPropertyChanged(string.Empty);
        if (wasOn && !IsOn) Ended?.Invoke();
    }

    private void OnTick()
    {
        // Tick comes before the snapshot, so the screen shows the state already advanced by the
        // timer.
        _game.Tick(); // avanza da solo: alla fine delle iscrizioni e a tempo scaduto sulla domanda
        // Saved before taking the new state, on every tick, and subject to SaveGame's one-second
        // limit.
        SaveGame(); // BeforeShutdown non arriva in chiusura forzata: la partita va scritta qua
        State = _game.Snapshot();
        OnPropertyChanged(nameof(Clock));
        OnPropertyChanged(nameof(RegistrationOpen));
        OnPropertyChanged(nameof(SecondsLeft));
        OnPropertyChanged(nameof(TimeLeft));
        OnPropertyChanged(nameof(WheelNumber));
        OnPropertyChanged(nameof(ShowWheel));
        OnPropertyChanged(nameof(ShowSmallWheel));
        OnPropertyChanged(nameof(ShowPodium));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(Clocks));
    }

    /// La pausa mette in pausa anche quello che si ascolta: un tocco sul player,
    /// e il brano riprende da dove era.
    private void FollowPause()
    {
        if (State.Paused == _paused) return;
        // The pause state is recorded even when there's no song, so the next change is compared
        // against the right value.
        _paused = State.Paused;
        // Only toggles when the player disagrees with the pause: if it's already stopped during a
        // pause, or already playing after resuming, another tap would flip it the wrong way. With
        // no quiz song playing, the host's music stays as it is.
        if (_playing is null || _player.IsPlaying != _paused) return;
        _player.TogglePlayPause();
    }

    /// Accende il brano della domanda e del duello in corso e spegne gli altri, e con
    /// loro il player: nei momenti senza musica resta il palco a tutto schermo.
    private void FollowSong()
    {
        (QuizPhase, int)? key;
        QuizQuestion? question;
        // The key pairs the phase with the index, or with the step of the duel, so that a new
        // question or turn restarts the song even when the phase stays the same.
        if (State.Phase is QuizPhase.Question && State.Question is { } q) { key = (QuizPhase.Question, State.Index); question = q; }
        else if (State.Phase is QuizPhase.Challenge && State.Challenge?.Question is { } c) { key = (QuizPhase.Challenge, State.Challenge.Step); question = c; }
        else { key = null; question = null; }

        if (question is not null && key != _playing)
        {
            // _playing isn't updated here: once the pause ends, the key is still different and the
            // song starts on the first refresh.
            if (State.Paused) return; // in pausa il brano non parte
            // The key is set before checking the song: a missing song doesn't come back every
            // tick, and the next question still counts as new.
            _playing = key;
            var item = _songs.Get(question.SongId);
            if (item is null || item.Missing) return;
            _ = _player.PlayAsync([item], 0, null, false, false, question.StartMs, false);
        }
        else if (question is null && _playing is not null)
        {
            // Stops the player only if a quiz song was playing: in phases without music, whatever
            // the host started stays as it is.
            _playing = null;
            _player.Stop();
        }
    }

    public string StatusText => State.Paused ? L.T("Quiz in pausa") + " · " + PhaseText : PhaseText;

    private string PhaseText => State.Phase switch
    {
        QuizPhase.Registration when State.RemainingMs > 0 => L.T("Iscrizioni aperte: si parte tra {0} · iscritti: {1}", Clock, State.Names.Count),
        QuizPhase.Registration => L.T("Iscrizioni aperte · iscritti: {0}", State.Names.Count),
        QuizPhase.Starting => L.T("Si parte tra {0} s", SecondsLeft),
        QuizPhase.Question => L.T("Domanda {0} di {1}: {2} s · risposte: {3} di {4}", State.Index + 1, State.Count, SecondsLeft, State.Answered, State.Alive),
        QuizPhase.Answer when State.WheelRunning || State.Auto => L.T("Risposta della domanda {0} di {1}", State.Index + 1, State.Count),
        QuizPhase.Answer => L.T("Risposta della domanda {0} di {1}: Avanti per continuare", State.Index + 1, State.Count),
        QuizPhase.Ranking => L.T("Classifica finale"),
        QuizPhase.ChallengeStart => L.T("Sfida finale tra {0} e {1}: si aspetta il via", Finalist(0), Finalist(1)),
        QuizPhase.Challenge when State.Challenge?.Waiting == true => L.T("Sfida finale: tocca a {0}, si aspetta il via", Finalist(State.Challenge.Turn)),
        QuizPhase.Challenge when State.Challenge?.Countdown == true => L.T("Sfida finale: tocca a {0}, si parte tra {1} s", Finalist(State.Challenge.Turn), SecondsLeft),
        QuizPhase.Challenge => L.T("Sfida finale: risponde {0}", Finalist(State.Challenge?.Turn ?? 0)),
        QuizPhase.ChallengeOver => L.T("Sfida finale: vince {0}", Finalist(State.Challenge?.Winner ?? 0)),
        QuizPhase.Podium => L.T("Podio sugli schermi"),
        _ => "",
    };

    /// <summary>
    /// An out-of-range side, or a missing duel, gives an empty name instead of an exception.
    /// </summary>
    private string Finalist(int side) => State.Challenge?.Names.ElementAtOrDefault(side) ?? "";

    /// Il palco si vede con la partita aperta, tranne quando c'è la fascia di sotto.
    public bool ShowStage => IsOn && !ShowBand;
    /// La fascia di sotto si vede durante una domanda con le scritte: niente per le
    /// altre fasi e per le domande senza scritte.
    public bool ShowBand => State.Phase is QuizPhase.Question && State.Question?.Lyrics == true;

    public bool IsRegistration => State.Phase == QuizPhase.Registration;
    /// Iscrizioni aperte con il conto alla rovescia ancora in corso.
    public bool RegistrationOpen => IsRegistration && State.RemainingMs > 0;
    public bool IsStarting => State.Phase == QuizPhase.Starting;
    /// Con più di quattro opzioni la fascia va su due righe.
    public int BandRows => Options.Count > 4 ? 2 : 1;
    public bool HasSecond => Second.Count > 0;
    public bool HasThird => Third.Count > 0;

    /// La domanda e la sua risposta, sulla stessa schermata.
    public bool IsQuestionScreen => State.Phase is QuizPhase.Question or QuizPhase.Answer;
    public bool IsQuestion => State.Phase == QuizPhase.Question;
    public bool IsAnswer => State.Phase == QuizPhase.Answer;
    public bool IsRanking => State.Phase == QuizPhase.Ranking;
    public bool IsElimination => State.Rules.Mode == QuizMode.Elimination;
    /// <summary>
    /// The large wheel spins both in the countdown before the first question and in the final
    /// tie-break, after Closed.
    /// </summary>
    public bool ShowWheel => State.Phase == QuizPhase.Starting || (State.Phase == QuizPhase.Podium && State.RemainingMs > 0);
    /// Durante una risposta la ruota pazza torna a girare sotto le opzioni, uguale a quella del conto alla rovescia.
    public bool ShowSmallWheel => State.WheelRunning;
    /// Il podio coi tre gradini aspetta la fine della ruota pazza: finché gira
    /// (RemainingMs resta positivo) si vede lei.
    public bool ShowPodium => State.Phase == QuizPhase.Podium && State.RemainingMs == 0;

    public string Clock
    {
        get
        {
            // Rounds up, so any leftover fraction counts as a whole second: 1 ms left shows 0:01,
            // and 61000 ms shows 1:01. The clock only reads 0:00 once RemainingMs reaches zero.
            var s = (State.RemainingMs + 999) / 1000;
            return $"{s / 60}:{s % 60:00}";
        }
    }

    /// <summary>
    /// Same rounding up as Clock: 2001 ms gives 3, 2000 ms gives 2, 0 gives 0.
    /// </summary>
    public int SecondsLeft => (int)((State.RemainingMs + 999) / 1000);

    /// <summary>
    /// The bar's fraction of the full question time, between 0 and 1: with 20 s per question and
    /// 5000 ms left it gives 0.25. Outside the question it is always 0.
    /// </summary>
    public double TimeLeft => IsQuestion ? Math.Clamp(State.RemainingMs / (State.Rules.QuestionSeconds * 1000.0), 0, 1) : 0;

    /// <summary>
    /// Never drops below 1, so the wheel doesn't show 0 in the last instant before the phase
    /// changes, when SecondsLeft has already reached zero.
    /// </summary>
    public int WheelNumber => Math.Max(1, SecondsLeft);

    public string PlayersText => L.T("Iscritti: {0}", State.Names.Count);
    public string QuestionHeader => L.T("Domanda {0} di {1}", State.Index + 1, State.Count);

    /// Quello che si sta giocando adesso: la domanda o quello del duello.
    private QuizQuestion? Current => State.Phase is QuizPhase.Challenge ? State.Challenge?.Question : State.Question;

    public string Prompt => Current?.Prompt ?? "";
    public string? Sentence => Current is { Kind: QuizKind.Complete } q ? q.Text : null;
    public string SongText => Current?.SongText ?? "";

    /// <summary>
    /// A Correct outside the options gives empty text. With Correct 2 the letter is C: 'A' plus the
    /// index.
    /// </summary>
    public string AnswerText => Current is { } q && q.Correct < q.Options.Count
        ? L.T("Risposta giusta: {0}", $"{(char)('A' + q.Correct)} · {q.Options[q.Correct]}") : "";

    /// Quando c'è una domanda da leggere, lei e le sue opzioni occupano lo schermo da soli.
    public bool ShowsQuestion => IsQuestionScreen || State.Phase == QuizPhase.Challenge;
    public bool ShowsPlayers => !ShowsQuestion && !IsChallenge;

    /// La schermata della ronda: l'annuncio che si parte, la domanda col suo brano e il podio finale.
    public bool IsChallenge => State.Phase is QuizPhase.ChallengeStart or QuizPhase.Challenge or QuizPhase.ChallengeOver;
    public bool IsChallengeStart => State.Phase == QuizPhase.ChallengeStart;
    public bool IsChallengeScreen => State.Phase == QuizPhase.Challenge;
    public bool IsChallengeOver => State.Phase == QuizPhase.ChallengeOver;
    public string VersusText => L.T("{0} contro {1}", Finalist(0), Finalist(1));
    public string CallText => L.T("{0} e {1}, preparatevi: si gioca dal telefono!", Finalist(0), Finalist(1));
    /// Durante il giro di uno c'è da leggere pure il conto alla rovescia che gli parte:
    /// chi attende è lo stesso turno.
    public bool IsChallengeTurn => State.Phase == QuizPhase.Challenge && State.Challenge is { Waiting: true } or { Countdown: true };
    public bool IsChallengeCountdown => State.Phase == QuizPhase.Challenge && State.Challenge is { Countdown: true };
    public string TurnText => L.T("Tocca a {0}", Finalist(State.Challenge?.Turn ?? 0));
    public string WinnerName => Finalist(State.Challenge?.Winner ?? 0);

    /// L'orologio di ognuno dei due finalisti, col turno e il vincitore.
    /// Vuota se la sfida non c'è.
    public IReadOnlyList<QuizClockRow> Clocks =>
        State.Challenge is { } c
            ? c.Names.Select((name, i) =>
            {
                // Same rounding up as Clock, for each finalist separately.
                var seconds = (c.ClockMs[i] + 999) / 1000;
                // The turn is highlighted only while there's no winner; afterwards only the
                // winner's clock is.
                return new QuizClockRow(name, $"{seconds / 60}:{seconds % 60:00}", c.Winner is null && c.Turn == i, c.Winner == i);
            }).ToList()
            : [];

    public string AnsweredText => L.T("Risposte: {0} di {1}", State.Answered, State.Alive);
}
