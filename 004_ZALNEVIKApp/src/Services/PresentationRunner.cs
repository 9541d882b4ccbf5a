using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Presentations;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The slideshow, laid on top of the normal playback. Each slide has its own duration, by
/// default the running time of the files played since the previous slide. The engine, the
/// files and the pause are shared with the player.
/// </summary>
public sealed partial class PresentationRunner : ObservableObject
{
    private readonly PlayerService _player;
    private readonly SlideClock _clock;

    // Drift above which the music's own position wins.
    private const long DriftMs = 50;

    // Elapsed time as of the last (re)start of the clock.
    private long _elapsedBase;

    // Music follow-up is suspended until this point: just after a seek or a song change
    // the player's position is briefly inconsistent.
    private long _noSyncBefore;
    // The next fade is skipped: the running one already covers the route.
    private bool _instant;

    private Task<ImageSource>? _preload;
    private Slide? _preloadSlide;

    // Source changes on every stop and every newly shown show: a picture or clip that
    // finishes loading after that belongs to a past run and must not paint on top of it.
    private int _run;

    // A video slide's clip, opened ahead of when it appears: opening needs a moment the show
    // must not wait on.
    private VideoClip? _nextClip;
    private Slide? _nextClipSlide;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowStage))]
    private bool _isRunning;

    // Running out of slides and the music still going: the last picture and nothing else
    // until it ends. Not IsRunning: the button still means "stop".
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowStage))]
    private bool _isFinished;

    // The stage window is up, whether or not anything runs on it.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowStage))]
    private bool _isActive;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowStage), nameof(IsCounting))]
    private int _countdown;

    [ObservableProperty]
    private string? _name;
    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _inProgress;

    /// <summary>The music is over but the slides are not: the clock runs on its own.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsPlaying))]
    private bool _silent;
    // True while waiting for the music's own start: the slides run in silence until then.
    private bool _waitMusic;
    /// <summary>The button's state while silent, where the output can no longer answer.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsPlaying))]
    private bool _silentPaused;

    /// <summary>True while the music itself is running — or, silent, while the clock is.</summary>
    public bool IsPlaying => Silent ? !SilentPaused : _player.IsPlaying;

    [ObservableProperty]
    private SlideFrame? _front;
    [ObservableProperty]
    private SlideFrame? _back;

    [ObservableProperty]
    private double _frontOpacity = 1;

    // Index standing for the black screen after the last slide.
    private const int BlackIndex = -2;

    private static readonly Slide BlackSlide = new() { Kind = SlideKind.Message };

    private PresentationData _data = new();
    private MusicMap _music = MusicMap.Empty;
    private IReadOnlyList<SongListItem> _songs = [];
    private IReadOnlyList<PitchRow> _rows = [];
    private List<long> _durations = [];

    private int _index = -1;
    private int _statusKey = -1;

    // Second a clip was last placed at — -1 when none has been since the clip started, so a
    // paused video re-lands on its frame when the slide switches back on.
    private int _syncSecond = -1;

    // Slides still being loaded.
    private int _loading;

    public PresentationRunner(PlayerService player, Func<long>? nowMs = null)
    {
        _player = player;
        // Ticks to milliseconds: Stopwatch.GetTimestamp counts at Stopwatch.Frequency per second,
        // so multiplying by 1000 before dividing keeps sub-second precision. An injected source
        // replaces it so the clock can be driven by hand.
        _clock = new SlideClock(nowMs ?? (() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency));

        player.Clock.Tick += _ => OnTick();
        // The stage belongs to one music: play one somewhere else and nothing remains.
        player.PropertyChanged += (_, e) =>
        {
            // Only a running show with music under it is torn down here; a silent one has no music
            // of its own to lose.
            if (e.PropertyName == nameof(PlayerService.IsPresentation) && !player.IsPresentation && IsRunning && !Silent)
                End();
        };
        player.PresentationEnded += OnMusicEnded;
        // Show over, or running on in silence, and a song started over it: it ends by itself.
        player.SongStarted += (_, _) =>
        {
            // A finished or silent show ends without stopping the player, since the new song is
            // the one now playing.
            if (IsFinished || Silent)
                End(stopMusic: false);
        };
        L.Changed += UpdateStatus;
    }

    /// <summary>Mid countdown: Stop still applies, and the run/end notes must not apply.</summary>
    public bool IsCounting => Countdown > 0;

    /// <summary>Something is on the stage: the window, a countdown, a run or its end.</summary>
    public bool ShowStage => IsActive || IsRunning || IsFinished || IsCounting;

    public double ScreenWidth => _data.Settings.ScreenWidth;
    public double ScreenHeight => _data.Settings.ScreenHeight;

    /// <summary>
    /// Runs the prebuilt run: the music plays its own way and the slides follow it. <paramref name="countdown"/>
    /// false is for a run that has another countdown outside it, one running straight
    /// after the window opens — the two would otherwise play back to back.
    /// </summary>
    public async Task StartAsync(PresentationRun run, bool countdown = true, long fromMs = 0)
    {
        if (IsCounting)
            return;
        // Clears any previous run first; it also bumps _run, so "counting" below is the run number
        // this start owns.
        End(stopMusic: false);

        var counting = _run;
        _data = run.Data;
        _music = run.Music;
        _songs = run.Songs;
        _rows = run.Rows;
        _durations = SlideTimeline.Settle(_data, _music).Durations.ToList();
        Name = run.Name;
        OnPropertyChanged(nameof(ScreenWidth));
        OnPropertyChanged(nameof(ScreenHeight));

        // Inside range it starts there; otherwise from the top.
        var total = _durations.Sum();
        // A start point past both the slides and the music, or zero and below, falls back to the
        // top. For example with 60000 ms of slides and music ending at 90000, 75000 is kept and
        // 95000 becomes 0.
        var start = fromMs > 0 && fromMs < Math.Max(total, _music.EndMs) ? fromMs : 0;

        InProgress = true;
        // The five-second countdown only runs from the top and only when asked; a mid-show start
        // goes straight in.
        for (int n = countdown && start == 0 ? 5 : 0; n > 0; n--)
        {
            Countdown = n;
            await Task.Delay(1000);
            // A Stop in the middle of the five, or another start after it: this countdown
            // must not bring a run up behind the other one.
            if (_run != counting)
                return;
        }
        Countdown = 0;

        // A new run number: loads still pending from before the countdown are seen as stale by
        // ShowCore.
        counting = ++_run;
        _index = -1;
        // Before the music's own start the slides run alone, and StartMusic brings it in when the
        // clock reaches it.
        _waitMusic = start < _music.StartMs;
        var from = start <= 0 || _waitMusic ? null : _music.SongAt(start);
        _elapsedBase = start;
        // One second of grace after a mid-show start before FollowMusic may pull the clock onto
        // the player's position.
        _noSyncBefore = start > 0 ? start + 1000 : 0;
        _stopping = false;
        _clock.Reset();
        Front = Back = null;

        // No music at the starting point: not yet there, or already over.
        Silent = _waitMusic || start > 0 && from is null;
        SilentPaused = false;
        // Silent from the outset: whatever the player holds is stopped.
        if (Silent && (_player.Current is not null || !_player.IsIdle))
            _player.Stop();

        // Starting at or beyond the summed slide durations: no slide index applies, so the black
        // screen stands in at once.
        if (start >= total)
            // Already past the slides: end on black and leave the music to run on its own.
            ShowBlack(instant: true);
        else
        {
            // At can return a negative index; it is clamped so the first slide shows.
            var slide = Math.Max(0, PresentationTiming.At(_durations, start).Index);
            Preload(slide);
            await Show(slide);
            // A Stop or another start during the first load: this run must not come up.
            if (_run != counting)
                return;
        }

        // IsRunning is set only after the first slide is shown, so OnTick does nothing during the
        // load.
        IsRunning = true;
        if (!Silent)
            // From the song the music map puts at "start".
            await _player.PlayAsync(_songs, from?.Index ?? 0, _rows, autoAdvance: true, presentation: true, startMs: from is { } f ? (long)f.SongMs : null, cue: false);
    }

    /// <summary>The track running under these slides is still the edited one.</summary>
    public bool Follows(PresentationData data) => IsRunning && ReferenceEquals(data, _data);

    /// <summary>The track underneath changed while running; says nothing about the show.</summary>
    public void Follow(PresentationData data, TimelineLayout layout, MusicMap music)
    {
        if (!ReferenceEquals(data, _data))
            return;
        _durations = layout.Durations.ToList();
        _music = music;
        // The slide on screen keeps its frame when only its timing changed; otherwise it is
        // rebuilt on the next tick.
        if (IsRunning && _durations.Count == _data.Slides.Count && Front is { } shown)
        {
            var index = PresentationTiming.At(_durations, Elapsed).Index;
            if (index < 0 || index != _index)
                return;
            var slide = _data.Slides[index];
            if (ReferenceEquals(shown.Slide, slide) && shown.Look == slide.LookKey(_data.Settings))
                Retime(shown, index);
            else
            {
                // Rebuilt without a fade, and without the picture loaded for the old one.
                _instant = true;
                // _index -1 forces OnTick to rebuild the slide on its next pass.
                _index = -1;
                _preload = null;
            }
        }
    }

    /// <summary>The 0-based slide actually showing — even once past the last one (black).</summary>
    public int ShownIndex => _index == BlackIndex ? _durations.Count - 1 : _index;

    /// <summary>Stops and hides the stage; the music is left alone.</summary>
    public void Stop() => End(stopMusic: false);

    // stopMusic false only when we are the ones stopping: through the player, its own
    // PropertyChanged would call this again.
    private void End(bool stopMusic = true)
    {
        // Halt first, so the clock, preloads and video audio are cleared before the stage is
        // emptied.
        Halt();
        IsFinished = false;
        InProgress = false;
        Countdown = 0;
        // Any countdown or ShowCore still awaiting sees its run number outdated and drops out.
        _run++;
        Front?.Clip?.Close();
        Back?.Clip?.Close();
        Front = Back = null;
        if (stopMusic && _player.IsPresentation)
            _player.Stop();
    }

    /// <summary>End on the last slide, music free-running: row off, lines off until Stop.</summary>
    private void Finish()
    {
        if (!IsRunning)
            return;
        // Land on black first unless it already stands there: a run that ends right on the dot
        // never ticks past the end.
        if (_index != BlackIndex)
            ShowBlack(instant: true);
        Halt();
        IsFinished = true;
        InProgress = false;
    }

    // How much of the end the slides must outlast for the music to count as having ended.
    private const long EndSlackMs = 250;

    private void OnMusicEnded()
    {
        if (!IsRunning)
            return;
        // Slides left to run: they go on to the end in silence.
        if (_durations.Sum() - Elapsed > EndSlackMs)
        {
            Silent = true;
            return;
        }
        Finish();
    }

    /// <summary>The space button's pause: the music's own, or the clock's when there is no music.</summary>
    public void TogglePlayPause()
    {
        if (Silent)
        {
            // While silent the player cannot answer a pause, so the button toggles the show's own
            // clock state.
            SilentPaused = !SilentPaused;
            // Reads the clock now, not a second later.
            OnTick();
        }
        else
            _player.TogglePlayPause();
    }

    public void Dispose()
    {
        L.Changed -= UpdateStatus;
        End(stopMusic: false);
    }

    // Nothing is running any more: no fade, no video audio and no frame loaded for a run
    // that is no more.
    private void Halt()
    {
        IsRunning = false;
        Silent = SilentPaused = false;
        _clock.Reset();
        _preload = null;
        _nextClip?.Close();
        _nextClip = null;
        _nextClipSlide = null;
        StopVideoAudio(0);
        StatusText = "";
    }

    /// <summary>Jump to an elapsed time; applied to the music when it is there.</summary>
    public void Seek(long ms)
    {
        if (!IsRunning || _durations.Count == 0)
            return;
        // Never past where both the slides and the music stop.
        ms = Math.Clamp(ms, 0, Math.Max(_durations.Sum(), _music.EndMs));
        _waitMusic = ms < _music.StartMs;
        _elapsedBase = ms;
        // A paused clock stays reset so OnTick's pause handling keeps working; a running one
        // restarts from the new base.
        if (_clock.IsRunning)
            _clock.Restart();
        else
            _clock.Reset();
        _noSyncBefore = ms + 1000;
        // -1 for both forces the slide and the status line to be rebuilt on the next tick.
        _index = -1;
        _statusKey = -1;

        // Where the mapping says music plays, the player follows; where none does, the
        // slides run on in silence.
        if (_music.SongAt(ms) is var (file, offset))
        {
            // Already on the song and playing (and neither mixing nor looping): a seek
            // keeps the track running instead of restarting the song.
            if (!Silent && file == _player.ContextIndex && !_player.IsMixing && !_player.Looped)
                _player.Seek((long)offset);
            else
            {
                Silent = SilentPaused = false;
                // The song is restarted through PlayAsync, seeking into it; the returned task is
                // not awaited.
                _player.PlayAsync(_songs, file, _rows, autoAdvance: true, presentation: true, startMs: (long)offset, cue: false);
            }
        }
        else if (!Silent)
        {
            // Keeps the pause state the player had, so seeking into a silent stretch does not
            // start the clock running.
            SilentPaused = !_player.IsPlaying;
            Silent = true;
            _player.Stop();
        }

        OnTick();
    }

    // Puts the clock back on the music's own position when the two drift apart. Not while
    // silent, just after a seek or a song change, or on a looped song.
    private void FollowMusic()
    {
        if (Silent || Elapsed < _noSyncBefore || _player.Looped)
            return;
        // Null when the player's song and position do not map to a point of this show; then the
        // clock is left alone.
        if (_music.FromPlayer(_player.ContextIndex, _player.Current?.ContentKey, _player.AudibleMs) is { } elapsed
            && Math.Abs(elapsed - Elapsed) > DriftMs)
        {
            _elapsedBase = elapsed;
            _clock.Restart();
        }
    }

    /// <summary>The show's running time.</summary>
    public long Elapsed => _elapsedBase + _clock.ElapsedMilliseconds;

    /// <summary>Raised on every clock tick, for the cursor and the motion preview.</summary>
    public event EventHandler? ElapsedChanged;

    private bool _stopping;

    // The running time after which the output fades out; 0 when none is set.
    private long StopAtMs => _data.Settings.StopAfterMs > 0
        ? _durations.Sum() + _data.Settings.StopAfterMs
        : 0;

    private async void OnTick()
    {
        ElapsedChanged?.Invoke(this, EventArgs.Empty);
        if (!IsRunning)
            return;
        // While the player is loading the clock holds, so the slides do not run ahead of music
        // that has not begun.
        var running = Silent ? !SilentPaused : _player.IsPlaying && !_player.IsLoading;
        // The clock runs only while the music (or, silent, the show) does.
        if (running && !_clock.IsRunning)
            _clock.Start();
        else if (!running && _clock.IsRunning)
        {
            // The elapsed time so far moves into the base before the clock stops, so a pause loses
            // nothing.
            _elapsedBase += _clock.ElapsedMilliseconds;
            _clock.Reset();
        }
        // The slides started ahead of the music: it comes in once its time is reached.
        if (running && _waitMusic && Elapsed >= _music.StartMs)
            StartMusic();
        if (running)
            FollowMusic();

        // Durations and slides out of step after an edit: no slide is looked up until they agree
        // again.
        if (_durations.Count != _data.Slides.Count)
            return;

        var total = _durations.Sum();

        // Music's gone and the slides too: the run is over.
        if (Silent && !_waitMusic && Elapsed >= total)
        {
            Finish();
            return;
        }

        // Configured running time passed: fade the output out once, from here on.
        if (running && !Silent && !_stopping && StopAtMs > 0 && Elapsed >= StopAtMs)
        {
            // Set once so FadeOut is asked for only once per run; StartAsync clears it.
            _stopping = true;
            _player.FadeOut();
        }

        long offset;
        int index;
        if (Elapsed < total)
        {
            (index, offset) = PresentationTiming.At(_durations, Elapsed);
        }
        else
        {
            // Past the last slide the offset counts from the slide end and drives the black
            // frame's fade.
            offset = Elapsed - total;
            index = BlackIndex;
        }

        if (index != _index)
        {
            if (index == BlackIndex)
                ShowBlack();
            else
                await Show(index);
        }

        // The outgoing slide animates too while the incoming one fades in over it.
        Back?.Animate(Elapsed);

        if (Front is { } front)
        {
            front.Animate(Elapsed);
            // The incoming frame fades in over its first FadeMs. For example with FadeMs 1000 at
            // offset 250 the opacity is 0.25.
            FrontOpacity = front.FadeMs <= 0 ? 1 : Math.Clamp((double)offset / front.FadeMs, 0, 1);
            // Through SetBack rather than clearing it directly: it closes the old clip.
            if (FrontOpacity >= 1 && Back is not null)
                SetBack(null);

            // A video's text shows only for the slide's text time, when it has one.
            if (front.IsVideo && front.Text is not null)
                front.ShowText = front.Slide.TextMs <= 0 || offset < front.Slide.TextMs;

            if (front.Clip is { } clip)
                DriveVideo(front, clip, running && offset < front.PieceMs, offset);
        }

        UpdateStatus();
    }

    // The music's time has come: it starts where the map puts it.
    private void StartMusic()
    {
        _waitMusic = false;
        if (_music.SongAt(Elapsed) is not (var file, var offset))
            return;
        Silent = SilentPaused = false;
        // The player's position is unsettled right after a song start, so drift correction waits a
        // second.
        _noSyncBefore = Elapsed + 1000;
        _player.PlayAsync(_songs, file, _rows, autoAdvance: true, presentation: true, startMs: (long)offset, cue: false);
    }

    // Plays or pauses the clip (and its audio) with the show, and keeps it on the clock.
    private void DriveVideo(SlideFrame frame, VideoClip clip, bool run, long offset)
    {
        var deck = _player.Engine.VideoDeck;
        var withAudio = frame.Slide.VideoAudio && deck.IsLoaded;
        if (run != clip.Playing)
        {
            clip.Playing = run;
            if (run)
            {
                clip.Player?.Play();
                if (withAudio)
                    deck.Play();
            }
            else
            {
                clip.Player?.Pause();
                if (withAudio)
                    deck.Pause();
                // The clip's piece is over: its audio fades out.
                if (offset >= frame.PieceMs)
                    StopVideoAudio(300);
            }
        }

        if (clip.Decoded is { } decoded)
        {
            // A decoded clip is placed on each tick from the frame's own video time, with no
            // once-a-second limit.
            decoded.Show(frame.VideoMs);
            return;
        }

        // A media player is put back on the clock at most once a second.
        var second = (int)(offset / 1000);
        if (!run || second == _syncSecond)
            return;
        _syncSecond = second;
        double at = frame.Slide.VideoStartMs + offset;
        // Only a drift of more than 300 ms moves the player, since every jump makes it stutter.
        if (clip.Player is { } player && Math.Abs(player.Position.TotalMilliseconds - at) > 300)
            player.Position = TimeSpan.FromMilliseconds(at);
    }

    /// <summary>Fades the video's own audio out over <paramref name="ms"/>.</summary>
    public void FadeOut(int ms)
    {
        var deck = _player.Engine.VideoDeck;
        if (deck.IsPlaying)
            deck.FadeTo(0f, ms, true, false);
    }

    // Ends the video's audio, faded or at once, and lifts the ducking off the music.
    private void StopVideoAudio(int fadeMs)
    {
        var deck = _player.Engine.VideoDeck;
        if (deck.IsPlaying)
        {
            if (fadeMs > 0)
                deck.FadeTo(0f, fadeMs, true, false);
            else
                deck.Pause();
        }
        Duck(1f);
    }

    private void Duck(float level)
    {
        foreach (var deck in _player.Engine.Decks)
            deck.Duck = level;
    }

    // The one place Back changes: the clip of a frame that leaves the stage is closed.
    private void SetBack(SlideFrame? frame)
    {
        var old = Back;
        // The clip is kept while the same frame is still in use as Back or as Front.
        if (old is not null && !ReferenceEquals(old, frame) && !ReferenceEquals(old, Front))
            old.Clip?.Close();
        Back = frame;
    }

    /// <summary>A slide is still being loaded.</summary>
    public bool IsLoading => _loading > 0;

    private async Task Show(int index)
    {
        if (index < 0 || index >= _data.Slides.Count)
            return;
        _loading++;
        try
        {
            await ShowCore(index);
        }
        finally
        {
            _loading--;
        }
    }

    private async Task ShowCore(int index)
    {
        _index = index;
        var run = _run;
        var instant = _instant;
        _instant = false;
        var slide = _data.Slides[index];
        ImageSource? image = null;
        VideoClip? clip = null;
        var withAudio = false;
        var set = _data.Settings.For(slide);

        // A stop, another slide or an edit came in during the wait: this one no longer shows.
        bool Stale()
        {
            // True when a stop or another slide came in; a slide replaced by an edit also clears
            // _index so the next tick rebuilds.
            if (_index != index || _run != run)
                return true;
            if (index < _data.Slides.Count && ReferenceEquals(_data.Slides[index], slide))
                return false;
            _index = -1;
            return true;
        }

        if (slide.Kind == SlideKind.Photo)
        {
            // The preloaded picture is reused only when it was loaded for this very slide object.
            image = await (ReferenceEquals(_preloadSlide, slide) && _preload is not null ? _preload : LoadAsync(slide));
            if (Stale())
                return;
        }
        else if (slide.Kind == SlideKind.Video)
        {
            clip = ReferenceEquals(_nextClipSlide, slide) && _nextClip is not null ? _nextClip : new VideoClip(slide.Path);
            if (ReferenceEquals(clip, _nextClip))
            {
                _nextClip = null;
                _nextClipSlide = null;
            }
            // A clip that does not open within five seconds shows as a plain slide.
            var opened = await Task.WhenAny(clip.Opened, Task.Delay(5000)) == clip.Opened && clip.Opened.Result;
            var stale = Stale();
            if (stale || !opened)
            {
                clip.Close();
                clip = null;
                if (stale)
                    return;
            }
        }

        // The previous slide's video audio fades out with this slide's fade before any new audio
        // starts.
        StopVideoAudio(set.FadeMs);
        if (clip is not null)
        {
            var length = PresentationTiming.SlideMs(slide, _data.Settings);
            var offset = index < _durations.Count
                ? Math.Clamp(Elapsed - PresentationTiming.StartOf(_durations, index), 0, length)
                : 0;
            // Audio loads from the same point the picture is placed at, so both start in step;
            // none once the clip's length has passed.
            withAudio = slide.VideoAudio && offset < length && await LoadVideoAudioAsync(slide, slide.VideoStartMs + offset);
            if (Stale())
            {
                clip.Close();
                return;
            }
            if (clip.Player is { } player)
                player.Position = TimeSpan.FromMilliseconds(slide.VideoStartMs + offset);
            if (withAudio)
                Duck(set.DuckPercent / 100f);
        }

        SetBack(Front);
        Front = Frame(slide, index, image, clip, instant);
        Front.Animate(Elapsed);
        // With a fade and something to fade from, the new frame starts transparent and OnTick
        // raises it.
        FrontOpacity = Front.FadeMs > 0 && Back is not null ? 0 : 1;
        if (FrontOpacity >= 1)
            SetBack(null);
        // Lets DriveVideo place the new clip on the first tick.
        _syncSecond = -1;
        Preload(index + 1);
    }

    /// <summary>The screen behind every show: nothing of the last one is left on it.</summary>
    private void ShowBlack(bool instant = false)
    {
        _index = BlackIndex;
        _instant = false;
        _preload = null;
        _nextClip?.Close();
        _nextClip = null;
        _nextClipSlide = null;
        var fade = instant ? 0 : _data.Settings.FadeMs;

        StopVideoAudio(fade);
        SetBack(Front);
        Front = new SlideFrame
        {
            Slide = BlackSlide,
            ScreenWidth = ScreenWidth,
            ScreenHeight = ScreenHeight,
            FadeMs = fade,
            StartMs = _durations.Sum()
        };
        // Instant when there is no fade or nothing to fade from.
        FrontOpacity = fade <= 0 || Back is null ? 1 : 0;
        if (FrontOpacity >= 1)
            SetBack(null);
    }

    // Loads the video's own audio on its deck; false when it cannot be played.
    private async Task<bool> LoadVideoAudioAsync(Slide slide, long fromMs)
    {
        var deck = _player.Engine.VideoDeck;
        try
        {
            // Loading runs off the UI thread; any failure reports false and the slide plays mute.
            await Task.Run(() => deck.Load(slide.Path, fromMs, null));
            deck.SetEnvelopeGain(1f);
            deck.Volume = slide.VideoVolume / 100f;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Gets the next slide ready: a photo is decoded, a video clip opened.
    private void Preload(int index)
    {
        if (index >= _data.Slides.Count)
            return;
        var slide = _data.Slides[index];
        if (slide.Kind == SlideKind.Photo)
        {
            _preloadSlide = slide;
            _preload = LoadAsync(slide);
        }
        else if (slide.Kind == SlideKind.Video && !ReferenceEquals(_nextClipSlide, slide))
        {
            _nextClip?.Close();
            _nextClip = new VideoClip(slide.Path);
            _nextClipSlide = slide;
        }
    }

    private Task<ImageSource> LoadAsync(Slide slide)
    {
        // Decode width is the screen width times the zoom, at least 1x and capped at 4096 pixels.
        // For example 1920 with zoom 1.5 gives 2880.
        var width = (int)Math.Min(4096, _data.Settings.ScreenWidth * Math.Max(1, slide.Zoom));
        var path = slide.Path;
        return Task.Run<ImageSource>(() => SlideMedia.LoadPhoto(path, width));
    }

    // Puts a frame on the slide's place in the timeline, fade into the next one included.
    private void Retime(SlideFrame frame, int index)
    {
        if (index >= _durations.Count)
            return;
        long nextFade = index + 1 < _data.Slides.Count ? _data.Settings.For(_data.Slides[index + 1]).FadeMs : 0;
        frame.StartMs = PresentationTiming.StartOf(_durations, index);
        // The span reaches into the next slide's fade, so this frame keeps animating while the
        // next one fades in over it.
        frame.SpanMs = _durations[index] + nextFade;
        // A video's piece is its own length; other slides use the whole span.
        frame.PieceMs = frame.IsVideo ? PresentationTiming.SlideMs(frame.Slide, _data.Settings) : frame.SpanMs;
    }

    private SlideFrame Frame(Slide slide, int index, ImageSource? image, VideoClip? clip, bool instant)
    {
        var set = _data.Settings.For(slide);
        var width = ScreenWidth;
        var height = ScreenHeight;
        var (x, y, w, h) = image is BitmapSource bitmap
            ? PresentationLayout.PhotoRect(bitmap.PixelWidth, bitmap.PixelHeight, width, height, slide.Zoom, slide.PanX, slide.PanY)
            : clip is { Width: > 0 }
                ? PresentationLayout.PhotoRect(clip.Width, clip.Height, width, height, 1, 0, 0)
                : (0d, 0d, width, height);
        var video = clip?.CreateBrush(new Rect(0, 0, w, h), Stretch.Fill);
        var withText = slide.Kind != SlideKind.Message && slide.Text is not null;
        var lyrics = PresentationLayout.LyricsBox(set.LyricsArea, set.LyricsLines, set.Scrolling, withText, slide.TextPlace);
        var text = PresentationLayout.TextBox(set.LyricsArea, set.LyricsLines, set.Scrolling, slide.TextPlace);
        var frame = new SlideFrame
        {
            Slide = slide,
            Look = slide.LookKey(_data.Settings),
            ScreenWidth = width,
            ScreenHeight = height,
            Image = image,
            Video = video,
            Clip = clip,
            PhotoX = x,
            PhotoY = y,
            PhotoWidth = w,
            PhotoHeight = h,
            MessageFontSize = PresentationLayout.MessageFontSize(slide.MessageSize, height),
            TextTop = text.Top * height,
            TextHeight = text.Height * height,
            ShowText = withText,
            LyricsTop = lyrics.Top * height,
            LyricsHeight = lyrics.Height * height,
            BoxOpacity = set.BoxOpacity / 100d,
            LyricsLines = set.LyricsLines,
            Scrolling = set.Scrolling,
            FadeMs = instant ? 0 : set.FadeMs
        };
        Retime(frame, index);
        return frame;
    }

    private void UpdateStatus()
    {
        if (!IsRunning || _durations.Count == 0)
        {
            StatusText = "";
            return;
        }

        var total = _durations.Sum();
        var stopAt = StopAtMs;
        var elapsed = Math.Min(Elapsed, stopAt > 0 ? stopAt : total);

        // Rebuilt only when the shown second or the pause changes.
        var paused = !IsPlaying;
        // Two keys per second: even while playing, odd while paused, so a pause change rebuilds
        // the text within the same second.
        var key = (int)(elapsed / 1000) * 2 + (paused ? 1 : 0);
        if (key == _statusKey && StatusText.Length > 0)
            return;
        _statusKey = key;

        var slide = L.T("Slide {0} di {1}", ShownIndex + 1, _durations.Count);
        StatusText = elapsed < total
            ? L.T("{0} · mancano {1}", slide, TimeText.Format(total - elapsed))
            : stopAt > 0
                ? L.T("{0} · slide finite: la musica sfuma tra {1}", slide, TimeText.Format(stopAt - elapsed))
                : L.T("{0} · slide finite: schermi neri fino alla fine della musica", slide);
        if (Silent && !_waitMusic)
            StatusText += " · " + L.T("musica finita");
        if (paused)
            StatusText += " · " + L.T("in pausa");
    }

    // A stopwatch on an injectable time source; not running until started.
    private sealed class SlideClock
    {
        private readonly Func<long> _nowMs;
        private long _start = -1;

        public SlideClock(Func<long> nowMs) => _nowMs = nowMs;

        public bool IsRunning => _start >= 0;

        /// <summary>
        /// -1 marks a stopped clock, which reads zero.
        /// </summary>
        public long ElapsedMilliseconds => IsRunning ? _nowMs() - _start : 0;

        public void Start()
        {
            if (!IsRunning)
                _start = _nowMs();
        }

        /// <summary>
        /// Restart runs from now even when stopped, unlike Start, which keeps an existing start
        /// point.
        /// </summary>
        public void Restart() => _start = _nowMs();

        public void Reset() => _start = -1;
    }
}
