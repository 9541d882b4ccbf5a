using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Presentations;

namespace ZALNEVIK.App.ViewModels;

/// <summary>One slide of a presentation: a photo, a video, or a text card.</summary>
public sealed partial class SlideViewModel : ObservableObject
{
    private readonly PresentationsViewModel owner;

    [ObservableProperty]
    private bool _missing;
    [ObservableProperty]
    private ImageSource? _thumb;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PhotoX), nameof(PhotoY), nameof(PhotoWidth), nameof(PhotoHeight))]
    private ImageSource? _preview;
    [ObservableProperty]
    private string? _warning;
    [ObservableProperty]
    private double _motionScale;
    [ObservableProperty]
    private double _motionX;
    [ObservableProperty]
    private double _motionY;

    public SlideViewModel(Slide model, PresentationsViewModel owner)
    {
        this.owner = owner;
        Model = model;
        _motionScale = 1;
    }

    public Slide Model { get; }
    private PresentationSettings Settings => owner.Data.Settings;
    /// <summary>The presentation-wide settings, with this slide's own
    /// overrides applied.</summary>
    private PresentationSettings Effective => Settings.For(Model);

    public SlideKind Kind => Model.Kind;
    public bool IsPhoto => Kind == SlideKind.Photo;
    public bool IsVideo => Kind == SlideKind.Video;
    public bool IsMessage => Kind == SlideKind.Message;
    public bool IsFile => Model.IsFile;
    /// <summary>A Fluent icon for the kind, standing in for the thumbnail.</summary>
    public string Glyph => Kind switch
    {
        SlideKind.Video => "\uE714",
        SlideKind.Message => "\uE8D2",
        _ => "\uEB9F",
    };
    public string Name => Model.DisplayName;
    public string Path => Model.Path;
    /// <summary>How long the slide stays on screen.</summary>
    public long DurationMs => PresentationTiming.SlideMs(Model, Settings);
    public string DurationText => TimeText.Format(DurationMs);

    /// <summary>When the slide appears, counted from the start - m:ss.mmm.</summary>
    public string Start
    {
        get => TimeText.Format(Model.StartMs);
        set
        {
            // Comparing against the formatted value skips a write when the binding sends back the
            // same text, so an unchanged field never reorders the sequence.
            if (value == Start)
                return;
            if (TimeText.Parse(value) is { } ms)
                owner.SetStart(this, ms);
            else
                OnPropertyChanged(nameof(Start));
        }
    }

    /// <summary>A locked slide never moves; the rest of the sequence flows
    /// around it.</summary>
    public bool Locked => Model.Locked;
    public string LockGlyph => Model.Locked ? "\uE72E" : "\uE785";

    /// <summary>The projected timing moved under the editor while it sat on
    /// screen: redraw the position and times everywhere they are shown.</summary>
    public void TimingChanged()
    {
        foreach (var p in new[] { nameof(DurationMs), nameof(DurationText),
            nameof(Duration), nameof(Start), nameof(VideoStart), nameof(VideoEnd), nameof(Locked), nameof(LockGlyph) })
            OnPropertyChanged(p);
    }

    /// <summary>Every slide fades in over the one before it: a slide's own
    /// fade when it has one, else the presentation's.</summary>
    public long FadeInMs => Effective.FadeMs;

    /// <summary>The words of a photo or video on a single line; a message has
    /// no caption.</summary>
    public string? Caption => IsMessage ? null : Model.Text?.ReplaceLineEndings(" ");

    // Bindings refresh on PropertyChanged; the model is plain, so its setters
    // report too - the editor and the stage rectangle both watch these.

    private void Changed(bool timing = false, bool undoable = true,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        OnPropertyChanged(name);
        if (timing)
        {
            OnPropertyChanged(nameof(DurationMs));
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(Duration));
        }
        owner.SlideChanged(timing, undoable);
    }

    /// <summary>Re-draw everything computed from the model (not a plain
    /// model property the UI can watch).</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    public string Duration
    {
        get => DurationText;
        set
        {
            if (value == Duration)
                return;
            if (TimeText.Parse(value) is { } ms)
                owner.SetDuration(this, System.Math.Clamp(ms, 1000, 3_600_000));
            else
                OnPropertyChanged(nameof(Duration));
        }
    }

    public string? Text
    {
        get => Model.Text;
        set
        {
            // Blank or whitespace-only text is stored as null, so ShowText and the lyrics band
            // treat it as no text at all.
            Model.Text = string.IsNullOrWhiteSpace(value) ? null : value;
            Changed(undoable: true);
            OnPropertyChanged(nameof(Caption));
            OnPropertyChanged(nameof(Name));
            RefreshStage();
        }
    }

    /// <summary>The stage boxes this slide may put its own text in, as its
    /// lyrics area allows.</summary>
    public IReadOnlyList<PresentationsViewModel.Choice<TextPlace>> Places =>
        PresentationLayout.Places(Effective.LyricsArea)
            .Select(p => new PresentationsViewModel.Choice<TextPlace>(p, PresentationsViewModel.PlaceName(p))).ToList();

    /// <summary>Where the words of this slide go, among the places its lyrics
    /// area leaves.</summary>
    public TextPlace TextPlace
    {
        get => PresentationLayout.PlaceFor(Effective.LyricsArea, Model.TextPlace);
        set
        {
            Model.TextPlace = value;
            Changed();
            RefreshStage();
        }
    }

    /// <summary>How long the text box stays on screen - m:ss.mmm, empty to
    /// show it for the slide.</summary>
    public string TextDuration
    {
        get => Model.TextMs > 0 ? TimeText.Format(Model.TextMs) : "";
        set
        {
            // Empty or unparseable text stores 0, which the getter shows as empty: the text stays
            // for the whole slide.
            Model.TextMs = TimeText.Parse(value) ?? 0;
            Changed();
        }
    }

    // The video itself, the slide says how much of it is played; the rest of
    // the presentation flows around whatever that turns out to be.

    /// <summary>The file's length, a question mark until it is known.</summary>
    public string VideoLengthText => Model.VideoLengthMs > 0 ? TimeText.Format(Model.VideoLengthMs) : "?";

    /// <summary>Where the played part starts - m:ss.mmm.</summary>
    public string VideoStart
    {
        get => TimeText.Format(Model.VideoStartMs);
        set
        {
            if (TimeText.Parse(value) is not { } ms)
            {
                OnPropertyChanged(nameof(VideoStart));
                return;
            }
            // Moving the start keeps the current end when one is set; a zero or negative end is
            // passed as null, meaning play to the end of the file.
            owner.TrimVideo(this, ms, PresentationTiming.VideoEnd(Model) is > 0 and var end ? end : null);
        }
    }

    /// <summary>Where the played part stops - m:ss.mmm, empty to play it to the
    /// end of the file.</summary>
    public string VideoEnd
    {
        // An end at or past the known file length shows as empty, the same as playing to the end,
        // so a trim that reaches the end reads the same as none.
        get => Model.VideoEndMs > 0 && !(Model.VideoLengthMs > 0 && Model.VideoEndMs >= Model.VideoLengthMs)
            ? TimeText.Format(Model.VideoEndMs) : "";
        // An empty, unparseable or zero end is passed as null, which clears the end rather than
        // rejecting the text.
        set => owner.TrimVideo(this, Model.VideoStartMs, TimeText.Parse(value) is > 0 and var ms ? ms : null);
    }

    /// <summary>Whether the video's own audio is played at all; turning it on
    /// sets the volume to half, turning it off to nothing.</summary>
    public bool VideoAudio
    {
        get => Model.VideoAudio;
        set
        {
            if (value == Model.VideoAudio)
                return;
            Model.VideoAudio = value;
            // Turning the audio on always starts at half volume, whatever the volume was before it
            // was turned off.
            Model.VideoVolume = value ? 50 : 0;
            OnPropertyChanged(nameof(VideoVolume));
            Changed();
        }
    }

    /// <summary>How loud, 0 to 100 - nothing while the video's audio is off.</summary>
    public int VideoVolume
    {
        get => Model.VideoAudio ? Model.VideoVolume : 0;
        set
        {
            Model.VideoVolume = System.Math.Clamp(value, 0, 100);
            Changed();
        }
    }

    /// <summary>How long the file turned out to be - and the rest of the
    /// timing with it.</summary>
    public void SetVideoLength(long ms)
    {
        // Zero, negative or unchanged lengths are ignored, so a failed probe leaves the known
        // length and the timing as they were.
        if (ms <= 0 || ms == Model.VideoLengthMs)
            return;
        Model.VideoLengthMs = ms;
        // The name passed here is the property raised first; the length comes from the file, not
        // from the user, so it is kept out of undo.
        Changed(timing: true, undoable: false, name: nameof(VideoLengthText));
    }

    public string MessageColor
    {
        get => Model.MessageColor;
        set
        {
            Model.MessageColor = value;
            OnPropertyChanged(nameof(MessageForeground));
            Changed();
        }
    }

    public string MessageBackground
    {
        get => Model.MessageBackground;
        set
        {
            Model.MessageBackground = value;
            OnPropertyChanged(nameof(MessageFill));
            Changed();
        }
    }

    public int MessageSize
    {
        get => Model.MessageSize;
        set
        {
            Model.MessageSize = System.Math.Clamp(value, 1, 20);
            OnPropertyChanged(nameof(MessageFontSize));
            Changed();
        }
    }

    public Brush MessageForeground => Brush(Model.MessageColor, Colors.White);
    public Brush MessageFill => Brush(Model.MessageBackground, Colors.Black);

    internal static Brush Brush(string? hex, Color fallback)
    {
        Color color;
        // Any colour string the converter rejects, null included, falls back to the given colour
        // instead of throwing.
        try { color = (Color)ColorConverter.ConvertFromString(hex!); }
        catch { color = fallback; }
        var b = new SolidColorBrush(color);
        // Frozen, the brush can be shared and read from any thread and does not track changes.
        b.Freeze();
        return b;
    }

    // ---- Per-slide overrides: the presentation's own settings stand unless
    // this slide turns one on for itself.

    public bool Customized => Model.IsCustomized;

    /// <summary>Turning an override off goes back to the presentation's.</summary>
    private void Custom<T>(bool on, T? current, Action<T?> set, T global) where T : struct
    {
        // Nothing happens when the override is already in the asked state, so switching it on
        // again keeps its own value.
        if (on == current.HasValue)
            return;
        set(on ? global : null);
        CustomChanged();
    }

    private void CustomChanged()
    {
        // An empty name tells bindings every property changed, since an override can move the
        // lyrics, the text band and the samples at once.
        OnPropertyChanged(string.Empty);
        owner.SlideChanged(timing: false, undoable: true);
    }

    public bool CustomArea
    {
        get => Model.LyricsArea.HasValue;
        set => Custom(value, Model.LyricsArea, v => Model.LyricsArea = v, Settings.LyricsArea);
    }
    public LyricsArea Area
    {
        get => Effective.LyricsArea;
        set { Model.LyricsArea = value; CustomChanged(); }
    }

    public bool CustomLines
    {
        get => Model.LyricsLines.HasValue;
        set => Custom(value, Model.LyricsLines, v => Model.LyricsLines = v, Settings.LyricsLines);
    }
    public int Lines
    {
        get => Effective.LyricsLines;
        set { Model.LyricsLines = value; CustomChanged(); }
    }

    public bool CustomScrolling
    {
        get => Model.Scrolling.HasValue;
        set => Custom(value, Model.Scrolling, v => Model.Scrolling = v, Settings.Scrolling);
    }
    public bool Scrolling
    {
        get => Effective.Scrolling;
        set { Model.Scrolling = value; CustomChanged(); }
    }

    public bool CustomOpacity
    {
        get => Model.BoxOpacity.HasValue;
        set => Custom(value, Model.BoxOpacity, v => Model.BoxOpacity = v, Settings.BoxOpacity);
    }
    public int Opacity
    {
        get => Effective.BoxOpacity;
        set { Model.BoxOpacity = value; CustomChanged(); }
    }

    public bool CustomFade
    {
        get => Model.FadeMs.HasValue;
        set => Custom(value, Model.FadeMs, v => Model.FadeMs = v, Settings.FadeMs);
    }
    public string Fade
    {
        get => TimeText.Format(Effective.FadeMs);
        set
        {
            if (TimeText.Parse(value) is not { } ms)
            {
                OnPropertyChanged(nameof(Fade));
                return;
            }
            Model.FadeMs = (int)System.Math.Clamp(ms, 0, 5000);
            CustomChanged();
        }
    }

    public bool CustomDuck
    {
        get => Model.DuckPercent.HasValue;
        set => Custom(value, Model.DuckPercent, v => Model.DuckPercent = v, Settings.DuckPercent);
    }
    public int Duck
    {
        get => Effective.DuckPercent;
        set { Model.DuckPercent = value; CustomChanged(); }
    }

    [RelayCommand]
    private void ResetCustom()
    {
        // Back to the presentation's own settings, every one of them at once.
        Model.LyricsArea = null;
        Model.LyricsLines = null;
        Model.Scrolling = null;
        Model.BoxOpacity = null;
        Model.FadeMs = null;
        Model.DuckPercent = null;
        CustomChanged();
    }

    public double ScreenWidth => Settings.ScreenWidth;
    public double ScreenHeight => Settings.ScreenHeight;

    /// <summary>The picture's on-stage rectangle; a photo's follows the zoom
    /// and pan given to the slide.</summary>
    private (double X, double Y, double Width, double Height) PhotoRect
    {
        get
        {
            (double width, double height) = Preview is BitmapSource picture
                ? (picture.PixelWidth, picture.PixelHeight)
                : (Preview?.Width ?? 0, Preview?.Height ?? 0);
            return IsPhoto
                ? PresentationLayout.PhotoRect(width, height, ScreenWidth, ScreenHeight, Model.Zoom, Model.PanX, Model.PanY)
                : PresentationLayout.PhotoRect(width, height, ScreenWidth, ScreenHeight, 1, 0, 0);
        }
    }

    public double PhotoX => PhotoRect.X;
    public double PhotoY => PhotoRect.Y;
    public double PhotoWidth => PhotoRect.Width;
    public double PhotoHeight => PhotoRect.Height;

    /// <summary>The band where the lyrics sit on the stage.</summary>
    private Band LyricsBand => PresentationLayout.LyricsBox(
        Effective.LyricsArea, Effective.LyricsLines, Effective.Scrolling,
        !IsMessage && Model.Text != null, Model.TextPlace);
    /// <summary>
    /// The bands are fractions of the screen height: a band at 0.75 on a 1080-high stage is drawn
    /// from 810.
    /// </summary>
    public double LyricsTop => LyricsBand.Top * ScreenHeight;
    public double LyricsHeight => LyricsBand.Height * ScreenHeight;
    public double LyricsOpacity => Effective.BoxOpacity / 100.0;

    /// <summary>A set of sample lyric lines, so the box's size follows the
    /// choices; scrolling shows four.</summary>
    public string LyricsSample => string.Join("\n",
        Enumerable.Repeat(L.T("Testo del karaoke"), Effective.Scrolling ? 4 : Effective.LyricsLines));

    /// <summary>The band where this slide's own text goes.</summary>
    private Band TextBand => PresentationLayout.TextBox(
        Effective.LyricsArea, Effective.LyricsLines, Effective.Scrolling, Model.TextPlace);
    public double TextTop => TextBand.Top * ScreenHeight;
    public double TextHeight => TextBand.Height * ScreenHeight;

    /// <summary>A video's or photo's own words, played in their box; the
    /// message fills the screen itself instead.</summary>
    public bool ShowText => !IsMessage && Model.Text != null;

    public double MessageFontSize => PresentationLayout.MessageFontSize(Model.MessageSize, ScreenHeight);

    private void RefreshStage()
    {
        foreach (var p in new[] { nameof(PhotoX), nameof(PhotoY), nameof(PhotoWidth), nameof(PhotoHeight),
            nameof(LyricsTop), nameof(LyricsHeight), nameof(TextTop), nameof(TextHeight), nameof(ShowText), nameof(ZoomPercent), nameof(Zoom) })
            OnPropertyChanged(p);
    }

    public double Zoom
    {
        get => Model.Zoom;
        set
        {
            // Zoom stays between 0.2 and 6; RefreshStage also raises ZoomPercent, so the label
            // keeps up.
            Model.Zoom = System.Math.Clamp(value, PresentationLayout.MinZoom, PresentationLayout.MaxZoom);
            RefreshStage();
            owner.SlideChanged(false, true);
        }
    }
    public string ZoomPercent => $"{Model.Zoom * 100:0}%";

    /// <summary>Drags the picture by a stage-pixel delta, the pan kept
    /// within -1 and 1 each way.</summary>
    public void PanBy(double dx, double dy)
    {
        // The pan is a fraction of the screen size: dragging 192 pixels on a 1920-wide stage moves
        // PanX by 0.1, and it never passes 1 or -1.
        Model.PanX = System.Math.Clamp(Model.PanX + dx / ScreenWidth, -1, 1);
        Model.PanY = System.Math.Clamp(Model.PanY + dy / ScreenHeight, -1, 1);
        RefreshStage();
        owner.SlideChanged(false, true);
    }

    [RelayCommand]
    private void Fit() => Frame(1);
    [RelayCommand]
    private void Fill()
    {
        // Without a decoded bitmap the fill zoom cannot be worked out, and the command does
        // nothing.
        if (Preview is BitmapSource picture)
            Frame(PresentationLayout.FillZoom(picture.PixelWidth, picture.PixelHeight, ScreenWidth, ScreenHeight));
    }
    private void Frame(double zoom)
    {
        // The pan is reset before the zoom is set, because the Zoom setter refreshes the stage and
        // reports the change.
        Model.PanX = Model.PanY = 0;
        Zoom = zoom;
    }

    // ---- A moving picture: a scale and an offset that change over the
    // slide's time.

    /// <summary>A video's picture plays already; photos and messages may be
    /// given a motion.</summary>
    public bool CanMove => !IsVideo;
    public bool HasMotion => CanMove && Model.Motion != SlideMotion.None;
    public SlideMotion Motion
    {
        get => Model.Motion;
        set
        {
            // A video keeps no motion, and picking the motion it already has does not restart it.
            if (!CanMove || value == Model.Motion)
                return;
            Model.Motion = value;
            OnPropertyChanged(nameof(HasMotion));
            // The new motion is shown from its first moment before the owner restarts the running
            // motion.
            ShowMotion(0);
            owner.RestartMotion();
            Changed(false, true);
        }
    }

    /// <summary>Where the picture is after ms of the slide, wrapping round
    /// the slide's duration.</summary>
    public void ShowMotion(long ms)
    {
        // Guards the modulo below: a zero or negative duration would divide by zero, so the span
        // is at least one millisecond. With a 5000 ms slide, ms = 12000 gives 2000 / 5000 = 0.4 of
        // the way through the motion.
        long span = System.Math.Max(1, DurationMs);
        (double scale, double x, double y) = PresentationLayout.Motion(
            HasMotion ? Model.Motion : SlideMotion.None, (double)(ms % span) / span);
        MotionScale = scale;
        // The motion's offsets are fractions; a message moves across the whole screen, a photo or
        // video across its own on-stage rectangle.
        MotionX = x * (IsMessage ? ScreenWidth : PhotoWidth);
        MotionY = y * (IsMessage ? ScreenHeight : PhotoHeight);
    }

    /// <summary>Fills Thumb and, for a video, its length - the gate lets only
    /// one video be probed at a time; a photo is read by the worker.</summary>
    public async Task LoadThumbAsync(SemaphoreSlim videoGate)
    {
        // Missing is worked out on every load, so a file that comes back or goes away is seen the
        // next time.
        Missing = IsFile && !File.Exists(Model.Path);
        if (!IsFile || Missing)
            return;
        if (IsPhoto)
        {
            string path = Model.Path;                 // read on the UI thread
            Thumb = await Task.Run(() => SlideMedia.LoadPhoto(path, width: 96));
            return;
        }
        // The gate is taken before the probe and always given back in finally, even when the probe
        // throws.
        await videoGate.WaitAsync();
        try
        {
            var (length, thumb) = await SlideMedia.ProbeVideoAsync(Model.Path, width: 96);
            Thumb = thumb;
            SetVideoLength(length);
        }
        finally { videoGate.Release(); }
    }

    /// <summary>The slide as the stage shows it - a photo decoded 960 pixels
    /// across, a video's first frame.</summary>
    public async Task LoadPreviewAsync()
    {
        // A preview is loaded once; a missing file or a slide with no file never gets one.
        if (!IsFile || Missing || Preview != null)
            return;
        string path = Model.Path;
        // Setting Preview also raises the photo rectangle properties, so the stage picture moves
        // to the new size.
        Preview = IsPhoto
            ? await Task.Run(() => SlideMedia.LoadPhoto(path, width: 960))
            : (await SlideMedia.ProbeVideoAsync(path, width: 960)).Thumb;
    }

}
