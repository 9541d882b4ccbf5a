using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZALNEVIK.Core.MusicPrograms;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Dialogo "Modifica nome di [luogo]": un campo pre-compilato col nome attuale.
/// Salva chiude col risultato positivo; un nome vuoto non si può salvare.
/// </summary>
public partial class VenueWindow : Window
{
    public VenueWindow(Venue venue)
    {
        InitializeComponent();
        Services.UiScale.Attach(this);
        DataContext = venue;
        // A name of only spaces counts as empty: Save starts disabled.
        SaveButton.IsEnabled = venue.Name.Trim().Length > 0;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
        };
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
        => SaveButton.IsEnabled = NameBox.Text.Trim().Length > 0;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Il campo può non aver ancora perso il fuoco: forzo l'aggiornamento del binding.
        if (Keyboard.FocusedElement is TextBox box)
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        Services.ModalDialog.Close(this, true);
    }
}
