/*
 * Lists music programs and filters them in memory by search text and status, with an "include
 * sent" switch. The entries are read from the repository at construction and again after a program
 * is opened. Any change to the search text, status filter or switch rebuilds Items from that
 * cached list and keeps the selection when the entry still matches. Rows can also produce PDF or
 * CSV output through a program view model created on demand, and the output folder can be opened.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.MusicPrograms;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Zoznam hudobných programov, filtrovateľný textom a stavom.
/// </summary>
public sealed partial class MusicProgramsViewModel : ObservableObject
{
    private readonly MusicProgramRepository _repo;
    private readonly AppSettings _settings;
    private readonly IDialogs _dialogs;
    private readonly Action<long> _open;
    private readonly Func<long, MusicProgramViewModel> _load;
    /// <summary>
    /// Search, status and switch changes refilter this copy without reading the repository again.
    /// </summary>
    private List<MusicProgramEntry> _all = [];

    [ObservableProperty]
    private MusicProgramEntry? selected;

    [ObservableProperty]
    private string search = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSentVisible))]
    private StatusFilter filter;

    /// <summary>Prepínač "aj odoslané" – viditeľný iba pri filtri
    /// bez stavu.</summary>
    [ObservableProperty]
    private bool showSent;

    public MusicProgramsViewModel(MusicProgramRepository repo,
        AppSettings settings,
        IDialogs dialogs,
        Action<long> open,
        Func<long, MusicProgramViewModel> load)
    {
        _repo = repo;
        _settings = settings;
        _dialogs = dialogs;
        _open = open;
        _load = load;
        // The first entry, with a null value, stands for all statuses; it is followed by one entry
        // per status in StatusOrder.
        Filters =
        [
            new StatusFilter(null, L.T("Tutti")),
            .. MusicProgramData.StatusOrder.Select(
                s => new StatusFilter(s, MusicProgramData.Text(s))),
        ];
        // Setting the field directly skips OnFilterChanged; Reload below does the first fill.
        filter = Filters[0];
        Reload();
    }

    public ObservableCollection<MusicProgramEntry> Items { get; } = [];

    public IReadOnlyList<StatusFilter> Filters { get; }

    /// <summary>Prepínač "aj odoslané" sa zobrazuje iba vtedy, keď nie je
    /// vybraný žiadny stav.</summary>
    public bool ShowSentVisible => Filter.Value is null;

    [RelayCommand]
    private void Open(MusicProgramEntry? entry)
    {
        // Uses the clicked row, otherwise the selection; if there is neither, nothing happens.
        if ((entry ?? Selected) is { } e)
        {
            _open(e.PlaylistId);
            // Reloads so changes made while the program was open show up, then re-evaluates
            // whether the folder command can run.
            Reload();
            OpenFolderCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void Pdf(MusicProgramEntry entry)
    {
        // _load builds a program view model for that playlist, and its PDF command runs without
        // opening the program.
        Regenerate(_load(entry.PlaylistId).CreatePdfCommand);
    }

    [RelayCommand]
    private void Csv(MusicProgramEntry entry)
    {
        Regenerate(_load(entry.PlaylistId).ExportCsvCommand);
    }

    /// <summary>Spustí príkaz programu a obnoví
    /// <see cref="OpenFolderCommand"/> (priečinok mohol medzitým vzniknúť).</summary>
    private void Regenerate(ICommand create)
    {
        create.Execute(null);
        OpenFolderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only checks that the setting is not blank, not that the folder exists.
    /// </summary>
    private bool HasFolder() => !string.IsNullOrWhiteSpace(_settings.MusicProgramFolder);

    [RelayCommand(CanExecute = nameof(HasFolder))]
    private void OpenFolder()
    {
        try
        {
            RecordingViewModel.OpenFolder(_settings.MusicProgramFolder);
        }
        catch (Exception ex)
        {
            // Any failure to open the folder is shown in an error dialog and goes no further.
            _dialogs.Error(ex.Message);
        }
    }

    partial void OnSearchChanged(string value) => Refresh();

    partial void OnFilterChanged(StatusFilter value) => Refresh();

    partial void OnShowSentChanged(bool value) => Refresh();

    private void Reload()
    {
        _all = _repo.All();
        Refresh();
    }

    private void Refresh()
    {
        // The selected id is captured before clearing. After refilling, the same entry is selected
        // again. Selected becomes null if the filter removed it or nothing was selected, since a
        // null id never equals a PlaylistId.
        long? keep = Selected?.PlaylistId;
        Items.Clear();
        foreach (MusicProgramEntry e in MusicProgramEntry.Filter(_all, Search, Filter.Value, ShowSent))
        {
            Items.Add(e);
        }
        Selected = Items.FirstOrDefault(e => e.PlaylistId == keep);
    }

    /// <summary>Položka filtra stavu; Value null = všetky stavy.</summary>
    public sealed record StatusFilter(ProgramStatus? Value, string Name);
}
