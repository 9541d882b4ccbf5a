using System.Windows.Media;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Kfn;

namespace ZALNEVIK.App.Services;

/// <summary>The background picture a KFN song carries inside its archive.</summary>
public static class KfnBackground
{
    /// <summary>The picture, frozen so it can cross threads; null for other songs, a KFN without one, or a file that cannot be read.</summary>
    public static ImageSource? Load(SongListItem song)
    {
        if (!KfnFile.IsKfnPath(song.Path)) return null;
        try
        {
            var kfn = KfnFile.Open(song.Path);
            return kfn.BackgroundEntry(kfn.ReadSongIni()) is { } entry ? QueueViewModel.Png(kfn.ReadEntry(entry)) : null;
        }
        catch (Exception ex)
        {
            // The song still plays without its background.
            App.Log(ex);
            return null;
        }
    }
}
