using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZALNEVIK.Core;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Scelta delle serate della singers' night per <b>Apri da</b>. Una data senza serata
/// non si può confermare.
/// </summary>
public partial class SingersPlaylistDialog : Window
{
    private readonly IReadOnlyList<PlaylistInfo> _evenings;
    private bool _syncing;

    /// <summary>
    /// Requires at least one evening, each with a day: days[0] and DayOf(...)!.Value assume it.
    /// Choose guards against an empty list.
    /// </summary>
    private SingersPlaylistDialog(IReadOnlyList<PlaylistInfo> evenings, PlaylistInfo? initial)
    {
        InitializeComponent();
        Services.UiScale.Attach(this);
        _evenings = evenings;
        EveningsBox.ItemsSource = evenings;

        // Il calendario si limita alle date delle serate; i giorni tra due serate sono oscurati.
        var days = evenings.Select(p => SingersPlaylist.DayOf(p)!.Value.ToDateTime(TimeOnly.MinValue)).Order().ToList();
        DayPicker.DisplayDateStart = days[0];
        DayPicker.DisplayDateEnd = days[^1];
        // Blacks out only the gaps between consecutive evenings. With evenings on the 3rd and the
        // 7th, the range 4th–6th is blacked out. Adjacent days add no range.
        for (int i = 1; i < days.Count; i++)
            if (days[i] > days[i - 1].AddDays(1))
                DayPicker.BlackoutDates.Add(new CalendarDateRange(days[i - 1].AddDays(1), days[i].AddDays(-1)));

        // An initial evening that is not in the list falls back to the first evening, so the
        // dialog always opens with a valid selection.
        Select(initial is not null && evenings.Contains(initial) ? initial : evenings[0]);
        Loaded += (_, _) => DayPicker.Focus();
    }

    /// <summary>
    /// La serata scelta nel dialog modale di <b>Apri da</b>, o <c>null</c> se l'utente
    /// annulla. <paramref name="initial"/> pre-seleziona la serata "attuale".
    /// </summary>
    public static PlaylistInfo? Choose(Window owner, IReadOnlyList<PlaylistInfo> evenings, PlaylistInfo? initial)
    {
        if (evenings.Count == 0) return null;
        var dialog = new SingersPlaylistDialog(evenings, initial) { Owner = owner };
        return Services.ModalDialog.Show(dialog) == true ? dialog.EveningsBox.SelectedItem as PlaylistInfo : null;
    }

    /// <summary>Sposta le due viste sulla stessa serata; ogni giorno valido è una serata.</summary>
    private void Select(PlaylistInfo? playlist)
    {
        // The flag stops the SelectionChanged handlers fired by these assignments from calling
        // back into Select or overwriting the other view.
        _syncing = true;
        EveningsBox.SelectedItem = playlist;
        if (playlist is not null)
            DayPicker.SelectedDate = SingersPlaylist.DayOf(playlist)!.Value.ToDateTime(TimeOnly.MinValue);
        _syncing = false;
        ShowFound(playlist is not null);
    }

    private void ShowFound(bool found)
    {
        NoEveningText.Visibility = found ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = found;
    }

    private void OnDayChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores date changes made by Select itself. Only the user's choice of a day drives the
        // list.
        if (_syncing) return;
        var evening = DayPicker.SelectedDate is { } day
            ? SingersPlaylist.OfDay(_evenings, DateOnly.FromDateTime(day)) : null;
        _syncing = true;
        EveningsBox.SelectedItem = evening;
        _syncing = false;
        ShowFound(evening is not null);
    }

    private void OnDayInvalid(object? sender, DatePickerDateValidationErrorEventArgs e)
    {
        // After an invalid date the list is emptied and OK is disabled, so a half-typed date can
        // never confirm an old evening.
        e.ThrowException = false;   // digitazione a metà: niente popup, resta "libera"
        _syncing = true;
        EveningsBox.SelectedItem = null;
        _syncing = false;
        ShowFound(false);
    }

    private void OnEveningChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncing && EveningsBox.SelectedItem is PlaylistInfo evening) Select(evening);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Enter or a click with no evening selected does not close the dialog.
        if (EveningsBox.SelectedItem is PlaylistInfo) Services.ModalDialog.Close(this, true);
    }
}
