using System.ComponentModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The picture of a video song, decoded frame by frame at the player's clock, so it stays with
/// the sound the deck plays. The stage paints <see cref="Brush"/> while <see cref="HasVideo"/>.
/// </summary>
public sealed partial class KaraokeVideo : ObservableObject
{
    private readonly PlayerService _player;
    private DecodedVideo? _video;
    private string? _path;

    /// <summary>The current frame, fitted to the stage; null while no video is open.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVideo))]
    private Brush? _brush;

    public KaraokeVideo(PlayerService player)
    {
        _player = player;
        player.PropertyChanged += OnPlayerChanged;
        player.Clock.Tick += OnTick;
    }

    public bool HasVideo => Brush is not null;

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PlayerService.Current)) return;
        var path = _player.Current is { IsVideo: true } song ? song.Path : null;
        // The same file again (a refresh, a restart) keeps its decoder, which follows the jump.
        if (path == _path) return;
        _path = path;
        Open(path);
    }

    private async void Open(string? path)
    {
        var old = _video;
        _video = null;
        Brush = null;
        old?.Close();
        if (path is null) return;
        var video = new DecodedVideo(path);
        _video = video;
        var opened = await video.OpenAsync();
        // Another song may have come meanwhile; then this one was already closed.
        if (!ReferenceEquals(_video, video)) return;
        if (!opened)
        {
            _video = null;
            video.Close();
            return;
        }
        video.Brush.Stretch = Stretch.Uniform;
        video.Show(_player.PositionMs);
        Brush = video.Brush;
    }

    private void OnTick(long positionMs)
    {
        if (Brush is not null) _video?.Show(positionMs);
    }
}
