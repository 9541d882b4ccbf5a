using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.MusicPrograms;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Views;

/// <summary>
/// L'elenco dei programmi musicali: ognuno si apre nella sua finestra, PDF e CSV si rifanno dalla riga.
/// </summary>
public partial class MusicProgramsWindow : Window
{
    private MusicProgramsWindow()
    {
        InitializeComponent();
        UiScale.Attach(this);
    }

    public static void Open(MusicProgramRepository repo, PlaylistRepository playlists, AppSettings settings,
        Action save, IDialogs dialogs, Window? owner)
    {
        var window = new MusicProgramsWindow { Owner = owner };
        // A programme belongs to a playlist; the list gives only its id.
        PlaylistInfo? Find(long id) => playlists.List().FirstOrDefault(p => p.Id == id);
        window.DataContext = new MusicProgramsViewModel(repo, settings, dialogs,
            open: id =>
            {
                if (Find(id) is { } playlist)
                    MusicProgramWindow.Open(playlist, repo, playlists, settings, save, dialogs, window);
            },
            load: id => new MusicProgramViewModel(Find(id)!, repo, playlists, settings, save, dialogs,
                MusicProgramWindow.VenueEditor(window)));
        ModalDialog.Show(window);
    }
}
