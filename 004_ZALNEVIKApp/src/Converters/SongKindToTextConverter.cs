/*
 * Maps a track's SongKind to a short format label for one-way display; any value that is not a
 * SongKind, or a kind without its own case, shows a dash.
 */
using ZALNEVIK.Core.Data;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZALNEVIK.App.Converters;

/// <summary>Etichetta breve del formato della traccia.</summary>
public sealed class SongKindToTextConverter : IValueConverter
{
    /// <summary>
    /// Three lyric kinds (UsltLrc, Lyrics3 and LrcFile) all show "LRC", so the label alone cannot
    /// tell them apart.
    /// </summary>
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is SongKind kind
            ? kind switch
            {
                SongKind.Sylt => "SYLT",
                SongKind.UsltLrc or SongKind.Lyrics3 or SongKind.LrcFile => "LRC",
                SongKind.UsltPlain => "TXT",
                SongKind.Cdg => "CDG",
                SongKind.Kar => "KAR",
                SongKind.Kfn => "KFN",
                SongKind.Mkf => "MP3",
                SongKind.Video => "MP4",
                _ => "—",
            }
            : "—";

    /// <summary>
    /// Binding.DoNothing leaves the bound source untouched, so a label can never be written back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
