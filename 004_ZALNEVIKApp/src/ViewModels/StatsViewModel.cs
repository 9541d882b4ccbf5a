using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Settings;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Tab dei brani cantati: la classifica per brano nel periodo scelto (tutto lo
/// storico o gli ultimi N mesi/anni), aggiornata a ogni cantato e al cambio lingua; la
/// selezione si riproduce o si aggiunge a una playlist o alla coda cantanti.</summary>
public sealed partial class StatsViewModel : ObservableObject
{
    private readonly SungStats _stats;
    private readonly PlayerService _player;
    private readonly PlaylistsViewModel _playlists;
    private readonly QueueViewModel _queue;
    private readonly AppSettings _settings;
    private readonly Action _save;

    /// <summary>I brani della lista, in ordine di classifica.</summary>
    public BulkObservableCollection<SungStat> Items { get; } = new();

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _statusText;

    [ObservableProperty] private string _summaryText = "";

    public StatsViewModel(SungStats stats, PlayerService player, PlaylistsViewModel playlists,
        QueueViewModel queue, AppSettings settings, Action save, Dispatcher ui)
    {
        _stats = stats;
        _player = player;
        _playlists = playlists;
        _queue = queue;
        _settings = settings;
        _save = save;
        // The store can raise Changed off the UI thread, so the refresh is posted to the
        // dispatcher before it touches Items.
        stats.Changed += () => ui.BeginInvoke(Refresh);
        // la lingua si cambia a caldo: riapplica i testi tradotti e ricalcola la lista
        L.Changed += () =>
        {
            // An empty property name tells bindings that every property changed, so all translated
            // getters such as Units and Limits are read again.
            OnPropertyChanged(string.Empty);
            Refresh();
        };
    }

    // ---- periodo: tutto lo storico, o gli ultimi N mesi/anni

    /// <summary>«periodo: nel complesso»: lo storico intero; spento ⇒ gli ultimi N mesi/anni.</summary>
    public bool AllTime
    {
        get => _settings.StatsAllTime;
        set => Change(_settings.StatsAllTime, value,
            v => _settings.StatsAllTime = v, also: nameof(LastPeriod));
    }

    public bool LastPeriod
    {
        // LastPeriod is only the inverse of AllTime, so AllTime's setter notifies it through also.
        get => !AllTime;
        set => AllTime = !value;
    }

    /// <summary>N di «periodo degli ultimi N mesi/anni» (1–99).</summary>
    public int PeriodAmount
    {
        get => _settings.StatsPeriodAmount;
        // Values outside 1–99 are clamped first; for example 150 is stored as 99.
        set => Change(_settings.StatsPeriodAmount, Math.Clamp(value, 1, AppSettings.MaxStatsPeriodAmount),
            v => _settings.StatsPeriodAmount = v);
    }

    public StatsUnit PeriodUnit
    {
        get => _settings.StatsPeriodInYears ? StatsUnit.Years : StatsUnit.Months;
        set => Change(_settings.StatsPeriodInYears, value == StatsUnit.Years,
            v => _settings.StatsPeriodInYears = v);
    }

    /// <summary>Quanti brani nella lista: 0 = tutti.</summary>
    public int Limit
    {
        get => _settings.StatsLimit;
        set => Change(_settings.StatsLimit, value, v => _settings.StatsLimit = v);
    }

    public IReadOnlyList<UnitChoice> Units =>
    [
        new(StatsUnit.Months, L.T("mesi")),
        new(StatsUnit.Years, L.T("anni")),
    ];

    public IReadOnlyList<LimitChoice> Limits
    {
        get
        {
            // 0 = tutti: «Tutti» alla lingua del momento, i numeri uguali in ogni lingua
            var list = new List<LimitChoice>();
            // The list is rebuilt on every read so that the «Tutti» label follows the current
            // language.
            list.AddRange(AppSettings.StatsLimits
                .Select(n => new LimitChoice(n, n == 0 ? L.T("Tutti") : n.ToString())));
            return list.AsReadOnly();
        }
    }

    /// <summary>Imposta e salva un'impostazione del periodo, poi ricalcola la lista; a valore
    /// invariato riavvisa solo il selettore.</summary>
    private void Change<T>(T current, T value, Action<T> set, string also = null,
        [System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        // EqualityComparer: su un T generico non c'è ==
        if (EqualityComparer<T>.Default.Equals(current, value))
        {
            // The selector may have shown a value that was rejected or clamped; notifying again
            // pulls it back to the stored value.
            OnPropertyChanged(name); // valore mantenuto: il selettore resta sul suo
            return;
        }
        set(value);
        _save();
        OnPropertyChanged(name);
        if (also != null) OnPropertyChanged(also);
        // Clearing the last add message keeps it from describing a list that is about to change.
        StatusText = null; // il pannello riparte leggibile
        Refresh();
    }

    // ---- lista

    /// <summary>Ricalcola dallo store la classifica e il riepilogo del periodo scelto.</summary>
    public void Refresh()
    {
        // A null bound means no lower limit, so the ranking covers the whole history.
        long? since = AllTime ? null : _stats.Since(PeriodAmount, PeriodUnit);
        var top = _stats.Top(since, Limit);
        Items.ReplaceAll(top);
        IsEmpty = top.Count == 0;
        // l'intestazione dello storico del periodo: diversi / esibizioni
        var (titles, hits) = _stats.Summary(since);
        SummaryText = L.T("Brani diversi: {0} · Esibizioni: {1}", titles, hits);
    }

    private List<SongListItem> Targets(IEnumerable<SungStat> selected)
    {
        var sel = selected.ToList();
        // An empty selection acts on the whole list, so the commands work with nothing selected.
        if (!sel.Any()) sel = Items.ToList();
        // Selection order follows the clicks, so sorting by Rank restores ranking order before the
        // songs are passed on.
        return sel.OrderBy(s => s.Rank).Select(s => s.Song).ToList();
    }

    private static List<SongListItem> Present(List<SongListItem> songs)
        => songs.Where(s => !s.Missing).ToList();

    /// <summary>«riproduci»: un solo brano selezionato avvia la lista da quel brano; altrimenti
    /// i presenti della selezione (o di tutta la lista) in ordine di classifica.</summary>
    public void Play(IReadOnlyList<SungStat> selected)
    {
        // A single selected song starts the full list from that song instead of playing it alone.
        if (selected.Count == 1)
        {
            PlayFrom(selected[0]);
            return;
        }
        var targets = Present(Targets(selected));
        if (targets.Count > 0)
            _player.PlayAsync(targets, 0);
    }

    /// <summary>Riproduce i brani presenti della lista nell'ordine della classifica, a partire
    /// dal brano premuto.</summary>
    public void PlayFrom(SungStat stat)
    {
        var songs = Present(Items.Select(s => s.Song).ToList());
        // The index is taken after missing songs are removed, so it matches the list handed to the
        // player; a song that is itself missing gives -1 and nothing plays.
        var index = songs.IndexOf(stat.Song);
        if (index >= 0)
            _player.PlayAsync(songs, index);
    }

    /// <summary>Aggiunge a una playlist i brani selezionati (o tutta la lista).</summary>
    public void AddToPlaylist(IEnumerable<SungStat> selected, PlaylistInfo playlist)
    {
        var targets = Targets(selected);
        if (targets.Count == 0) return;
        // The added songs include missing ones, unlike play and queue, which pass only present
        // songs.
        var playlistName = _playlists.AddSongs(targets, playlist, "");
        // A null result means nothing was added, so no message is shown.
        if (playlistName != null) StatusText = L.T("Brani aggiunti alla playlist \"{0}\": {1}.", playlistName, targets.Count);
    }

    /// <summary>Aggiunge alla coda cantanti i brani presenti della selezione (o di tutta la
    /// lista).</summary>
    public void AddToQueue(IEnumerable<SungStat> selected)
    {
        var targets = Present(Targets(selected));
        if (_queue.AddSongs(targets))
            StatusText = L.T("Brani aggiunti alla coda cantanti: {0}.", targets.Count);
    }

    /// <summary>Voce del selettore dell'unità del periodo.</summary>
    public sealed record UnitChoice(StatsUnit Unit, string Name);

    /// <summary>Voce del selettore del numero di brani.</summary>
    public sealed record LimitChoice(int Count, string Name);
}
