using System.ComponentModel;
using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.MusicPrograms;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Il programma musicale di una playlist: dati dell'evento, luogo, brani, PDF e CSV.
/// Si chiude da solo quando il programma viene eliminato; chiudendo durante la modifica chiede conferma.
/// </summary>
public partial class MusicProgramWindow : Window
{
    private MusicProgramViewModel _vm = null!;

    private MusicProgramWindow()
    {
        InitializeComponent();
        UiScale.Attach(this);
    }

    /// <summary>Opens the programme of <paramref name="playlist"/> and returns when its window closes.</summary>
    public static void Open(PlaylistInfo playlist, MusicProgramRepository repo, PlaylistRepository playlists,
        AppSettings settings, Action save, IDialogs dialogs, Window? owner)
    {
        var window = new MusicProgramWindow { Owner = owner };
        window.DataContext = window._vm = new MusicProgramViewModel(playlist, repo, playlists, settings, save, dialogs,
            editVenue: VenueEditor(window));
        window._vm.Deleted += window.Close;
        ModalDialog.Show(window);
    }

    /// <summary>Edits a venue in the modal VenueWindow; true when it was saved.</summary>
    internal static Func<Venue, bool> VenueEditor(Window? owner)
        => venue => ModalDialog.Show(new VenueWindow(venue) { Owner = owner }) == true;

    private void OnCancelEdit(object sender, RoutedEventArgs e) => _vm.CancelEdit();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unsaved edits are dropped only if the user agrees.
        if (!_vm.ConfirmDiscard()) e.Cancel = true;
        base.OnClosing(e);
    }
}
