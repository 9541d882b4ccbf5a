/*
 * Code-behind of the main window. The constructor hooks view model and timeline events, and
 * restores placement and pane splits from the settings before the window shows. Each tool window
 * is created on first request and kept in a field, and its Closed handler clears that field so the
 * next request builds a new one. Menus are built afresh each time they open, from the current
 * state. Each list's selection handler points _playSelected at that list, which the view model's
 * PlaySelected delegate calls. OnClosing writes placement, splits and column layout back and
 * saves, and OnClosed shuts the program down.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Presentations;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Views;

/// <summary>
/// The control window: library, playlists, singers' queue, stats, presentations and quiz around
/// the stage preview, with the top bar and the transport bar. It opens the other windows and
/// keeps its own place and pane sizes in the settings.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly OutputWindowManager _outputs;
    /// <summary>
    /// One dialog service for this window and for the tool windows and view models it creates.
    /// </summary>
    private readonly Services.Dialogs _dialogs = new();
    // What "play" with nothing loaded plays: the selection of the list touched last.
    private Func<bool>? _playSelected;
    /// <summary>
    /// The preview view model outlives its window: ShowPreview makes it once and hands it to each
    /// new PreviewWindow.
    /// </summary>
    private PreviewViewModel? _previewVm;
    /// <summary>
    /// Each of these holds the open window, or null once that window has closed.
    /// </summary>
    private PreviewWindow? _previewWindow;
    private MidiMixerWindow? _mixerWindow;
    private MasterFxWindow? _masterFxWindow;
    private VoiceFxWindow? _voiceFxWindow;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        UiScale.Attach(this);
        DataContext = _vm = vm;
        _outputs = new OutputWindowManager(vm, vm.Settings, App.Current.SaveSettings);
        // Returns false while no list has had its selection changed yet; after that it returns
        // whatever the last list's play attempt returns.
        vm.PlaySelected = () => _playSelected?.Invoke() == true;
        // Placement and splits are applied before the window is first shown, so it opens at the
        // saved size and place.
        RestorePlacement();
        ApplySplits();

        vm.PropertyChanged += (_, e) =>
        {
            // A null or empty name means every property may have changed, so the second pane is
            // checked again in that case too.
            if (e.PropertyName is null or "" or nameof(MainViewModel.SecondPlaylistShown)) ApplySecondPane();
        };
        vm.Library.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LibraryViewModel.ShowFolders)) ApplyFoldersColumn();
        };
        vm.Library.FolderRevealed += RevealFolder;
        // The library tab is selected first, so the grid is the visible one when it scrolls to the
        // song.
        vm.Library.SongRevealed += song => { Tabs.SelectedItem = LibraryTab; LibraryGrid.ScrollIntoView(song); };

        var p = vm.Presentations;
        // Slide clicks come through this window, which keeps the slide list's selection in step;
        // the other timeline gestures go straight to the presentations view model.
        Timeline.SlideClicked += OnTimelineSlideClicked;
        Timeline.LockClicked += p.ToggleLock;
        Timeline.DragStarted += p.BeginDrag;
        Timeline.Dragged += p.DragTo;
        Timeline.DragEnded += p.EndDrag;
        Timeline.SlideDropped += p.MoveSlide;
        Timeline.CursorPlaced += p.PlaceCursor;
        SlidesList.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            // Marked handled; OnDrop skips handled drops, so these files are not also opened as
            // songs if the event reaches it.
            e.Handled = true;
            p.AddPaths(paths);
        };

        Loaded += (_, _) =>
        {
            // Once the grid shows the library's list, so the saved sort goes to that view.
            ApplyLibraryLayout();
            // The outputs need this window's handle to tell the PC's own screen.
            _outputs.Apply();
            // A warning held by the App, if there is one, is shown once the window is on screen.
            if (App.TakeEngineWarning() is { } warning) _dialogs.Error(warning);
        };
    }

    /// <summary>Files and folders opened from outside (a second launch, Open with…).</summary>
    public Task OpenFilesAsync(IReadOnlyList<string> paths) => _vm.OpenFilesAsync(paths);

    /// <summary>Brings the window back in front of the others, restored if minimized.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Topmost on and off again lifts the window even when Windows refuses the activation.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>The settings; on the first run they open on the library folders.</summary>
    public void OpenSettings(bool firstRun) => SettingsWindow.Open(this, _vm, firstRun);

    // ---- the other windows --------------------------------------------------------------------

    private void OnSettings(object sender, RoutedEventArgs e) => OpenSettings(false);

    private void OnMusicPrograms(object sender, RoutedEventArgs e) => App.Current.ShowMusicPrograms();

    private void OnCheckUpdates(object sender, RoutedEventArgs e) => _ = App.Current.Updates.CheckAsync(true);

    private void OnVoiceFx(object sender, RoutedEventArgs e)
    {
        // Only one voice effects window exists at a time; a second click brings the same one
        // forward. Each new window gets its own VoiceFxViewModel, built on the shared voice
        // service and settings.
        if (_voiceFxWindow is null)
        {
            _voiceFxWindow = new VoiceFxWindow(new VoiceFxViewModel(_vm.VoiceFx, _vm.Settings, App.Current.SaveSettings, _dialogs)) { Owner = this };
            // Clearing the field on close makes the next click build a new window, since WPF
            // cannot show a window again once it has closed.
            _voiceFxWindow.Closed += (_, _) => _voiceFxWindow = null;
        }
        _voiceFxWindow.Show();
        _voiceFxWindow.Activate();
    }

    private void OnMasterFx(object sender, RoutedEventArgs e)
    {
        if (_masterFxWindow is null)
        {
            // The same single-window pattern as OnVoiceFx, and below for the MIDI mixer.
            _masterFxWindow = new MasterFxWindow(_vm.MasterFx, _vm.Settings, App.Current.SaveSettings, _dialogs) { Owner = this };
            _masterFxWindow.Closed += (_, _) => _masterFxWindow = null;
        }
        _masterFxWindow.Show();
        _masterFxWindow.Activate();
    }

    private void OnMidiMixer(object sender, RoutedEventArgs e)
    {
        if (_mixerWindow is null)
        {
            _mixerWindow = new MidiMixerWindow(new MidiMixerViewModel(_vm.Player, _vm.Settings)) { Owner = this };
            _mixerWindow.Closed += (_, _) => _mixerWindow = null;
        }
        _mixerWindow.Show();
        _mixerWindow.Activate();
    }

    private void OnShowPreview(object sender, RoutedEventArgs e) => ShowPreview();

    /// <summary>The headphone preview window, opened when needed; null while the module is off.</summary>
    private PreviewViewModel? ShowPreview()
    {
        // Returns null and opens no window when the preview module is off or the App has no
        // preview service; every caller checks the result before opening anything.
        if (!_vm.Modules.Preview || App.Current.Preview is not { } service) return null;
        // Made once and kept, so a reopened window carries on with the same view model.
        _previewVm ??= new PreviewViewModel(service, _vm, _vm.Settings, App.Current.SaveSettings, _dialogs);
        if (_previewWindow is null)
        {
            _previewWindow = new PreviewWindow(_previewVm) { Owner = this };
            _previewWindow.Closed += (_, _) => _previewWindow = null;
        }
        _previewWindow.Show();
        return _previewVm;
    }

    /// <summary>
    /// Not kept in a field: each click opens another QR window.
    /// </summary>
    private void OnControlQr(object sender, RoutedEventArgs e) => new ControlQrWindow(_vm.Queue) { Owner = this }.Show();

    // ---- top bar menus: screens and recording -------------------------------------------------

    private void OnScreensButton(object sender, RoutedEventArgs e) => ShowMenu((FrameworkElement)sender, ScreenItems());
    /// <summary>
    /// The screens and record lists serve both as a popup under a button and as a submenu. Either
    /// way they are rebuilt on every opening, so the checks show the current state.
    /// </summary>
    private void OnScreensMenuOpened(object sender, RoutedEventArgs e) => Fill((MenuItem)sender, ScreenItems());
    private void OnRecordButton(object sender, RoutedEventArgs e) => ShowMenu((FrameworkElement)sender, RecordItems());
    private void OnRecordMenuOpened(object sender, RoutedEventArgs e) => Fill((MenuItem)sender, RecordItems());

    private List<object> ScreenItems()
    {
        var items = new List<object>();
        foreach (var screen in OutputWindowManager.Screens)
        {
            var item = new MenuItem
            {
                Header = L.T("Schermo {0}: {1} × {2}", screen.DeviceName.Replace(@"\\.\DISPLAY", ""), screen.Bounds.Width, screen.Bounds.Height),
                IsCheckable = true,
                IsChecked = _outputs.IsOn(screen),
            };
            // Each item captures its own screen, so a click toggles the output on that screen.
            item.Click += (_, _) => _outputs.Toggle(screen);
            items.Add(item);
        }
        // Turning all outputs off and on is offered only while output windows exist.
        if (_outputs.HasWindows)
        {
            items.Add(new Separator());
            items.Add(Item(_outputs.IsSuspended ? L.T("Riaccendi gli schermi") : L.T("Spegni gli schermi"),
                () => _outputs.Suspend(!_outputs.IsSuspended)));
        }
        return items;
    }

    /// <summary>Which buttons the top bar shows, among those whose module is on.</summary>
    private void OnTopBarMenuOpened(object sender, RoutedEventArgs e)
    {
        var bar = _vm.TopBar;
        // Every button that IsAvailable lets through needs an entry here; the indexer below throws
        // for a button without one.
        var names = new Dictionary<string, string>
        {
            [TopBarButtons.Record] = L.T("Registra"),
            [TopBarButtons.Effects] = L.T("Effetti"),
            [TopBarButtons.Background] = L.T("Musica di sottofondo"),
            [TopBarButtons.MusicPrograms] = L.T("Programmi musicali"),
            [TopBarButtons.ScanLibrary] = L.T("Scansione libreria"),
            [TopBarButtons.Screens] = L.T("Schermi"),
            [TopBarButtons.Settings] = L.T("Impostazioni"),
        };
        var items = new List<object>();
        foreach (var button in TopBarButtons.All.Where(bar.IsAvailable))
        {
            var item = new MenuItem { Header = names[button], IsCheckable = true, IsChecked = bar.IsPinned(button) };
            // A checkable item has already toggled when Click is raised, so IsChecked is the state
            // just chosen.
            item.Click += (_, _) => bar.SetPinned(button, item.IsChecked);
            items.Add(item);
        }
        Fill((MenuItem)sender, items);
    }

    /// <summary>F11 in this window: the outputs off and on again, or the first one on another screen.</summary>
    private void ToggleFullScreen()
    {
        // With outputs open, F11 only suspends or resumes them.
        if (_outputs.HasWindows) { _outputs.Suspend(!_outputs.IsSuspended); return; }
        // Otherwise an output opens on the first screen other than the one this window is on, or
        // on this window's own screen when no other exists. Example: with this window on DISPLAY1
        // and both DISPLAY1 and DISPLAY2 connected, the output opens on DISPLAY2.
        var mine = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        _outputs.Toggle(OutputWindowManager.Screens.FirstOrDefault(s => s.DeviceName != mine.DeviceName) ?? mine);
    }

    private List<object> RecordItems()
    {
        var recording = _vm.Recording;
        var settings = _vm.Settings;
        // While recording or armed, the first item cancels; otherwise it starts a recording.
        var items = new List<object>
        {
            recording.IsRecording || recording.IsArmed
                ? Item(L.T("Annulla la registrazione"), recording.Cancel)
                : Item(L.T("Registra"), recording.Start),
        };
        var auto = new MenuItem { Header = L.T("Registra sempre"), IsCheckable = true, IsChecked = recording.IsAuto };
        auto.Click += (_, _) => recording.IsAuto = auto.IsChecked;
        items.Add(auto);
        items.Add(new Separator());
        // One checkable item for each source built from the input and output devices. Clicking one
        // stores it in the settings and saves at once.
        foreach (var source in RecordingViewModel.Sources(AudioDevices.Inputs(), AudioDevices.Outputs()))
        {
            var item = new MenuItem { Header = source.Name, IsCheckable = true, IsChecked = RecordingViewModel.IsConfigured(settings, source) };
            item.Click += (_, _) => { RecordingViewModel.SetConfiguredSource(settings, source); App.Current.SaveSettings(); };
            items.Add(item);
        }
        items.Add(new Separator());
        items.Add(Item(L.T("Cartella delle registrazioni"), () => RecordingViewModel.OpenFolder(recording.Folder)));
        return items;
    }

    // ---- the library ---------------------------------------------------------------------------

    private void OnListFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also raised while the XAML loads, before the view model is there.
        if (_vm is null) return;
        // The view model's filter: 0/1/2 = all, not working, working; +4 audio only, +8 video only.
        _vm.Library.ListFilter = WorkingFilterBox.SelectedIndex + 4 * FormatFilterBox.SelectedIndex;
    }

    /// <summary>
    /// A selected item that is not a folder node reaches SelectFolder as null.
    /// </summary>
    private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        _vm.Library.SelectFolder(e.NewValue as FolderNodeViewModel);

    private void RevealFolder(FolderNodeViewModel node)
    {
        Tabs.SelectedItem = LibraryTab;
        // After the layout, so the expanded parents have their containers.
        Dispatcher.BeginInvoke(() =>
        {
            // The chain is built from the node up to the root, so popping it gives the root first
            // and walks down. Example: for root › A › B, root is looked up in the tree, then A
            // inside root's item, then B inside A's.
            var chain = new Stack<FolderNodeViewModel>();
            for (var n = node; n is not null; n = n.Parent) chain.Push(n);
            ItemsControl parent = FolderTree;
            // The walk stops at the first node that has no generated container, and the deepest
            // item reached is brought into view.
            while (chain.Count > 0 && parent.ItemContainerGenerator.ContainerFromItem(chain.Pop()) is TreeViewItem item)
            {
                // UpdateLayout makes the item generate its children's containers before the next
                // lookup.
                item.UpdateLayout();
                parent = item;
            }
            parent.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private List<SongListItem> LibrarySelection() => LibraryGrid.SelectedItems.OfType<SongListItem>().ToList();

    /// <summary>
    /// The delegate reads the selection when play is pressed, not when it was set. If the library
    /// selection is gone by then, it returns false and plays nothing.
    /// </summary>
    private void OnLibrarySelected(object sender, SelectionChangedEventArgs e) => _playSelected = () =>
    {
        if (_vm.Library.Selected is null) return false;
        _vm.Library.PlayCommand.Execute(null);
        return true;
    };

    private void OnLibraryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row plays; one on a header or on the empty area below the rows
        // does nothing.
        if (ItemsControl.ContainerFromElement(LibraryGrid, e.OriginalSource as DependencyObject) is DataGridRow)
            _vm.Library.PlayCommand.Execute(null);
    }

    private void OnCueSong(object sender, RoutedEventArgs e)
    {
        if (_vm.Library.Selected is { } song) _vm.Library.Cue(song);
    }

    private void OnPreviewLibrarySong(object sender, RoutedEventArgs e)
    {
        if (_vm.Library.Selected is { } song && ShowPreview() is { } preview) _ = preview.OpenFromLibrary(song);
    }

    private void OnAddLibraryToPlaylistOpened(object sender, RoutedEventArgs e) =>
        Fill((MenuItem)sender, PlaylistItems(p => _vm.AddToPlaylist(LibrarySelection(), p)));

    private void OnAddLibraryToQueue(object sender, RoutedEventArgs e) => _vm.Queue.AddSongs(LibrarySelection());

    /// <summary>Selects the song in the library list, opening its folder.</summary>
    private void ShowInLibrary(SongListItem? song)
    {
        if (song is null) return;
        Tabs.SelectedItem = LibraryTab;
        _vm.Library.ShowSong(song);
    }

    // Library columns in the grid's order; their keys are the names the settings use.
    private static IReadOnlyList<string> ColumnKeys => LibraryColumns.All;

    /// <summary>The saved columns (shown, width, order) and sort of the library grid.</summary>
    private void ApplyLibraryLayout()
    {
        var s = _vm.Settings;
        var columns = LibraryGrid.Columns;
        // Column i of the grid must be the column of ColumnKeys[i]; this method,
        // SaveLibraryLayout, OnLibrarySorting and the columns menu all rely on that order. The
        // display indexes are later set in ascending saved order. Example: saved orders A=2, B=0,
        // C=1 are set as B→0, C→1, A→2. A column with no saved layout uses its own index, and an
        // order past the last column is clamped to it.
        for (var i = 0; i < columns.Count; i++)
        {
            columns[i].Visibility = s.IsLibraryColumnVisible(ColumnKeys[i]) ? Visibility.Visible : Visibility.Collapsed;
            // A saved width is used only when it is positive, in stars or pixels as saved;
            // otherwise the width from XAML stays.
            if (s.LibraryColumnLayouts.TryGetValue(ColumnKeys[i], out var layout) && layout.Width > 0)
                columns[i].Width = new DataGridLength(layout.Width, layout.Star ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel);
        }
        // Display indexes are set in their saved order, so each lands where it was.
        foreach (var (i, order) in Enumerable.Range(0, columns.Count)
                     .Select(i => (i, s.LibraryColumnLayouts.TryGetValue(ColumnKeys[i], out var l) ? l.Order : i))
                     .OrderBy(x => x.Item2))
            columns[i].DisplayIndex = Math.Clamp(order, 0, columns.Count - 1);
        _vm.Library.SizeColumnShown = s.IsLibraryColumnVisible(LibraryColumns.Size);
        // An empty or unknown sort key gives −1, and the grid starts unsorted.
        var sorted = ColumnKeys.ToList().IndexOf(s.LibrarySortColumn ?? "");
        if (sorted >= 0)
        {
            var direction = s.LibrarySortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Both the header arrow and the view's sort description are set, since SortDirection
            // on its own only draws the arrow.
            columns[sorted].SortDirection = direction;
            LibraryGrid.Items.SortDescriptions.Add(new SortDescription(columns[sorted].SortMemberPath, direction));
        }
    }

    private void SaveLibraryLayout()
    {
        var columns = LibraryGrid.Columns;
        for (var i = 0; i < columns.Count; i++)
        {
            // Star widths are saved as their star value; any other width is saved as the pixels it
            // takes now, so an auto width comes back as a fixed one.
            var width = columns[i].Width;
            _vm.Settings.LibraryColumnLayouts[ColumnKeys[i]] = new ColumnLayout
            {
                Width = width.IsStar ? width.Value : columns[i].ActualWidth,
                Star = width.IsStar,
                Order = columns[i].DisplayIndex,
            };
        }
    }

    private void OnLibrarySorting(object sender, DataGridSortingEventArgs e)
    {
        // The grid turns an unsorted or descending column ascending, and an ascending one descending.
        _vm.Settings.LibrarySortColumn = ColumnKeys[LibraryGrid.Columns.IndexOf(e.Column)];
        // The event comes before the grid sorts, so SortDirection still holds the old direction.
        // The column's key is found by its index in the grid.
        _vm.Settings.LibrarySortDescending = e.Column.SortDirection == ListSortDirection.Ascending;
        App.Current.SaveSettings();
    }

    private void OnColumnsMenuOpened(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)sender;
        // Rebuilt on every opening, so the checks match the columns' current visibility.
        menu.Items.Clear();
        for (var i = 0; i < LibraryGrid.Columns.Count; i++)
        {
            var column = LibraryGrid.Columns[i];
            var key = ColumnKeys[i];
            var item = new MenuItem { Header = column.Header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
            item.Click += (_, _) =>
            {
                // The settings refuse to hide the last visible column.
                _vm.Settings.SetLibraryColumnVisible(key, item.IsChecked);
                // Visibility is read back from the settings rather than taken from the click, so a
                // refused hide leaves the column shown.
                column.Visibility = _vm.Settings.IsLibraryColumnVisible(key) ? Visibility.Visible : Visibility.Collapsed;
                // The size column's visibility is passed to the library view model after every
                // change.
                _vm.Library.SizeColumnShown = _vm.Settings.IsLibraryColumnVisible(LibraryColumns.Size);
                App.Current.SaveSettings();
            };
            menu.Items.Add(item);
        }
    }

    // ---- the playlist panes --------------------------------------------------------------------

    private static PlaylistsViewModel PaneOf(object sender) => (PlaylistsViewModel)((FrameworkElement)sender).DataContext;

    private void OnPlaylistListLoaded(object sender, RoutedEventArgs e)
    {
        // The singers' evenings make a group of their own, folded under one header.
        var view = CollectionViewSource.GetDefaultView(((ListBox)sender).ItemsSource);
        // Loaded can run more than once; this check keeps a second grouping from being added.
        if (view.GroupDescriptions.Count == 0) view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PlaylistInfo.IsSingers)));
    }

    /// <summary>
    /// Both playlist panes share these handlers; PaneOf finds the pane from the PlaylistsViewModel
    /// behind the element that raised the event.
    /// </summary>
    private void OnPlaylistsChosen(object sender, SelectionChangedEventArgs e) =>
        PaneOf(sender).ChosenPlaylists = ((ListBox)sender).SelectedItems.OfType<PlaylistInfo>().ToList();

    private void OnChooseEvening(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        var evenings = pane.Playlists.Where(p => p.IsSingers).ToList();
        // Starts on the evening already selected, otherwise on the last evening in the list, or on
        // none when there are no evenings.
        var initial = pane.SelectedPlaylist is { IsSingers: true } current ? current : evenings.LastOrDefault();
        // A cancelled choice changes nothing.
        if (SingersPlaylistDialog.Choose(this, evenings, initial) is { } chosen) pane.SelectedPlaylist = chosen;
    }

    private void OnPlaylistItemsLoaded(object sender, RoutedEventArgs e)
    {
        var list = (ListView)sender;
        // Loaded can come more than once; the handler is added once.
        if (list.Tag is not null) return;
        // The Tag marks the list as wired. Without it, each Loaded would add another handler and
        // the selection would be set again each time.
        list.Tag = true;
        PaneOf(sender).SelectionReloaded += entries =>
        {
            // The old selection is cleared first, so only the entries the pane reports stay
            // selected.
            list.SelectedItems.Clear();
            foreach (var entry in entries) list.SelectedItems.Add(entry);
        };
    }

    private void OnPlaylistItemsSelected(object sender, SelectionChangedEventArgs e)
    {
        var pane = PaneOf(sender);
        pane.SelectedEntries = ((ListView)sender).SelectedItems.OfType<PlaylistEntry>().ToList();
        // Points play-with-nothing-loaded at this pane, whichever of the two it is.
        _playSelected = () =>
        {
            if (pane.SelectedItem is null) return false;
            pane.PlayItemCommand.Execute(null);
            return true;
        };
    }

    private void OnPlaylistItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement((ListView)sender, e.OriginalSource as DependencyObject) is ListViewItem)
            PaneOf(sender).PlayItemCommand.Execute(null);
    }

    private void OnPreviewPlaylistItem(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        // With no playlist selected, the preview is given an empty playlist name.
        if (pane.SelectedItem is { } entry && ShowPreview() is { } preview)
            _ = preview.OpenFromPlaylist(entry, pane.SelectedPlaylist?.Name ?? "");
    }

    private void OnShowPlaylistItemInLibrary(object sender, RoutedEventArgs e) => ShowInLibrary(PaneOf(sender).SelectedItem?.Song);

    private void OnSendToPlaylistOpened(object sender, RoutedEventArgs e)
    {
        var item = (MenuItem)sender;
        var pane = PaneOf(sender);
        // The submenu tagged "move" moves the chosen entries; any other tag sends them without
        // moving.
        var move = (string)item.Tag == "move";
        Fill(item, PlaylistItems(p => pane.SendToPlaylist(pane.ChosenEntries, p, move)));
    }

    /// <summary>The playlists to add songs to, and a new one (null) at the end.</summary>
    private List<object> PlaylistItems(Action<PlaylistInfo?> pick)
    {
        // The singers' evenings are left out as targets. The last item passes null, which the pick
        // action receives as the request for a new playlist.
        var items = _vm.Playlists.Playlists.Where(p => !p.IsSingers)
            .Select(p => (object)Item(p.Name, () => pick(p))).ToList();
        items.Add(new Separator());
        items.Add(Item(L.T("Nuova playlist") + "…", () => pick(null)));
        return items;
    }

    // ---- the singers' queue --------------------------------------------------------------------

    private void OnPlayQueueEntry(object sender, RoutedEventArgs e)
    {
        // The entry is played by its Id.
        if (_vm.Queue.Selected is { } entry) _vm.Queue.PlayEntryById(entry.Id);
    }

    private void OnPreviewQueueEntry(object sender, RoutedEventArgs e)
    {
        if (_vm.Queue.Selected is { } entry && ShowPreview() is { } preview) _ = preview.OpenFromQueue(entry);
    }

    private void OnShowQueueEntryInLibrary(object sender, RoutedEventArgs e)
    {
        if (_vm.Queue.Selected is { } entry) ShowInLibrary(_vm.Queue.SongOf(entry));
    }

    // ---- stats ---------------------------------------------------------------------------------

    private List<SungStat> StatsSelection() => StatsList.SelectedItems.OfType<SungStat>().ToList();

    private void OnStatsSelected(object sender, SelectionChangedEventArgs e) => _playSelected = () =>
    {
        // Play is passed on only when the stats list has items. Play then gets the current
        // selection, which may be empty.
        if (_vm.Stats.Items.Count == 0) return false;
        _vm.Stats.Play(StatsSelection());
        return true;
    };

    private void OnStatsPlay(object sender, RoutedEventArgs e) => _vm.Stats.Play(StatsSelection());

    private void OnStatsDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click plays from the clicked row rather than from the whole selection.
        if (StatsList.SelectedItem is SungStat stat) _vm.Stats.PlayFrom(stat);
    }

    private void OnStatsAddToPlaylist(object sender, RoutedEventArgs e)
    {
        // The selection is taken when the button is clicked, so the playlist picked later receives
        // these rows even if the selection has changed in between.
        var selected = StatsSelection();
        ShowMenu((FrameworkElement)sender, PlaylistItems(p => _vm.Stats.AddToPlaylist(selected, p)));
    }

    private void OnStatsAddToQueue(object sender, RoutedEventArgs e) => _vm.Stats.AddToQueue(StatsSelection());

    // ---- presentations -------------------------------------------------------------------------

    private void OnSlidesSelected(object sender, SelectionChangedEventArgs e)
    {
        var selected = SlidesList.SelectedItems.OfType<SlideViewModel>().ToList();
        // The slide list and the timeline share the same selection.
        _vm.Presentations.SelectedSlides = selected;
        Timeline.Selected = selected;
    }

    private void OnTimelineSlideClicked(SlideViewModel slide, ModifierKeys modifiers)
    {
        // With Ctrl, the clicked slide is added to or removed from the list's selection; without
        // it, the slide becomes the only one selected.
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            if (SlidesList.SelectedItems.Contains(slide)) SlidesList.SelectedItems.Remove(slide);
            else SlidesList.SelectedItems.Add(slide);
        }
        else SlidesList.SelectedItem = slide;
        SlidesList.ScrollIntoView(slide);
    }

    private void OnSlideLock(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is SlideViewModel slide) _vm.Presentations.ToggleLock(slide);
    }

    private void OnSlideSettings(object sender, RoutedEventArgs e)
    {
        if (_vm.Presentations.SelectedSlide is { } slide)
            ModalDialog.Show(new SlideSettingsWindow(slide, _vm.Presentations) { Owner = this });
    }

    private void OnSortSlides(object sender, RoutedEventArgs e)
    {
        var p = _vm.Presentations;
        ShowMenu((FrameworkElement)sender,
        [
            Item(L.T("Per nome"), () => p.Sort(SlideSort.Name)),
            Item(L.T("Per data di creazione"), () => p.Sort(SlideSort.Created)),
            Item(L.T("Per data di modifica"), () => p.Sort(SlideSort.Modified)),
            Item(L.T("Per numero"), () => p.Sort(SlideSort.Numeric)),
        ]);
    }

    private void OnSlideMotion(object sender, RoutedEventArgs e)
    {
        var p = _vm.Presentations;
        var items = p.Motions.Select(m => (object)Item(m.Name, () => p.SetMotion(m.Value))).ToList();
        items.Add(new Separator());
        // The last item passes null to SetMotion instead of a motion value.
        items.Add(Item(L.T("A caso"), () => p.SetMotion(null)));
        ShowMenu((FrameworkElement)sender, items);
    }

    // ---- quiz ----------------------------------------------------------------------------------

    private void OnPreviewQuizRow(object sender, RoutedEventArgs e)
    {
        // The preview opens at the row's saved start, in milliseconds.
        if (((FrameworkElement)sender).DataContext is QuizRowViewModel row && ShowPreview() is { } preview)
            _ = preview.OpenFromQuiz(row.Song, row.Model.StartMs);
    }

    /// <summary>The row starts where the headphone preview of its song has got to.</summary>
    private void OnTakeQuizStart(object sender, RoutedEventArgs e)
    {
        // Acts only when the preview's current song is this row's song, matched by Id; otherwise
        // the click does nothing.
        if (((FrameworkElement)sender).DataContext is QuizRowViewModel row
            && App.Current.Preview is { Current: { } song } preview && song.Id == row.Song.Id)
            row.SetStartMs(preview.PositionMs);
    }

    // ---- transport, keys and drops -------------------------------------------------------------

    private void OnMidiPill(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is MidiStripChannel channel) _vm.ToggleMidiChannel(channel.Channel);
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Lists inside the tabs raise the same event.
        if (e.OriginalSource != Tabs) return;
        // The presentations tab is the presentation's stage window: while it is up, the stage and
        // the transport belong to the presentation.
        _vm.Presentation.IsActive = Tabs.SelectedItem == PresentationsTab;
        // The stats, presentations and quiz tabs are refreshed each time they are entered.
        if (Tabs.SelectedItem == StatsTab) _vm.Stats.Refresh();
        else if (Tabs.SelectedItem == PresentationsTab) _vm.Presentations.Refresh();
        else if (Tabs.SelectedItem == QuizTab) _vm.Quiz.Refresh();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A key already handled, or one bound to no action, goes on as normal.
        if (e.Handled || Hotkeys.ActionOf(e) is not { } action) return;
        // A key without Ctrl or Alt (Space, say) belongs to the text box being typed in.
        if (e.OriginalSource is TextBoxBase && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0
            && e.Key is not (>= Key.F1 and <= Key.F24)) return;
        switch (action)
        {
            case Shortcuts.PlayPause: Run(_vm.PlayPauseCommand); break;
            case Shortcuts.FullScreen: ToggleFullScreen(); break;
            case Shortcuts.Search:
                Tabs.SelectedItem = LibraryTab;
                SearchBox.Focus();
                SearchBox.SelectAll();
                break;
            case Shortcuts.ScanLibrary: Run(_vm.Library.ScanCommand); break;
            case Shortcuts.GuideVoice: Run(_vm.ToggleGuideVoiceCommand); break;
            case Shortcuts.Chords: Run(_vm.ToggleChordsCommand); break;
            // MIDI panic and the channel keys have handlers of their own (Hotkeys).
            default: return;
        }
        // Only the actions handled in the switch mark the key handled; other actions return
        // earlier and are left to their own handlers.
        e.Handled = true;
    }

    private static void Run(ICommand command)
    {
        // When the command is disabled, the key does nothing.
        if (command.CanExecute(null)) command.Execute(null);
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Drops already handled lower down, as on the slide list or the stage, are skipped. Others
        // are opened the same way as files opened from outside.
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        _ = OpenFilesAsync(paths);
    }

    /// <summary>Files dropped on the stage play at once.</summary>
    private void OnStageDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Marked handled, so OnDrop does not open these files as well.
        e.Handled = true;
        _ = _vm.PlayFilesAsync(paths);
    }

    // ---- place and pane sizes ------------------------------------------------------------------

    /// <summary>Whether a saved window corner still falls on a connected screen, with some of the window reachable.</summary>
    internal static bool IsReachable(double left, double top) =>
        left > SystemParameters.VirtualScreenLeft - 50
        && top > SystemParameters.VirtualScreenTop - 50
        && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
        && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100;

    private void RestorePlacement()
    {
        var s = _vm.Settings;
        // The size is applied only when both sides are positive.
        if (s.WindowWidth is > 0 and var width && s.WindowHeight is > 0 and var height)
        {
            Width = width;
            Height = height;
        }
        // A corner off every current screen is dropped and the window is centred. Example: on a
        // single 1920×1080 screen at 0,0, IsReachable accepts a left above −50 and below 1820 and
        // a top above −50 and below 980; a corner at left 1850 fails.
        if (s.WindowLeft is { } left && s.WindowTop is { } top && IsReachable(left, top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Maximized last, so the saved size and place become the window's restore bounds.
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void ApplySplits()
    {
        var s = _vm.Settings;
        // Defaults when nothing is saved: half and half across, and 0.6 of the height for the
        // playlists above the stage.
        SetStars(LeftColumn, RightColumn, s.MainSplit ?? 0.5);
        SetStars(PlaylistsRow, StageRow, s.PlaylistsSplit ?? 0.6);
        // The timeline's height is saved in pixels, not as a share.
        if (s.PresentationTimelineHeight is > 0 and var height) TimelineRow.Height = new GridLength(height);
        ApplySecondPane();
        ApplyFoldersColumn();
    }

    private static void SetStars(DefinitionBase first, DefinitionBase second, double split)
    {
        // Example: a split of 0.6 gives 0.6* and 0.4*, so the first takes 60% of the space the two
        // share.
        Set(first, new GridLength(split, GridUnitType.Star));
        Set(second, new GridLength(1 - split, GridUnitType.Star));
    }

    private static void Set(DefinitionBase definition, GridLength length)
    {
        if (definition is ColumnDefinition column) column.Width = length;
        else ((RowDefinition)definition).Height = length;
    }

    /// <summary>The first one's share of the two, or null when they are not both on screen.</summary>
    private static double? Split(DefinitionBase first, DefinitionBase second)
    {
        static double Size(DefinitionBase d) => d is ColumnDefinition c ? c.ActualWidth : ((RowDefinition)d).ActualHeight;
        var (a, b) = (Size(first), Size(second));
        // Example: 300 and 900 pixels give 0.25 before NormalizeSplit. A collapsed or not yet
        // measured side gives 0, and the null result tells the caller to keep its old value.
        return a > 0 && b > 0 ? AppSettings.NormalizeSplit(a / (a + b)) : null;
    }

    private void ApplySecondPane()
    {
        var shown = _vm.SecondPlaylistShown;
        // The split of a pane being hidden is kept for when it comes back.
        if (!shown && SecondPane.Visibility == Visibility.Visible)
            _vm.Settings.SecondPlaylistSplit = Split(FirstPaneRow, SecondPaneRow) ?? _vm.Settings.SecondPlaylistSplit;
        if (shown) SetStars(FirstPaneRow, SecondPaneRow, _vm.Settings.SecondPlaylistSplit ?? 0.5);
        else
        {
            FirstPaneRow.Height = new GridLength(1, GridUnitType.Star);
            // When hidden, the second row gets no height and the first takes all of it.
            SecondPaneRow.Height = new GridLength(0);
        }
        // The splitter row between the panes is 5 pixels while both are shown.
        PaneSplitRow.Height = new GridLength(shown ? 5 : 0);
        SecondPane.Visibility = PaneSplitter.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyFoldersColumn()
    {
        var shown = _vm.Library.ShowFolders;
        // The folder column's width is kept before hiding it, and it comes back at no less than 80
        // pixels.
        if (!shown && FoldersColumn.ActualWidth > 0) _vm.Settings.LibraryFoldersWidth = FoldersColumn.ActualWidth;
        FoldersColumn.Width = new GridLength(shown ? Math.Max(80, _vm.Settings.LibraryFoldersWidth) : 0);
        FoldersSplitColumn.Width = new GridLength(shown ? 5 : 0);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var s = _vm.Settings;
        // When maximized or minimized, RestoreBounds gives the normal size and place, which is
        // what RestorePlacement expects back.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.WindowLeft = bounds.Left;
        s.WindowTop = bounds.Top;
        s.WindowWidth = bounds.Width;
        s.WindowHeight = bounds.Height;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // A split that cannot be measured now keeps its saved value.
        s.MainSplit = Split(LeftColumn, RightColumn) ?? s.MainSplit;
        s.PlaylistsSplit = Split(PlaylistsRow, StageRow) ?? s.PlaylistsSplit;
        if (_vm.SecondPlaylistShown) s.SecondPlaylistSplit = Split(FirstPaneRow, SecondPaneRow) ?? s.SecondPlaylistSplit;
        if (_vm.Library.ShowFolders && FoldersColumn.ActualWidth > 0) s.LibraryFoldersWidth = FoldersColumn.ActualWidth;
        if (TimelineRow.ActualHeight > 0) s.PresentationTimelineHeight = TimelineRow.ActualHeight;
        // The column layout goes into the settings only here; the sort is saved each time it
        // changes.
        SaveLibraryLayout();
        // The presentations are flushed before the final settings save.
        _vm.Presentations.Flush();
        App.Current.SaveSettings();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The outputs and the tool windows close with the program.
        Application.Current.Shutdown();
    }

    // ---- small helpers -------------------------------------------------------------------------

    private static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    private static void Fill(MenuItem parent, IEnumerable<object> items)
    {
        // The items are cleared first, since submenus are filled again every time they open.
        parent.Items.Clear();
        foreach (var item in items) parent.Items.Add(item);
    }

    private static void ShowMenu(FrameworkElement target, IEnumerable<object> items)
    {
        // A new context menu for each call, placed under the element that was clicked.
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        foreach (var item in items) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    /// <summary>True when the value is there (for IsEnabled).</summary>
    public static readonly IValueConverter NotNull = new NullConverter(false);
    /// <summary>Visible when the value is there.</summary>
    public static readonly IValueConverter NotNullVisible = new NullConverter(true);

    /// <summary>
    /// With visibility set, a null value gives Collapsed and any other value gives Visible; without
    /// it, the result is a bool that is true when a value is there. The converter works one way
    /// only: ConvertBack returns Binding.DoNothing.
    /// </summary>
    private sealed class NullConverter(bool visibility) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            visibility ? (value is null ? Visibility.Collapsed : Visibility.Visible) : value is not null;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
