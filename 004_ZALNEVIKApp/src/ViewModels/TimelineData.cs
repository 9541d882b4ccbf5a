/*
 * Holds one timeline's music map, song names, lines, slides, layout and revision, and reports
 * where the timeline ends.
 */
using System;
using ZALNEVIK.Core.Presentations;

namespace ZALNEVIK.App.ViewModels;

public sealed record TimelineData(
    MusicMap Music,
    System.Collections.Generic.IReadOnlyList<string> SongNames,
    System.Collections.Generic.IReadOnlyList<ZALNEVIK.Core.Presentations.TimelineLine> Lines,
    System.Collections.Generic.IReadOnlyList<SlideViewModel> Slides,
    TimelineLayout Layout,
    int Revision = 0)
{
    /// <summary>
    /// The later of music end and last layout entry's end: last start 5000 plus duration 2000 gives
    /// 7000; no starts counts as 0.
    /// </summary>
    public long EndMs => Math.Max(
        Music.EndMs,
        Layout.Starts.Count == 0
            ? 0
                : Layout.Starts[Layout.Starts.Count - 1]
            + Layout.Durations[Layout.Durations.Count - 1]);
}
